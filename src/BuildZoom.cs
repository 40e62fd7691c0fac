/*
 * Separates camera zoom from piece rotation on the mouse wheel in build mode with keyboard and
 * mouse. The GameCamera prefix applies its own zoom when the modifier is held, then marks the
 * camera context. The placement prefix marks its context only while the modifier is held. While a
 * context is set, the ZInput postfix reports zero scroll. So vanilla camera code never zooms in
 * build mode, and placement code stops rotating only while the modifier is down. Each finalizer
 * clears the context even if the method throws.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorsaNo.Features
{
    /// <summary>
    /// While holding a build tool, the mouse wheel zooms the camera only while the modifier key
    /// is held; holding it also pauses piece rotation by wheel.
    /// </summary>
    internal static class BuildZoom
    {
        private const string Section = "Build Camera";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<KeyCode> ZoomModifier;

        private enum Context { None, Camera, Placement }
        /// <summary>
        /// Which patched method is running; ScrollPatch zeroes the wheel for any value other than
        /// None.
        /// </summary>
        private static Context _ctx = Context.None;

        public static void Init()
        {
            Enabled = ConfigHelper.BindLocal(Section, "ZoomRequiresModifier", true,
                "While holding a build tool, the mouse wheel only zooms the camera when ZoomModifier is held (vanilla zooms whenever nothing rotatable is targeted).");
            ZoomModifier = ConfigHelper.BindLocal(Section, "ZoomModifier", KeyCode.LeftControl,
                "Hold this key while scrolling in build mode to zoom the camera. Piece rotation is paused while it is held.");
        }

        /// <summary>
        /// Never active while a gamepad is active, or for any player other than the local one.
        /// </summary>
        private static bool Active(Player p) => Enabled.Value
            && p != null && p == Player.m_localPlayer && p.InPlaceMode() && !ZInput.IsGamepadActive();

        private static bool ModifierHeld => ZoomModifier.Value != KeyCode.None && Input.GetKey(ZoomModifier.Value);

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        private static class CameraPatch
        {
            private static void Prefix(GameCamera __instance)
            {
                var player = Player.m_localPlayer;
                if (__instance.m_freeFly || !Active(player))
                {
                    return;
                }
                if (ModifierHeld && player.TakeInput() && !Hud.IsPieceSelectionVisible()
                    && !Hud.InRadial() && !player.InCutscene())
                {
                    // The wheel is read here, before _ctx is set below, so this read still sees
                    // the real value; it is clamped to ±0.05 per frame.
                    var scroll = Mathf.Clamp(ZInput.GetMouseScrollWheel(), -0.05f, 0.05f);
                    if (scroll != 0f)
                    {
                        // The zoom limit is the boat maximum while steering a ship, and the normal
                        // maximum otherwise.
                        var max = player.GetControlledShip() != null ? __instance.m_maxDistanceBoat : __instance.m_maxDistance;
                        __instance.m_distance = Mathf.Clamp(__instance.m_distance - scroll * __instance.m_zoomSens, __instance.m_minDistance, max);
                    }
                }
                // Set even without the modifier, so the vanilla zoom that follows sees no wheel
                // input at all while building.
                _ctx = Context.Camera;
            }

            private static void Finalizer() => _ctx = Context.None;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        private static class PlacementPatch
        {
            private static void Prefix(Player __instance)
            {
                if (Active(__instance) && ModifierHeld)
                {
                    _ctx = Context.Placement;
                }
            }

            private static void Finalizer() => _ctx = Context.None;
        }

        /// <summary>
        /// Hides the wheel from vanilla code while one of the patched methods runs, so vanilla
        /// neither zooms the camera nor rotates the piece there.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        private static class ScrollPatch
        {
            private static void Postfix(ref float __result)
            {
                if (_ctx != Context.None)
                {
                    __result = 0f;
                }
            }
        }
    }
}

/*
 * Scales the stamina that build tools cost the local player, per tool type, by one multiplier. The
 * GetBuildStamina postfix scales the cost itself, while the HaveStamina prefix scales the check
 * for enough stamina. That check is changed only while UpdatePlacement is running, which a shared
 * flag marks. Applies decides in both places whether the held right-hand item counts.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorsaNo.Features
{
    // Build tools (placing, removing, repairing) cost stamina: a cost
    // multiplier, where 0 makes them free.
    internal static class NoToolStamina
    {
        private const string Section = "Tool Stamina";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> CostMultiplier;
        public static ConfigEntry<bool> Hammer;
        public static ConfigEntry<bool> Hoe;
        public static ConfigEntry<bool> Cultivator;
        public static ConfigEntry<bool> OtherBuildTools;

        // Does the reduction apply to the build tool the local player is holding?
        private static bool Applies(Player player)
        {
            // Other players' characters are never changed, only the local player's.
            if (!Enabled.Value || player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            var item = player.GetRightItem();
            // An item with no build-piece table is not a build tool, so weapons and other items
            // always keep their vanilla cost.
            if (item?.m_shared?.m_buildPieces == null)
            {
                return false;
            }

            // Tools are matched by their shared item name. Any other item that has a build menu
            // falls to OtherBuildTools, which defaults to false.
            switch (item.m_shared.m_name)
            {
                case "$item_hammer":
                    return Hammer.Value;
                case "$item_hoe":
                    return Hoe.Value;
                case "$item_cultivator":
                    return Cultivator.Value;
                default:
                    return OtherBuildTools.Value;
            }
        }

        public static void Init()
        {
            Enabled = ConfigHelper.BindSynced(Section, "Enabled", true,
                "Reduce stamina cost of using build tools (placing, removing, repairing).");
            CostMultiplier = ConfigHelper.BindSynced(Section, "CostMultiplier", 0f,
                "Multiplier for tool stamina cost. 0 = free, 0.5 = half, 1 = vanilla.", new AcceptableValueRange<float>(0f, 1f));
            Hammer = ConfigHelper.BindSynced(Section, "Hammer", true,
                "Apply to the hammer.");
            Hoe = ConfigHelper.BindSynced(Section, "Hoe", true,
                "Apply to the hoe.");
            Cultivator = ConfigHelper.BindSynced(Section, "Cultivator", true,
                "Apply to the cultivator.");
            OtherBuildTools = ConfigHelper.BindSynced(Section, "OtherBuildTools", false,
                "Apply to any other item that has a build menu (e.g. serving tray, tools added by other mods).");
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetBuildStamina))]
        private static class GetBuildStaminaPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (Applies(__instance))
                {
                    // For example, a cost of 10 with a multiplier of 0.5 becomes 5, and with 0 it
                    // becomes free.
                    __result *= CostMultiplier.Value;
                }
            }
        }

        // Marks the time UpdatePlacement runs, so the stamina check made during
        // placement can be scaled too.
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class UpdatePlacementPatch
        {
            private static void Prefix()
            {
                _inPlacement = true;
            }

            /// <summary>
            /// A finalizer runs even if UpdatePlacement throws, so the flag cannot stay set and go
            /// on scaling later, unrelated stamina checks.
            /// </summary>
            private static void Finalizer()
            {
                _inPlacement = false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveStamina))]
        private static class HaveStaminaPatch
        {
            private static bool Prefix(Player __instance, ref float amount, ref bool __result)
            {
                // Outside placement, HaveStamina calls for other actions keep their normal
                // behaviour.
                if (!_inPlacement || !Applies(__instance))
                {
                    return true;
                }

                if (CostMultiplier.Value <= 0) // free: no "haven't got the stamina" message either
                {
                    __result = true;
                    // Returning false skips the original method, so the check passes and no
                    // low-stamina message is shown.
                    return false;
                }

                // This shrinks the amount before the original check runs, matching the scaled
                // cost: 10 at 0.5 checks for 5.
                amount *= CostMultiplier.Value;
                return true;
            }
        }

        private static bool _inPlacement;
    }
}

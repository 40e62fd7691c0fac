using BepInEx.Configuration;
using HarmonyLib;

namespace TorsaNo.Features
{
    // Extra keys for two of the game's own buttons: Use (interact with what
    // you hover) and Hide (put the hand items away). Unbound by default.
    internal static class VanillaKeybinds
    {
        private const string Section = "Vanilla Keybinds";

        public static ConfigEntry<KeyboardShortcut> UseKey;
        public static ConfigEntry<KeyboardShortcut> HideKey;

        private static bool _useDown, _useHeld, _hideDown, _hideHeld;

        public static void Init()
        {
            UseKey = ConfigHelper.BindLocal(Section, "Use", KeyboardShortcut.Empty,
                "Extra key for the game's Use button (interact). Empty = not bound.");
            HideKey = ConfigHelper.BindLocal(Section, "Hide", KeyboardShortcut.Empty,
                "Extra key for the game's Hide button (put the hand items away). Empty = not bound.");
        }

        // Read once a frame; the ZInput postfixes below report it.
        public static void Update()
        {
            _useDown = UseKey.Value.Down();
            _useHeld = UseKey.Value.Held();
            _hideDown = HideKey.Value.Down();
            _hideHeld = HideKey.Value.Held();
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
        private static class ButtonDownPatch
        {
            private static void Postfix(string name, ref bool __result)
            {
                __result |= name == "Use" ? _useDown : name == "Hide" && _hideDown;
            }
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
        private static class ButtonPatch
        {
            private static void Postfix(string name, ref bool __result)
            {
                __result |= name == "Use" ? _useHeld : name == "Hide" && _hideHeld;
            }
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorsaNo.Features
{
    // Mirrored double doors (two pieces placed side by side, hinges on opposite
    // sides): opening or closing one opens or closes the other. The partner is
    // the nearest door of the same prefab directly beside it, facing the
    // opposite way. Doors that need a key are excluded.
    internal static class DoorSync
    {
        private const string Section = "Double Doors";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<KeyboardShortcut> BypassKey;
        public static ConfigEntry<string> IgnoredDoors;

        /// <summary>
        /// Set while the partner is being opened, so the partner's own Open postfix does not start
        /// a second sync back toward the first door.
        /// </summary>
        private static bool _syncing;

        // Every door spawned this session; destroyed ones are pruned before a
        // partner search.
        private static readonly HashSet<Door> Doors = new HashSet<Door>();

        // Prefab names excluded from syncing, parsed from the config string.
        private static HashSet<string> _ignored = new HashSet<string>();

        public static void Init()
        {
            Enabled = ConfigHelper.BindSynced(Section, "Enabled", true,
                "Mirrored double doors open and close together.");
            IgnoredDoors = ConfigHelper.BindSynced(Section, "IgnoredDoors", "wood_door, ashwood_door",
                "Comma-separated door prefab names that are never synced.");
            BypassKey = ConfigHelper.BindLocal(Section, "BypassKey", new KeyboardShortcut(KeyCode.LeftAlt),
                "Hold this key while using a door to open only that door.");
            ParseIgnored();

            // The set is rebuilt whenever the setting changes, so edits apply without a restart.
            IgnoredDoors.SettingChanged += (_, __) => ParseIgnored();
        }

        private static void ParseIgnored()
        {
            // Entries are trimmed and empty ones dropped, so "wood_door, ashwood_door" gives two
            // names and a trailing comma adds nothing. A new set replaces the old one rather than
            // being edited in place.
            _ignored = new HashSet<string>(
                IgnoredDoors.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
        }

        private static int GetState(Door door)
        {
            // A door without a valid network view counts as closed (0).
            return door.m_nview != null && door.m_nview.IsValid() ? door.m_nview.GetZDO().GetInt(ZDOVars.s_state) : 0;
        }

        // The nearest door of the same prefab directly beside this one: at about
        // the same height, within 2.5 m, facing the opposite way (no more than
        // 45 degrees off), and beside it rather than in front or behind.
        private static Door FindPartner(Door self)
        {
            // Keyed doors and doors without a valid view never get a partner. Candidates below are
            // filtered the same way.
            if (self.m_nview == null || !self.m_nview.IsValid() || self.m_keyItem != null)
            {
                return null;
            }

            var prefabName = self.m_nview.GetPrefabName();
            if (_ignored.Contains(prefabName))
            {
                return null;
            }

            // Destroyed Unity objects compare equal to null, so dead doors are dropped here before
            // the loop reads them.
            Doors.RemoveWhere(d => d == null);

            var t = self.transform;
            Door partner = null;
            var bestDist = float.MaxValue;
            foreach (var other in Doors)
            {
                if (other == self || other.m_nview == null || !other.m_nview.IsValid() || other.m_keyItem != null || other.m_nview.GetPrefabName() != prefabName)
                {
                    continue;
                }

                var d = other.transform.position - t.position;
                if (Mathf.Abs(d.y) > 0.5f)
                {
                    continue;
                }

                // Only the horizontal distance is used after the 0.5 m height check.
                d.y = 0;
                var dist = d.magnitude;
                // Under 0.05 m is treated as the same spot, not a neighbour. Using >= keeps the
                // first door found on a distance tie.
                if (dist < 0.05f || dist > 2.5f || dist >= bestDist)
                {
                    continue;
                }

                if (Vector3.Angle(other.transform.forward, -t.forward) > 45f) // facing the opposite way (mirrored)
                {
                    continue;
                }

                // A |dot| of 0.5 is cos 60°, so the offset must lie within 30° of straight
                // sideways.
                if (Mathf.Abs(Vector3.Dot(d.normalized, t.forward)) > 0.5f) // beside it, not in front or behind
                {
                    continue;
                }

                partner = other;
                bestDist = dist;
            }

            return partner;
        }

        [HarmonyPatch(typeof(Door), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(Door __instance)
            {
                // Every door that wakes is tracked, whichever player built it.
                Doors.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(Door), "Open")]
        private static class OpenPatch
        {
            private static void Prefix(Door __instance, out int __state)
            {
                // The state is read before Open changes it. The postfix compares the partner with
                // what this door was before the toggle, using only zero or nonzero. Example: both
                // closed (0, 0), so the partner follows. This door was open and the partner
                // closed, so the partner is left alone.
                __state = GetState(__instance);
            }

            private static void Postfix(Door __instance, Vector3 userDir, int __state)
            {
                if (_syncing || !Enabled.Value)
                {
                    return;
                }

                var bypass = BypassKey.Value.MainKey;
                // Only the shortcut's main key is checked; its modifiers are ignored.
                if (bypass != KeyCode.None && Input.GetKey(bypass))
                {
                    return;
                }

                var partner = FindPartner(__instance);
                // only follow along when the partner was in the same state
                if (partner == null || (GetState(partner) != 0) != (__state != 0))
                {
                    return;
                }

                _syncing = true;
                try
                {
                    // The partner gets the same user direction as the door that was used.
                    partner.Open(userDir);
                }
                finally
                {
                    // The flag is cleared in finally, so an exception from Open cannot leave
                    // syncing switched off.
                    _syncing = false;
                }
            }
        }
    }
}

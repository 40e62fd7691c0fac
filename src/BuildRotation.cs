/*
 * Lets the player switch the build-placement rotation step at runtime among presets parsed from a
 * config string. Init parses the list and parses it again whenever the setting changes. Update
 * cycles the preset on the shortcut keys. It rewrites the player's step size and step index
 * together, so the ghost keeps its heading. A transpiler swaps the Random.Range(int, int) calls in
 * two Player methods for RandomRange, which reads the current step size back from the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorsaNo.Features
{
    /// <summary>
    /// Changes the build placement rotation step from 22.5° (16 per circle) to a configurable
    /// preset cycled at runtime, e.g. finer steps, pentagonal (36°) or hexagonal (30°).
    ///
    /// The placement rotation is the current step index (m_placeRotation) times the degrees
    /// per step (m_placeRotationDegrees).
    /// </summary>
    internal static class BuildRotation
    {
        private const string Section = "Build Rotation";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> Segments;
        public static ConfigEntry<KeyboardShortcut> NextKey;
        public static ConfigEntry<KeyboardShortcut> PrevKey;

        /// <summary>
        /// Parsed presets in config order; _index points at the active one.
        /// </summary>
        private static readonly List<(int count, string label)> Options = new List<(int, string)>();
        private static int _index;

        public static void Init()
        {
            Enabled = ConfigHelper.BindLocal(Section, "Enabled", true,
                "Allow changing the number of rotation steps while building.");
            Segments = ConfigHelper.BindLocal(Section, "Segments", "16:Default, 32:Fine, 10:Pentagonal, 12:Hexagonal",
                "Rotation step options as count:label. The count is how many steps make a full circle (16 = vanilla 22.5°).");
            NextKey = ConfigHelper.BindLocal(Section, "NextKey",
                new KeyboardShortcut(KeyCode.RightArrow, KeyCode.LeftShift),
                "Switch to the next rotation step option.");
            PrevKey = ConfigHelper.BindLocal(Section, "PrevKey",
                new KeyboardShortcut(KeyCode.LeftArrow, KeyCode.LeftShift),
                "Switch to the previous rotation step option.");
            ParseSegments();
            Segments.SettingChanged += (_, __) => ParseSegments();
        }

        private static void ParseSegments()
        {
            Options.Clear();
            // Each comma-separated entry is either count or count:label. "16:Default" gives (16,
            // "Default") and "24" gives (24, "24"). Counts outside 2-360, or ones that don't
            // parse, log a warning; blank entries are dropped silently.
            foreach (var part in Segments.Value.Split(','))
            {
                var pair = part.Split(':');
                if (int.TryParse(pair[0].Trim(), out var count) && count >= 2 && count <= 360)
                {
                    Options.Add((count, pair.Length > 1 ? pair[1].Trim() : count.ToString()));
                }
                else if (part.Trim().Length > 0)
                {
                    Plugin.Log.LogWarning($"[Build Rotation] Ignoring invalid segment entry '{part.Trim()}'");
                }
            }
            // The index starts over because the list may now be shorter; the player's current step
            // size is left as is until the next key press.
            _index = 0;
        }

        public static void Update()
        {
            var player = Player.m_localPlayer;
            if (!Enabled.Value || player == null || Options.Count == 0 || !player.InPlaceMode() || !player.TakeInput())
            {
                return;
            }

            int step;
            if (NextKey.Value.Down())
            {
                step = 1;
            }
            else if (PrevKey.Value.Down())
            {
                step = -1;
            }
            else
            {
                return;
            }

            // Adding Count before the modulo keeps the index non-negative when stepping back; with
            // index 0, step -1 and 4 presets, (0 - 1 + 4) % 4 = 3.
            _index = (_index + step + Options.Count) % Options.Count;
            var (count, label) = Options[_index];
            var degrees = 360f / count;

            // Preserve the approximate world-space angle of the placement ghost, just re-stepped.
            var angle = player.m_placeRotation * player.m_placeRotationDegrees;
            player.m_placeRotationDegrees = degrees;
            // Index 3 at 22.5° is 67.5°; switching to 30° gives round(2.25) = 2, i.e. 60°. The
            // modulo wraps a result equal to count: 350° with 36° steps rounds to 10 and is stored
            // as 0.
            player.m_placeRotation = Mathf.RoundToInt(angle / degrees) % count;

            player.Message(MessageHud.MessageType.TopLeft, $"Rotation: {label} ({count} steps, {degrees:0.##}°)");
        }

        /// <summary>
        /// Calls of Random.Range(int, int) in these methods are routed through RandomRange, which
        /// turns a maximum of 16 (one full circle of vanilla steps) into the configured step count.
        /// </summary>
        [HarmonyPatch]
        private static class RandomRotationPatch
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Player), nameof(Player.SetupPlacementGhost));
                yield return AccessTools.Method(typeof(Player), nameof(Player.PlacePiece));
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes)
            {
                return Transpilers.MethodReplacer(codes,
                    AccessTools.Method(typeof(UnityEngine.Random), nameof(UnityEngine.Random.Range), new[] { typeof(int), typeof(int) }),
                    AccessTools.Method(typeof(RandomRotationPatch), nameof(RandomRange)));
            }

            /// <summary>
            /// Has the same signature as Random.Range(int, int), and only a max of exactly 16 is
            /// rewritten. With 36° steps the call becomes Range(min, 10). Since the int max is
            /// exclusive, that yields an index 0-9, a full turn of current steps. Other ranges pass
            /// through unchanged.
            /// </summary>
            private static int RandomRange(int min, int max)
            {
                var player = Player.m_localPlayer;
                if (max == 16 && player != null && player.m_placeRotationDegrees > 0f)
                {
                    max = Mathf.RoundToInt(360f / player.m_placeRotationDegrees);
                }
                return UnityEngine.Random.Range(min, max);
            }
        }
    }
}

/*
 * Shows a stability tint and screen-space health bars for the pieces near the one the local player
 * aims at in build mode, and can repair them all with one tool use. Update runs each frame: it
 * toggles the mode and rebuilds the shared Shown list through Refresh, at most every 0.15 seconds.
 * OnGUI only reads that list to draw. The Player.Repair prefix rebuilds the list on demand before
 * repairing. Refresh keeps the closest valid pieces up to MaxPieces, each paired with an anchor
 * point that AnchorOf computes and a cache keeps. Init must run before Update, OnGUI or the patch,
 * since they all read its config entries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorsaNo.Features
{
    /// <summary>
    /// Area mode: while holding a build tool, everything within a radius around the
    /// targeted piece gets a stability tint and a health bar. In that mode the repair tool
    /// also repairs all of those pieces at once.
    /// </summary>
    internal static class AreaPieceInfo
    {
        private const string Section = "Area Mode";

        public static ConfigEntry<KeyCode> ToggleKey;
        public static ConfigEntry<bool> ShowStability;
        public static ConfigEntry<bool> ShowHealthBars;
        public static ConfigEntry<bool> OnlyDamagedBars;
        public static ConfigEntry<bool> ShowPercent;
        public static ConfigEntry<float> Radius;
        public static ConfigEntry<int> MaxPieces;
        public static ConfigEntry<bool> AreaRepair;
        public static ConfigEntry<bool> RepairCostPerPiece;

        /// <summary>
        /// Mode flag flipped by ToggleKey. Leaving build mode does not reset it, so the mode is
        /// still on when a build tool is picked up again.
        /// </summary>
        private static bool _on;
        /// <summary>
        /// Time.time before which Update skips Refresh; each refresh pushes it 0.15 s ahead.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Reused buffer for the radius query, so a refresh doesn't allocate a new list; it is
        /// emptied before and after use.
        /// </summary>
        private static readonly List<Piece> Scratch = new List<Piece>();
        /// <summary>
        /// Pieces from the last refresh, closest first, each with the world point its bar is drawn
        /// at. OnGUI and the repair prefix read it.
        /// </summary>
        private static readonly List<(Piece piece, WearNTear wnt, Vector3 anchor)> Shown = new List<(Piece, WearNTear, Vector3)>();
        /// <summary>
        /// Anchor points per WearNTear, so AnchorOf's collider scan runs once per piece rather than
        /// on every refresh. The whole cache is wiped once it holds more than 5000 entries, which
        /// keeps it bounded.
        /// </summary>
        private static readonly Dictionary<WearNTear, Vector3> AnchorCache = new Dictionary<WearNTear, Vector3>();
        /// <summary>
        /// Built lazily in OnGUI, since GUI.skin may only be read inside a GUI call.
        /// </summary>
        private static GUIStyle _labelStyle;

        public static void Init()
        {
            ToggleKey = ConfigHelper.BindLocal(Section, "ToggleKey", KeyCode.H,
                "While holding a build tool, toggle area mode: stability and health of all pieces around the targeted piece, and area repair.");
            ShowStability = ConfigHelper.BindLocal(Section, "ShowStability", true,
                "Tint pieces with the vanilla stability color (blue = grounded, green to red = weaker).");
            ShowHealthBars = ConfigHelper.BindLocal(Section, "ShowHealthBars", true,
                "Draw a small health bar over each piece.");
            OnlyDamagedBars = ConfigHelper.BindLocal(Section, "OnlyDamagedBars", false,
                "Only draw health bars for pieces that are not at full health.");
            ShowPercent = ConfigHelper.BindLocal(Section, "ShowPercent", false,
                "Show the health percentage next to each bar.");
            // Radius, MaxPieces and both repair options come from the server; the display options
            // above stay per client.
            Radius = ConfigHelper.BindSynced(Section, "Radius", 10f,
                "Radius in meters around the targeted piece.", new AcceptableValueRange<float>(2f, 40f));
            MaxPieces = ConfigHelper.BindSynced(Section, "MaxPieces", 200,
                "Maximum number of pieces shown/repaired (closest first).", new AcceptableValueRange<int>(10, 1000));
            AreaRepair = ConfigHelper.BindSynced(Section, "AreaRepair", true,
                "In area mode the repair tool repairs all highlighted pieces. Outside area mode repair is always single-piece.");
            RepairCostPerPiece = ConfigHelper.BindSynced(Section, "RepairCostPerPiece", false,
                "If true, stamina and hammer durability are charged for every repaired piece; if false, once per click.");
        }

        public static bool IsOn => _on;

        public static void Update()
        {
            var player = Player.m_localPlayer;
            // Outside build mode the list is dropped so OnGUI draws nothing, but _on keeps its
            // value.
            if (player == null || !player.InPlaceMode())
            {
                Shown.Clear();
                return;
            }

            // The key counts only when player.TakeInput() is true and the piece selection panel is
            // closed.
            if (ToggleKey.Value != KeyCode.None && Input.GetKeyDown(ToggleKey.Value)
                && player.TakeInput() && !Hud.IsPieceSelectionVisible())
            {
                _on = !_on;
                player.Message(MessageHud.MessageType.TopLeft, _on ? "Area mode: ON" : "Area mode: OFF");
                if (!_on)
                {
                    Shown.Clear();
                }
            }

            // With the mode on, a refresh happens at most about every 0.15 s; at 60 fps that is
            // roughly every ninth frame.
            if (!_on || Time.time < _nextRefresh)
            {
                return;
            }
            _nextRefresh = Time.time + 0.15f;
            // ShowStability decides whether this refresh tints the pieces.
            Refresh(player, ShowStability.Value);
        }

        /// <summary>
        /// Rebuilds Shown around the hovered piece: it queries all pieces within Radius, sorts them
        /// by distance and keeps valid ones up to MaxPieces. Passing highlight = false lets the
        /// repair prefix rebuild without tinting. With no hovered piece the list ends up empty.
        /// </summary>
        private static void Refresh(Player p, bool highlight)
        {
            Shown.Clear();
            var hover = p.GetHoveringPiece();
            if (hover == null)
            {
                return;
            }

            var center = hover.transform.position;
            Scratch.Clear();
            Piece.GetAllPiecesInRadius(center, Radius.Value, Scratch);
            // Squared distance gives the same order as true distance without square roots; pieces
            // at 3 m and 4 m compare as 9 and 16.
            Scratch.Sort((a, b) => ((a.transform.position - center).sqrMagnitude)
                .CompareTo((b.transform.position - center).sqrMagnitude));

            foreach (var piece in Scratch)
            {
                // Only pieces actually added count toward the limit. With MaxPieces 200 and 350
                // pieces in range, the 200 nearest valid ones are kept.
                if (Shown.Count >= MaxPieces.Value)
                {
                    break;
                }
                // Pieces without a WearNTear, or without a valid network view, are skipped; they
                // have no health to show or repair.
                if (piece == null || !piece.TryGetComponent(out WearNTear wnt) || !wnt.m_nview || !wnt.m_nview.IsValid())
                {
                    continue;
                }
                if (highlight)
                {
                    wnt.Highlight();
                }
                if (!AnchorCache.TryGetValue(wnt, out var anchor))
                {
                    // After the wipe, anchors are simply recomputed as pieces come back into view.
                    if (AnchorCache.Count > 5000)
                    {
                        AnchorCache.Clear();
                    }
                    AnchorCache[wnt] = anchor = AnchorOf(piece);
                }
                Shown.Add((piece, wnt, anchor));
            }

            Scratch.Clear();
        }

        /// <summary>
        /// Collider bounds center when available, else the piece origin (deck floorings etc. have
        /// their origin offset well below the visible top face).
        /// </summary>
        private static Vector3 AnchorOf(Piece piece)
        {
            // Zero-size bounds at the origin are the fallback. The first usable collider replaces
            // them outright, so the origin is not folded into the box.
            var bounds = new Bounds(piece.transform.position, Vector3.zero);
            var found = false;
            foreach (var col in piece.GetComponentsInChildren<Collider>())
            {
                // Only enabled, non-trigger colliders shape the box.
                if (col.isTrigger || !col.enabled)
                {
                    continue;
                }
                if (!found)
                {
                    bounds = col.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(col.bounds);
                }
            }
            return bounds.center;
        }

        public static void OnGUI()
        {
            // OnGUI is called several times per frame for layout and input events; drawing happens
            // only on the Repaint pass.
            if (!_on || !ShowHealthBars.Value || Shown.Count == 0 || Event.current.type != EventType.Repaint)
            {
                return;
            }
            var p = Player.m_localPlayer;
            // Bars are hidden under the same input and piece-menu conditions that block the toggle
            // key.
            if (p == null || !p.TakeInput() || Hud.IsPieceSelectionVisible())
            {
                return;
            }
            var cam = Utils.GetMainCamera();
            if (cam == null)
            {
                return;
            }

            if (_labelStyle == null)
            {
                _labelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11,
                    alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = Color.white }
                };
            }

            // GUI.color is shared GUI state; it is restored after the loop so later OnGUI code
            // isn't tinted.
            var originalColor = GUI.color;
            foreach (var (piece, wnt, anchor) in Shown)
            {
                // Unity's null check also catches pieces destroyed since the last refresh.
                if (wnt == null)
                {
                    continue;
                }
                var health = Mathf.Clamp01(wnt.GetHealthPercentage());
                // Using 0.999 rather than 1 lets pieces within rounding of full health count as
                // undamaged.
                if (OnlyDamagedBars.Value && health >= 0.999f)
                {
                    continue;
                }

                var screen = cam.WorldToScreenPoint(anchor);
                // WorldToScreenPoint gives a positive z only for points in front of the camera.
                if (screen.z <= 0)
                {
                    continue; // behind the camera
                }
                // The bar is 36 px wide and 5 px tall, so subtracting 18 and 2.5 centers it on the
                // anchor. Screen y grows upward while GUI y grows downward, hence Screen.height -
                // screen.y.
                var x = screen.x - 18f;
                var y = Screen.height - screen.y - 2.5f;

                GUI.color = new Color(0f, 0f, 0f, 0.75f);
                // The black backing is 1 px larger on each side, which frames the bar and shows
                // its empty part.
                GUI.DrawTexture(new Rect(x - 1f, y - 1f, 38f, 7f), Texture2D.whiteTexture);
                // The color runs from red at zero health to green at full, and the filled width
                // scales the same way; at 50% health the bar is 18 px wide in the midway color.
                GUI.color = Color.Lerp(new Color(0.9f, 0.15f, 0.1f), new Color(0.2f, 0.85f, 0.2f), health);
                GUI.DrawTexture(new Rect(x, y, 36f * health, 5f), Texture2D.whiteTexture);

                if (ShowPercent.Value)
                {
                    GUI.color = Color.white;
                    // The label starts 3 px right of the full bar width. Its 18 px height starts 7
                    // px above the bar, so it is roughly centered on it.
                    GUI.Label(new Rect(x + 36f + 3f, y - 7f, 40f, 18f), Mathf.RoundToInt(health * 100f) + "%", _labelStyle);
                }
            }
            GUI.color = originalColor;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
        private static class AreaRepairPatch
        {
            /// <summary>
            /// Replaces Player.Repair for the local player in area mode. Returning true lets
            /// vanilla repair the single piece, and returning false skips vanilla. With no hovered
            /// piece it falls back to vanilla; with no access at the hovered piece it cancels the
            /// whole repair.
            /// </summary>
            private static bool Prefix(Player __instance, ItemDrop.ItemData toolItem)
            {
                if (!_on || !AreaRepair.Value || __instance != Player.m_localPlayer || !__instance.InPlaceMode())
                {
                    return true;
                }
                var hover = __instance.GetHoveringPiece();
                if (hover == null)
                {
                    return true;
                }
                if (!PrivateArea.CheckAccess(hover.transform.position))
                {
                    return false;
                }

                // Rebuilt just before repairing, so the list matches what is targeted now rather
                // than what was shown up to 0.15 s ago.
                Refresh(__instance, false); // fresh list, no highlight

                var repaired = 0;
                Piece lastRepaired = null;
                var effectBudget = 0;
                foreach (var (piece, wnt, _) in Shown)
                {
                    // A piece counts only if the station and access checks pass and wnt.Repair()
                    // returns true; all others are skipped uncounted.
                    if (piece == null || wnt == null || !CanRepairSilently(__instance, piece) || !wnt.Repair())
                    {
                        continue;
                    }
                    repaired++;
                    lastRepaired = piece;
                    // Place effects play for the first 10 repaired pieces only; the rest are
                    // repaired without an effect.
                    if (effectBudget++ < 10)
                    {
                        piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, __instance.GetZDOID());
                    }
                    // With per-piece cost off, the charge happens once, on the first success, so a
                    // click that repairs nothing costs nothing. For example, 7 repaired pieces
                    // cost 7 charges with it on and 1 with it off.
                    if (RepairCostPerPiece.Value || repaired == 1)
                    {
                        Charge(__instance, toolItem);
                    }
                }

                if (repaired == 0)
                {
                    __instance.Message(MessageHud.MessageType.TopLeft, "Nothing to repair in the area");
                    return false;
                }

                // Animation and message play once per click, whatever the count.
                __instance.FaceLookDirection();
                __instance.m_zanim.SetTrigger(toolItem.m_shared.m_attack.m_attackAnimation);
                __instance.Message(MessageHud.MessageType.TopLeft,
                    repaired == 1
                        ? Localization.instance.Localize("$msg_repaired", lastRepaired.m_name)
                        : $"Repaired {repaired} pieces");
                return false;
            }

            /// <summary>
            /// Per-piece station and access test. Unless the player has no placement cost or the
            /// NoBuildCost global key is set, a piece tied to a crafting station needs a station of
            /// that name in range of the player. After that, the piece position must pass
            /// PrivateArea.CheckAccess.
            /// </summary>
            private static bool CanRepairSilently(Player player, Piece piece)
            {
                if (!player.m_noPlacementCost && piece.m_craftingStation != null
                    && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)
                    && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position) == null)
                {
                    return false;
                }
                return PrivateArea.CheckAccess(piece.transform.position, 0f, false, false);
            }

            private static void Charge(Player player, ItemDrop.ItemData tool)
            {
                // Stamina, eitr and durability are taken as for one tool use; the durability drain
                // is scaled by Game.m_durabilityRate.
                player.UseStamina(player.GetBuildStamina());
                player.UseEitr(tool.m_shared.m_attack.m_attackEitr);
                if (tool.m_shared.m_useDurability)
                {
                    tool.m_durability -= tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
                }
            }
        }
    }
}

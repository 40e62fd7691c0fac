using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorsaNo.Features
{
    // Hammer and repair-tool toggles.
    //  - Hammer key: equip your best hammer from anywhere; press again to put
    //    it away and re-equip what you were holding. Hold for repair mode.
    //  - Repair key: hammer equipped -> repair tool; repair tool -> restore
    //    the previous build tool. Not holding the hammer? It pulls one out.
    internal static class HammerTools
    {
        private const string Section = "Hammer";
        private const string HammerName = "$item_hammer";

        public static ConfigEntry<KeyboardShortcut> HammerKey;
        public static ConfigEntry<bool> HoldForRepair;
        public static ConfigEntry<float> HoldTime;
        public static ConfigEntry<KeyboardShortcut> RepairKey;
        public static ConfigEntry<bool> EquipWhileMoving;
        public static ConfigEntry<bool> RestorePreviousItems;
        public static ConfigEntry<float> ToolEquipDuration;

        /// <summary>
        /// -1 means no hammer-key press is being tracked.
        /// </summary>
        private static float _hammerKeyDownTime = -1f;
        private static ItemDrop.ItemData _prevRight;
        private static ItemDrop.ItemData _prevLeft;
        private static bool _holdConsumed;
        private static bool _pendingRepairSelect;
        private static float _pendingRepairDeadline;

        // Set while we pick a build tool by hand; if someone else then switches
        // tools themselves, this restore point is stale.
        private static Piece.PieceCategory? _prevCategory;
        private static Vector2Int _prevIndex;

        // Equip actions queued by our hotkeys: vanilla clears the action queue
        // when you sprint, jump or attack, which would cancel them. Only these
        // are kept; anything else in the queue is cleared as before.
        private static readonly HashSet<Player.MinorActionData> HotkeyActions = new HashSet<Player.MinorActionData>();

        // The original equip duration of each tool, before we first changed it.
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> OrigEquipDuration = new Dictionary<ItemDrop.ItemData.SharedData, float>();

        // The off-hand item to re-equip once the restored right-hand item has
        // been equipped, until the deadline passes.
        private static ItemDrop.ItemData _pendingLeft;
        private static float _pendingLeftDeadline;

        public static void Init()
        {
            HammerKey = ConfigHelper.BindLocal(Section, "HammerKey", new KeyboardShortcut(KeyCode.B),
                "Tap: equip your best hammer from anywhere in the inventory; tap again to put it away and re-equip previous items.");
            HoldForRepair = ConfigHelper.BindLocal(Section, "HoldHammerKeyForRepair", true,
                "Holding the hammer key switches to the repair tool (equipping the hammer if needed). Hold again to switch back.");
            HoldTime = ConfigHelper.BindLocal(Section, "HoldTime", 0.4f,
                "Seconds the hammer key must be held to count as a hold.", new AcceptableValueRange<float>(0.15f, 2f));
            RepairKey = ConfigHelper.BindLocal(Section, "RepairModeKey", KeyboardShortcut.Empty,
                "Dedicated key to toggle repair mode (equips the hammer if needed). Empty = not bound.");
            RestorePreviousItems = ConfigHelper.BindLocal(Section, "RestorePreviousItems", true,
                "When putting the hammer away with the hammer key, re-equip what you were holding before. If false, the hammer is just unequipped (a torch kept in the off-hand stays).");
            EquipWhileMoving = ConfigHelper.BindLocal(Section, "EquipWhileMoving", true,
                "Equips started with the hammer/repair keys are not cancelled by sprinting, jumping or attacking (vanilla cancels them).");
            ToolEquipDuration = ConfigHelper.BindLocal(Section, "ToolEquipDuration", 0.3f,
                "Equip time (with animation) for tools that vanilla equips instantly (hammer, hoe, cultivator...). 0 = vanilla (instant, no animation).", new AcceptableValueRange<float>(0f, 2f));
            ToolEquipDuration.SettingChanged += (_, __) => ApplyToolEquipDuration(ObjectDB.instance);
        }

        public static void Update()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Pending steps run before the input check, so they still finish while a menu or the
            // piece selection is open.
            ProcessPendingRepairSelect(player);
            ProcessPendingLeft(player);

            if (!player.TakeInput() || Hud.IsPieceSelectionVisible())
            {
                // A press that started or is released while input is blocked is dropped, so it
                // cannot fire later as a tap.
                _hammerKeyDownTime = -1f;
                return;
            }

            HandleHammerKey(player);

            // Down is false for an unbound key (the Empty default has main key None).
            if (RepairKey.Value.Down())
            {
                ToggleRepairMode(player);
            }
        }

        private static void HandleHammerKey(Player player)
        {
            var key = HammerKey.Value;
            if (key.MainKey == KeyCode.None)
            {
                return;
            }

            // Each new press restarts the hold timer and allows one hold action.
            if (key.Down())
            {
                _hammerKeyDownTime = Time.time;
                _holdConsumed = false;
            }

            if (_hammerKeyDownTime < 0)
            {
                return;
            }

            // fire the hold as soon as the threshold passes, while the key is
            // still down, rather than waiting for the release
            if (HoldForRepair.Value && !_holdConsumed && Input.GetKey(key.MainKey)
                                   && Time.time - _hammerKeyDownTime >= HoldTime.Value)
            {
                _holdConsumed = true;
                ToggleRepairMode(player);
            }

            // A tap fires on release, and only when the hold did not. A single press therefore
            // never both toggles repair mode and the hammer. With the 0.4 s default, releasing
            // before 0.4 s is a tap.
            if (Input.GetKeyUp(key.MainKey))
            {
                if (!_holdConsumed)
                {
                    ToggleHammer(player);
                }

                _hammerKeyDownTime = -1f;
            }
        }

        private static bool IsHammer(ItemDrop.ItemData item)
        {
            // Matches by the shared name token, so any item carrying that name counts as a hammer.
            return item?.m_shared?.m_name == HammerName;
        }

        private static bool HoldingHammer(Player player)
        {
            return IsHammer(player.GetRightItem());
        }

        // usable hammers only (not broken), highest quality first, then the
        // most durability
        private static ItemDrop.ItemData FindBestHammer(Player player)
        {
            // Broken hammers (durability 0) are skipped unless they do not use durability. Quality
            // wins over durability: quality 3 at 10 durability beats quality 2 at 100.
            return player.GetInventory().GetAllItems()
                .Where(i => IsHammer(i) && (!i.m_shared.m_useDurability || i.m_durability > 0))
                .OrderByDescending(i => i.m_quality)
                .ThenByDescending(i => i.m_durability)
                .FirstOrDefault();
        }

        private static bool ToggleHammer(Player player)
        {
            var currentlyHeld = player.GetRightItem();
            if (IsHammer(currentlyHeld))
            {
                RestorePrevious(player, currentlyHeld);
                return true;
            }

            var item = FindBestHammer(player);
            if (item == null)
            {
                // Returning false stops ToggleRepairMode from queuing a repair selection that
                // could never happen.
                player.Message(MessageHud.MessageType.Center, "$msg_missingitem: $item_hammer");
                return false;
            }

            // Starts a new restore point. Any old build-tool restore point and pending off-hand
            // item belong to an earlier round and are dropped.
            _prevRight = player.GetRightItem();
            _prevLeft = player.GetLeftItem();
            _prevCategory = null;
            _pendingLeft = null;
            HotkeyToggle(player, item);
            return true;
        }

        private static void RestorePrevious(Player player, ItemDrop.ItemData hammer)
        {
            var inventory = player.GetInventory();
            var restore = RestorePreviousItems.Value;
            // Only items still in the inventory are restored. Anything dropped or stored since is
            // skipped.
            var right = restore && _prevRight != null && inventory.ContainsItem(_prevRight) ? _prevRight : null;
            var left = restore && _prevLeft != null && inventory.ContainsItem(_prevLeft) ? _prevLeft : null;
            // The restore point is used once and cleared before anything is equipped.
            _prevLeft = null;
            _prevRight = null;
            _prevCategory = null;

            // toggling an item that is already equipped would unequip it
            if (right != null && player.IsItemEquiped(right))
            {
                right = null;
            }

            if (left != null && player.IsItemEquiped(left))
            {
                left = null;
            }

            // the right-hand item goes first; the off-hand follows once it is equipped
            if (right != null)
            {
                HotkeyToggle(player, right);
                _pendingLeft = left;
                // The off-hand item has 10 s to follow before it is given up.
                _pendingLeftDeadline = Time.time + 10f;
                return;
            }

            if (left != null)
            {
                HotkeyToggle(player, left);
                _pendingLeft = null;
                return;
            }

            // Nothing to restore, so toggling the hammer itself puts it away.
            HotkeyToggle(player, hammer);
        }

        private static void HotkeyToggle(Player player, ItemDrop.ItemData item)
        {
            // ToggleEquipped only adds to the queue when the equip takes time. The newest entry is
            // then remembered as ours. An instant equip queues nothing and records nothing.
            var queued = player.m_actionQueue.Count;
            player.ToggleEquipped(item);
            if (player.m_actionQueue.Count > queued)
            {
                HotkeyActions.Add(player.m_actionQueue[player.m_actionQueue.Count - 1]);
            }
        }

        private static void ProcessPendingLeft(Player player)
        {
            if (_pendingLeft == null)
            {
                return;
            }

            // A pending off-hand item past its deadline, or no longer in the inventory, is
            // dropped.
            if (Time.time > _pendingLeftDeadline || !player.GetInventory().ContainsItem(_pendingLeft))
            {
                _pendingLeft = null;
                return;
            }

            // wait while the hammer is still held or the player is attacking/rolling
            if (HoldingHammer(player) || player.InAttack() || player.InDodge())
            {
                return;
            }

            var left = _pendingLeft;
            _pendingLeft = null;
            if (!player.IsItemEquiped(left))
            {
                player.EquipItem(left, true);
            }
        }

        // Gives every tool-type item that vanilla equips instantly the configured
        // equip duration; tools that already have one keep their original.
        private static void ApplyToolEquipDuration(ObjectDB db)
        {
            if (db == null)
            {
                return;
            }

            foreach (var prefab in db.m_items)
            {
                if (prefab == null || !prefab.TryGetComponent<ItemDrop>(out var itemDrop))
                {
                    continue;
                }

                var shared = itemDrop.m_itemData.m_shared;
                if (shared.m_itemType != ItemDrop.ItemData.ItemType.Tool)
                {
                    continue;
                }

                // The original duration is recorded only the first time. The shared data is
                // changed in place, so a later pass would otherwise read our own value. Example:
                // original 0 with setting 0.3 gives 0.3. Setting it to 0 later restores 0, while
                // an original of 0.5 always stays 0.5.
                if (!OrigEquipDuration.TryGetValue(shared, out var original))
                {
                    OrigEquipDuration[shared] = original = shared.m_equipDuration;
                }

                shared.m_equipDuration = original <= 0 ? ToolEquipDuration.Value : original;
            }
        }

        private static void ToggleRepairMode(Player player)
        {
            if (!HoldingHammer(player))
            {
                // not holding the hammer: grab it from anywhere in the inventory
                // and equip it (repair mode is set up once the hammer is held)
                if (ToggleHammer(player))
                {
                    // Equipping may take time, so the repair selection waits up to 5 s for the
                    // hammer to be in hand.
                    _pendingRepairSelect = true;
                    _pendingRepairDeadline = Time.time + 5f;
                }

                return;
            }

            var buildPieces = player.m_buildPieces;
            if (buildPieces == null)
            {
                return;
            }

            // In repair mode? Switch back to the previous build tool.
            var selectedPiece = buildPieces.GetSelectedPiece();
            if (selectedPiece != null && selectedPiece.m_repairPiece)
            {
                // With no restore point (for example after a piece was picked from the menu),
                // repair mode stays selected.
                if (_prevCategory.HasValue)
                {
                    buildPieces.SetCategory(_prevCategory.Value);
                    player.SetSelectedPiece(_prevIndex);
                    player.SetupPlacementGhost();
                    _prevCategory = null;
                }

                return;
            }

            // Else switch to Repair: find a repair piece and select it.
            SelectRepairTool(player);
        }

        private static void ProcessPendingRepairSelect(Player player)
        {
            if (!_pendingRepairSelect)
            {
                return;
            }

            if (Time.time > _pendingRepairDeadline)
            {
                _pendingRepairSelect = false;
                return;
            }

            // Keeps waiting until the deadline while the hammer or its build pieces are not ready
            // yet.
            if (!HoldingHammer(player) || player.m_buildPieces == null)
            {
                return;
            }

            _pendingRepairSelect = false;
            SelectRepairTool(player);
        }

        private static void SelectRepairTool(Player player)
        {
            var buildPieces = player.m_buildPieces;
            Piece repairPiece = null;
            foreach (var category in buildPieces.m_availablePiecesByCategory)
            {
                // The first repair piece found across the categories is used.
                repairPiece = category.FirstOrDefault(p => p != null && p.m_repairPiece);
                if (repairPiece != null)
                {
                    break;
                }
            }

            if (repairPiece == null || !buildPieces.GetPieceIndex(repairPiece, out var index, out var repairCategory))
            {
                return;
            }

            // The restore point is taken before switching, so the next toggle returns here.
            _prevCategory = buildPieces.GetSelectedCategory();
            _prevIndex = buildPieces.GetSelectedIndex();
            buildPieces.SetCategory(repairCategory);
            player.SetSelectedPiece(index);
            player.SetupPlacementGhost();
        }

        // While the hammer is held, items unequipped by hand are no longer
        // restored later.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class ForgetManuallyUnequippedPatch
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Only the local player's unequips affect the restore point.
                if (item == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                var player = (Player) __instance;
                // Unequips made while the hammer is not in hand leave the restore point alone.
                if (!HoldingHammer(player))
                {
                    return;
                }

                if (item == _prevRight)
                {
                    _prevRight = null;
                }

                if (item == _prevLeft)
                {
                    _prevLeft = null;
                }

                if (item == _pendingLeft)
                {
                    _pendingLeft = null;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ClearActionQueue))]
        private static class KeepHotkeyActionsPatch
        {
            private static bool Prefix(Player __instance)
            {
                if (!EquipWhileMoving.Value || __instance != Player.m_localPlayer)
                {
                    return true;
                }

                // Actions no longer in the queue (finished or removed) are forgotten, so the set
                // does not grow.
                HotkeyActions.RemoveWhere(a => !__instance.m_actionQueue.Contains(a));
                if (HotkeyActions.Count == 0)
                {
                    // Nothing of ours is queued, so the vanilla clear runs unchanged.
                    return true;
                }

                // Vanilla is skipped; only our hotkey equips survive in the queue.
                __instance.m_actionQueue.RemoveAll(a => !HotkeyActions.Contains(a));
                return false;
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                ApplyToolEquipDuration(__instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class ObjectDBCopyPatch
        {
            /// <summary>
            /// Runs after other postfixes on this method, so it sees the item list as they leave
            /// it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance)
            {
                ApplyToolEquipDuration(__instance);
            }
        }

        // A piece picked from the build menu replaces the restore point.
        [HarmonyPatch(typeof(Hud), nameof(Hud.SelectPiece))]
        private static class ManualSelectPatch
        {
            private static void Postfix()
            {
                // A manual pick clears the restore point, so a later repair toggle does not jump
                // back to an older selection.
                _prevCategory = null;
            }
        }
    }
}

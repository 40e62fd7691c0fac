using BepInEx.Configuration;
using HarmonyLib;

namespace TorsaNo.Features
{
    // Torch with tools: vanilla puts the off-hand item away when a tool
    // (hammer, hoe, cultivator) is equipped; a torch in the off-hand stays.
    internal static class TorchWithTools
    {
        private const string Section = "Torch With Tools";

        public static ConfigEntry<bool> Enabled;

        public static void Init()
        {
            Enabled = ConfigHelper.BindSynced(Section, "Enabled", true,
                "Keep a torch in the off-hand equipped while equipping a tool (hammer, hoe, cultivator).");
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class EquipItemPatch
        {
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out ItemDrop.ItemData __state)
            {
                // Only the local player's torch, and only when a tool is being equipped.
                var left = __instance.GetLeftItem();
                __state = Enabled.Value && __instance == Player.m_localPlayer && item?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
                    && left?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? left : null;
            }

            private static void Postfix(Humanoid __instance, ItemDrop.ItemData __state)
            {
                // Vanilla has just put the torch away with the off-hand; it goes back in.
                if (__state != null && !__instance.IsItemEquiped(__state))
                {
                    __instance.EquipItem(__state);
                }
            }
        }
    }
}

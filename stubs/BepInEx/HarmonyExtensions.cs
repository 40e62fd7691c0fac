// Stand-in for the UnpatchSelf extension that BepInEx's Harmony build has and Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

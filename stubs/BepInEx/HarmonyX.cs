// Stand-in for the part of HarmonyX (the Harmony build that BepInEx ships) that the plug-in calls
// and Lib.Harmony lacks: UnpatchSelf removes every patch made by this Harmony instance.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}

// Stand-in for HarmonyX: the plug-in calls HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony
// names UnpatchAll(id). This extension hands on to it.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

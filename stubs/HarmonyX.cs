// Stand-in for the one HarmonyX member that Lib.Harmony lacks: Harmony.UnpatchSelf, handing on to UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

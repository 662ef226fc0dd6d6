/*
 * Stand-in for the one member of the loader's own Harmony build that Lib.Harmony lacks:
 * UnpatchSelf, which removes every patch made under the instance's id by handing on to
 * Lib.Harmony's UnpatchAll.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

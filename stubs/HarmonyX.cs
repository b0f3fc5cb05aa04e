// Stand-in for HarmonyX's Harmony.UnpatchSelf (the Harmony that BepInEx ships), which Lib.Harmony lacks.
namespace HarmonyLib {
public static class HarmonyXExtensions {
    public static void UnpatchSelf(this Harmony harmony) {
        harmony.UnpatchAll(harmony.Id);
    }
}
} // namespace HarmonyLib

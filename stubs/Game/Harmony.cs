// Bridge for Harmony: Lib.Harmony lacks HarmonyX's Harmony.UnpatchSelf(), which undoes this instance's patches.
namespace HarmonyLib { public static class HarmonyBridge { public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id); } }

// Stand-in for HarmonyX's Harmony.PatchAll(Type): Lib.Harmony has no such overload, so this
// extension applies the patches of exactly that one class. Lib.Harmony 2.4.3's class processor
// also takes classes that carry [HarmonyPatch] only on their methods.
// It sits in the global namespace because HarmonyX's overload is an instance method, which src/
// calls even in files without `using HarmonyLib;` (e.g. MoonRockRegistration.cs).
using System;
using HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}

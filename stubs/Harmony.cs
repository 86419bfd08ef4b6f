// Stand-in for the one member the loader's Harmony fork adds to the real Lib.Harmony: PatchAll(Type).
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}

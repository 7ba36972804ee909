// Stand-in for HarmonyX's Harmony.PatchAll(Type), the one form Plugin.cs calls; handed on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}

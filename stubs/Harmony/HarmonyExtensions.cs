// Stand-in: the one Harmony call the plug-in makes that Lib.Harmony does not have.
// Lib.Harmony itself (the served package) does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Patches every [HarmonyPatch] method of one class, as PatchAll does for an assembly.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}

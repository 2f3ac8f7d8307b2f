// Stand-in for two Harmony conveniences the plug-ins call that Lib.Harmony 2.4.3 does not have.
using System;

namespace HarmonyLib
{
    public static class HarmonyShim
    {
        /// <summary>Applies the patches declared on one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch made with this Harmony instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

// Stand-in for the three Harmony members the plug-in calls that only the loader's Harmony fork has; they hand on to Lib.Harmony.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Applies the [HarmonyPatch] methods of one class.
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>
        /// Removes only the patches applied under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>
        /// The fork's Patch with an IL manipulator slot. Lib.Harmony has no manipulators, so the slot
        /// must stay null.
        /// </summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix,
            HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null)
            {
                throw new NotSupportedException("IL manipulators are not supported.");
            }

            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}

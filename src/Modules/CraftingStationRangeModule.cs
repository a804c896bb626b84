/*
 * Sets a 50 m floor on three crafting-station distances through Harmony postfixes: the value
 * returned by the build-range getter, each extension's station distance when it wakes, and the
 * area marker radius, which is refreshed whenever GetExtensions runs. Initialize resolves all
 * three targets and postfixes and patches nothing if any lookup fails. Shutdown removes the
 * patches through the module's own Harmony instance.
 */
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace EncounterQoL.Modules
{
    // ----------------------------------------------------------------
    // Extended crafting-station range
    //
    // Enforce a 50 m minimum at the station build range, bring the
    // extension-station placement circle up to the same 50 m radius, and
    // let extensions reach their station from up to 50 m away.
    // ----------------------------------------------------------------
    internal sealed class CraftingStationRangeModule : IQoLModule
    {
        private const float MinimumBuildRange = 50f;
        private const float MinimumExtensionRange = 50f;

        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal CraftingStationRangeModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name { get { return "Extended Crafting Station Range"; } }

        public void Initialize()
        {
            MethodInfo getBuildRange = AccessTools.Method(typeof(CraftingStation), "GetStationBuildRange");
            MethodInfo getBuildRangePostfix = AccessTools.Method(
                typeof(CraftingStationRangeModule),
                nameof(GetStationBuildRangePostfix));

            MethodInfo getExtensions = AccessTools.Method(typeof(CraftingStation), "GetExtensions");
            MethodInfo getExtensionsPostfix = AccessTools.Method(
                typeof(CraftingStationRangeModule),
                nameof(GetExtensionsPostfix));

            MethodInfo extensionAwake = AccessTools.Method(typeof(StationExtension), "Awake");
            MethodInfo extensionAwakePostfix = AccessTools.Method(
                typeof(CraftingStationRangeModule),
                nameof(StationExtensionAwakePostfix));

            if (getBuildRange == null || getBuildRangePostfix == null
                || getExtensions == null || getExtensionsPostfix == null
                || extensionAwake == null || extensionAwakePostfix == null)
            {
                _log.LogError("Extended Crafting Station Range could not locate the required Valheim methods.");
                return;
            }

            // A separate Harmony id lets Shutdown's UnpatchSelf remove only this module's three
            // patches.
            _harmony = new Harmony("com.taltavia.encounterqol.craftingstationrange");

            _harmony.Patch(
                getBuildRange,
                postfix: new HarmonyMethod(getBuildRangePostfix));

            _harmony.Patch(
                getExtensions,
                postfix: new HarmonyMethod(getExtensionsPostfix));

            _harmony.Patch(
                extensionAwake,
                postfix: new HarmonyMethod(extensionAwakePostfix));

            _log.LogInfo(
                "Extended Crafting Station Range initialized. Player station range and extension range: "
                + "50 m.");
        }

        /// <summary>
        /// Replaces the getter's return value after it runs; for example, 20 becomes 50 and 60
        /// stays 60.
        /// </summary>
        private static void GetStationBuildRangePostfix(ref float __result)
            // Raise the station build range to at least 50 m.
        {
            if (__result < MinimumBuildRange)
            {
                __result = MinimumBuildRange;
            }
        }

        /// <summary>
        /// Runs after every GetExtensions call and sets the radius to m_buildRange or 50, whichever
        /// is larger; for example, 20 gives 50 and 70 gives 70. The station's m_buildRange field
        /// itself is left unchanged.
        /// </summary>
        private static void GetExtensionsPostfix(CraftingStation __instance)
            // Align the area marker circle with the effective 50 m station range.
        {
            if (__instance != null && __instance.m_areaMarkerCircle != null)
            {
                float extensionRange = __instance.m_buildRange < MinimumExtensionRange
                    ? MinimumExtensionRange
                    : __instance.m_buildRange;

                __instance.m_areaMarkerCircle.m_radius = extensionRange;
            }
        }

        /// <summary>
        /// Applies to each extension whose Awake runs after patching, raising the value on that
        /// instance, for example from 5 to 50.
        /// </summary>
        private static void StationExtensionAwakePostfix(StationExtension __instance)
            // Raise the extension's maximum distance to its station to at least 50 m.
        {
            if (__instance != null && __instance.m_maxStationDistance < MinimumExtensionRange)
            {
                __instance.m_maxStationDistance = MinimumExtensionRange;
            }
        }

        /// <summary>
        /// Only unpatches; values already written to extensions and marker circles keep whatever
        /// was last assigned.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }
}

/*
 * Patches EnvMan.SetEnv with a prefix that halves an EnvSetup's four fog densities and a postfix
 * that writes the saved values back. SetEnv therefore works with reduced fog, while the EnvSetup
 * object ends each call unchanged. A Demister.Awake postfix triples the force field's end range
 * when the demister sits at or under a transform named WisplightBallName. All methods are resolved
 * by reflection first, and Initialize throws before patching anything if any of them is missing.
 */
using HarmonyLib;
using System;
using System.Reflection;
using EncounterQoL.Core;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Halves environment fog density and extends the active wisplight's demister radius without changing its brightness.
    /// </summary>
    internal sealed class VisibilityModule : IQoLModule
    {
        private const float FogDensityMultiplier = 0.5f;
        private const float WisplightRadiusMultiplier = 3f;
        private const string WisplightBallName = "demister_ball(Clone)";

        private Harmony _harmony;

        public string Name
        {
            get { return "Reduced Fog and Stronger Wisplight"; }
        }

        public void Initialize()
        {
            // Exact overload: one EnvSetup followed by five floats. Any other signature makes the
            // lookup return null and Initialize throw.
            MethodInfo setEnv = AccessTools.Method(
                typeof(EnvMan), "SetEnv",
                new Type[]
                {
                    typeof(EnvSetup),
                    typeof(float), typeof(float),
                    typeof(float), typeof(float),
                    typeof(float)
                });

            MethodInfo setEnvPrefix = AccessTools.Method(
                typeof(VisibilityModule), "SetEnvPrefix");

            MethodInfo setEnvPostfix = AccessTools.Method(
                typeof(VisibilityModule), "SetEnvPostfix");

            MethodInfo demisterAwake = AccessTools.Method(
                typeof(Demister), "Awake");

            MethodInfo demisterPostfix = AccessTools.Method(
                typeof(VisibilityModule), "DemisterAwakePostfix");

            if (setEnv == null ||
                setEnvPrefix == null ||
                setEnvPostfix == null ||
                demisterAwake == null ||
                demisterPostfix == null)
            {
                throw new InvalidOperationException(
                    "Could not locate the required visibility methods.");
            }

            _harmony = new Harmony("com.taltavia.encounterqol.visibility");
            _harmony.Patch(
                setEnv,
                prefix: new HarmonyMethod(setEnvPrefix),
                postfix: new HarmonyMethod(setEnvPostfix));
            _harmony.Patch(demisterAwake, postfix: new HarmonyMethod(demisterPostfix));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        private static void SetEnvPrefix(
            EnvSetup env,
            out FogDensityState __state)
        {
            // default leaves Valid false, so a null env makes the postfix skip restoring.
            __state = default(FogDensityState);

            if (env == null)
            {
                return;
            }

            __state.Valid = true;
            __state.Night = env.m_fogDensityNight;
            __state.Day = env.m_fogDensityDay;
            __state.Morning = env.m_fogDensityMorning;
            __state.Evening = env.m_fogDensityEvening;

            // For example, a day density of 0.02 becomes 0.01 for the duration of SetEnv.
            env.m_fogDensityNight *= FogDensityMultiplier;
            env.m_fogDensityDay *= FogDensityMultiplier;
            env.m_fogDensityMorning *= FogDensityMultiplier;
            env.m_fogDensityEvening *= FogDensityMultiplier;
        }

        private static void SetEnvPostfix(
            EnvSetup env,
            FogDensityState __state)
        {
            if (!__state.Valid || env == null)
            {
                return;
            }

            // Restoring keeps repeated SetEnv calls from halving the same EnvSetup again and again
            // (0.02, 0.01, 0.005 and so on).
            env.m_fogDensityNight = __state.Night;
            env.m_fogDensityDay = __state.Day;
            env.m_fogDensityMorning = __state.Morning;
            env.m_fogDensityEvening = __state.Evening;
        }

        private static void DemisterAwakePostfix(Demister __instance)
        {
            if (__instance == null ||
                __instance.m_forceField == null ||
                !IsWisplightDemister(__instance.transform))
            {
                return;
            }

            // Applied once per Awake: an end range of 6 becomes 18. No brightness field is
            // touched.
            __instance.m_forceField.endRange *= WisplightRadiusMultiplier;
        }

        /// <summary>
        /// Walks from the demister up through every parent, so a match anywhere in its ancestry
        /// counts. The comparison is exact and case-sensitive.
        /// </summary>
        private static bool IsWisplightDemister(Transform transform)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (string.Equals(
                    current.name,
                    WisplightBallName,
                    StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Per-call state passed from SetEnvPrefix to SetEnvPostfix. Valid marks whether the other
        /// fields hold captured values.
        /// </summary>
        private struct FogDensityState
        {
            internal bool Valid;
            internal float Night;
            internal float Day;
            internal float Morning;
            internal float Evening;
        }
    }
}

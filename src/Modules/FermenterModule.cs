/*
 * Makes fermentation faster by dividing each fermenter's duration by 1.5 in a postfix that runs
 * after its Awake. Initialize resolves both methods by reflection and patches nothing if either is
 * missing. Shutdown removes the patch through the same Harmony instance.
 */
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Shortens Fermenter.m_fermentationDuration after Fermenter.Awake so fermenters run 1.5x faster.
    /// </summary>
    internal sealed class FermenterModule : IQoLModule
    {
        /// <summary>
        /// A divisor, not a time: 2400 seconds becomes 1600.
        /// </summary>
        private const float SpeedMultiplier = 1.5f;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Null until Initialize patches. Shutdown uses it to unpatch by this Harmony id and then
        /// resets it.
        /// </summary>
        private Harmony _harmony;

        internal FermenterModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Faster Fermentation";

        public void Initialize()
        {
            var awake = AccessTools.Method(typeof(Fermenter), "Awake");
            var postfix = AccessTools.Method(typeof(FermenterModule), nameof(FermenterAwakePostfix));
            if (awake == null || postfix == null)
            {
                _log.LogError("Faster Fermentation could not locate Fermenter.Awake.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.fermenter");
            _harmony.Patch(awake, postfix: new HarmonyMethod(postfix));
            _log.LogInfo("Faster Fermentation initialized. Fermenters run at 1.5x speed.");
        }

        private static void FermenterAwakePostfix(Fermenter __instance)
        {
            // Zero or negative durations are left unchanged.
            if (__instance == null || __instance.m_fermentationDuration <= 0f)
            {
                return;
            }

            // Awake runs once per component, so each fermenter is divided once rather than
            // repeatedly.
            __instance.m_fermentationDuration = __instance.m_fermentationDuration / SpeedMultiplier;
        }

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

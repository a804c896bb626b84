/*
 * Raises sap collector storage to 20 by postfixing SapCollector.Awake and overwriting m_maxLevel
 * after the original initialization. Only collectors that awaken after Initialize are changed.
 * Shutdown removes the patch but leaves already-modified instances at 20.
 */
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    internal sealed class SapCollectorModule : IQoLModule
    {
        private const int StorageCapacity = 20;
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        public string Name { get { return "Sap Extractor Improvements"; } }

        internal SapCollectorModule(ManualLogSource log)
        {
            _log = log;
        }

        public void Initialize()
        {
            var original = AccessTools.Method(typeof(SapCollector), "Awake");
            var postfix = AccessTools.Method(typeof(SapCollectorModule), nameof(AwakePostfix));
            // If either method is missing, _harmony stays null, so Shutdown has nothing to undo.
            if (original == null || postfix == null)
            {
                _log.LogError("Sap Extractor Improvements could not locate SapCollector.Awake.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.sapcollector");
            _harmony.Patch(original, postfix: new HarmonyMethod(postfix));
            _log.LogInfo("Sap Extractor Improvements initialized. Storage capacity set to " + StorageCapacity + ".");
        }

        private static void AwakePostfix(SapCollector __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // This runs after the original Awake, so it replaces whatever level cap that method
            // set.
            __instance.m_maxLevel = StorageCapacity;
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

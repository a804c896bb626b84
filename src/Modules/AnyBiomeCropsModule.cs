/*
 * Lets plants ignore their biome restriction while a synced config switch is on. It does this by
 * overwriting Plant.m_biome only for the duration of each UpdateHealth call. The prefix saves the
 * real biome into Harmony's per-call state and, when enabled, replaces it with -1 cast to
 * Heightmap.Biome. The postfix writes the saved value back, so the change never outlives the call.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using EncounterQoL.Core;

namespace EncounterQoL.Modules
{
    internal sealed class AnyBiomeCropsModule : IQoLModule
    {
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;

        private Harmony _harmony;

        /// <summary>
        /// Static so the nested patch class can read it. It is null before Initialize and after
        /// Shutdown, and in that state both GrowAnywhere and the prefix treat the feature as off.
        /// </summary>
        private static ConfigEntry<bool> _growCropsInAnyBiome;

        internal static bool GrowAnywhere
        {
            get { return _growCropsInAnyBiome != null && _growCropsInAnyBiome.Value; }
        }

        internal AnyBiomeCropsModule(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _log = log;
        }

        public string Name
        {
            get { return "Any-Biome Crops"; }
        }

        public void Initialize()
        {
            // Bound through the Jotunn config extension with synced set to true, and defaults to
            // enabled.
            _growCropsInAnyBiome = _config.BindConfig(
                "Farming",
                "Grow Crops In Any Biome",
                true,
                "Allows crops to grow outside their normal biome restrictions. All other vanilla growth requirements remain unchanged.",
                synced: true);

            _harmony = new Harmony("com.taltavia.encounterqol.anybiomecrops");
            _harmony.PatchAll(typeof(PlantUpdateHealthPatch));
            _log.LogInfo("Any-Biome Crops initialized.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            _growCropsInAnyBiome = null;
        }

        [HarmonyPatch(typeof(Plant), "UpdateHealth")]
        private static class PlantUpdateHealthPatch
        {
            private static void Prefix(Plant __instance, out Heightmap.Biome __state)
            {
                __state = __instance.m_biome;

                if (_growCropsInAnyBiome == null || !_growCropsInAnyBiome.Value)
                {
                    return;
                }

                // The real biome is already captured in __state above, so the postfix can restore
                // it even though it is overwritten here.
                __instance.m_biome = (Heightmap.Biome)(-1);
            }

            /// <summary>
            /// Restores the biome unconditionally; with the feature off, it simply writes back the
            /// value it already had.
            /// </summary>
            private static void Postfix(Plant __instance, Heightmap.Biome __state)
            {
                __instance.m_biome = __state;
            }
        }
    }
}

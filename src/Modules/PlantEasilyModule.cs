/*
 * Installs and removes the Plant Easily feature. Initialize publishes a config wrapper and the
 * logger through the static MelreTo.ModContext, then applies Harmony patches from the nested types
 * of PlacementPatches and from five further MelreTo classes, all under one Harmony id. Shutdown
 * reverses this: it unpatches that id, shuts down the visual bridge and clears the shared context.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    internal sealed class PlantEasilyModule : IQoLModule
    {
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal PlantEasilyModule(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _log = log;
        }

        public string Name => "Plant Easily";

        public void Initialize()
        {
            MelreTo.ModContext.config = new MelreTo.EncounterPlantEasilyConfig(_config);
            MelreTo.ModContext.Logger = _log;

            // One instance owns every patch applied below, so UnpatchSelf in Shutdown removes them
            // together.
            _harmony = new Harmony("com.taltavia.encounterqol.planteasily");

            // PlacementPatches groups its patches in nested types, which are processed one by one.
            PatchNestedHarmonyClasses(typeof(MelreTo.PlacementPatches));

            _harmony.CreateClassProcessor(typeof(MelreTo.EncounterPlantEasilyInput)).Patch();
            _harmony.CreateClassProcessor(typeof(MelreTo.EncounterPlantEasilyHarvestBridge)).Patch();
            _harmony.CreateClassProcessor(typeof(MelreTo.EncounterPlantEasilyVisualBridge)).Patch();
            _harmony.CreateClassProcessor(typeof(MelreTo.EncounterPlantEasilyUiPatches)).Patch();
            _harmony.CreateClassProcessor(typeof(MelreTo.EncounterPlantEasilyKeyHints)).Patch();

            _log?.LogInfo("Plant Easily core initialized. Grid 2x2, range 1x1 through 10x10, intelligent snapping enabled.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                // Nulling afterwards makes a repeated Shutdown skip unpatching.
                _harmony = null;
            }

            MelreTo.EncounterPlantEasilyVisualBridge.Shutdown();
            MelreTo.ModContext.config = null;
            MelreTo.ModContext.Logger = null;
        }

        private void PatchNestedHarmonyClasses(System.Type parent)
        {
            // Only direct nested types are found; types nested deeper are not patched.
            var nested = parent.GetNestedTypes(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            for (int i = 0; i < nested.Length; i++)
            {
                _harmony.CreateClassProcessor(nested[i]).Patch();
            }
        }
    }
}

/*
 * Groups three crafting UI features under one Harmony instance. Initialize applies multi-craft,
 * recipe search and new-recipe indicators in that order and stops at the first Apply that returns
 * false, leaving earlier features patched. Shutdown calls each feature's Shutdown in reverse
 * order, then removes every patch made through the shared instance, even after a partial
 * initialize.
 */
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    internal sealed class CraftingUiModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal CraftingUiModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name { get { return "Crafting UI Improvements"; } }

        public void Initialize()
        {
            // One id covers all three features, so UnpatchSelf in Shutdown removes their patches
            // together.
            _harmony = new Harmony("com.taltavia.encounterqol.craftingui");

            if (!CraftingMultiCraft.Apply(_harmony, _log))
            {
                _log.LogError("Crafting UI Improvements could not initialize Multi-Craft.");
                return;
            }

            if (!CraftingRecipeSearch.Apply(_harmony, _log))
            {
                _log.LogError("Crafting UI Improvements could not initialize Recipe Search.");
                return;
            }

            if (!CraftingNewRecipeIndicators.Apply(_harmony, _log))
            {
                _log.LogError("Crafting UI Improvements could not initialize New Recipe Indicators.");
                return;
            }

            _log.LogInfo("Crafting UI Improvements initialized. Multi-Craft amount: 1-99. Recipe Search active. New Recipe Indicators active.");
        }

        public void Shutdown()
        {
            CraftingNewRecipeIndicators.Shutdown();
            CraftingRecipeSearch.Shutdown();
            CraftingMultiCraft.Shutdown();

            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }
}

/*
 * Enables shared chest use by applying the MultiUserChest patch classes under this module's own
 * Harmony id. If the standalone MultiUserChest plugin is loaded, nothing is patched, so only one
 * set of transaction handlers exists. The item-drawer compatibility class is patched only when the
 * plugin with that GUID is present. Shutdown removes every patch applied under this id.
 */
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using MultiUserChest;
using MultiUserChest.Patches;

namespace EncounterQoL.Modules
{
    internal sealed class SharedChestsModule : IQoLModule
    {
        private const string StandaloneGuid = "com.maxsch.valheim.MultiUserChest";
        private const string ItemDrawerGuid = "mkz.itemdrawers";
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal SharedChestsModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name { get { return "Shared Chests"; } }

        public void Initialize()
        {
            // This check comes before the Harmony instance is created, so in this case Shutdown
            // finds _harmony null and does nothing.
            if (Chainloader.PluginInfos.ContainsKey(StandaloneGuid))
            {
                _log.LogWarning("Standalone MultiUserChest is installed. Encounter QoL Shared Chests will remain inactive to prevent duplicate transaction handlers.");
                return;
            }

            // The library's log is initialized with this module's source before any of its patches
            // are applied.
            MultiUserChest.Log.Init(_log);
            _harmony = new Harmony("com.taltavia.encounterqol.sharedchests");
            Patch(typeof(ContainerPatch));
            Patch(typeof(GamePatches));
            Patch(typeof(HumanoidPatch));
            Patch(typeof(InventoryGuiPatch));
            Patch(typeof(InventoryLoadPatch));
            Patch(typeof(InventoryPatch));
            Patch(typeof(PickupPatch));

            if (Chainloader.PluginInfos.ContainsKey(ItemDrawerGuid))
            {
                Patch(typeof(ItemDrawerCompat));
            }

            _log.LogInfo("Shared Chests initialized with the MultiUserChest 0.6.4 transaction core. Crafting stations remain vanilla because Valheim already supports simultaneous use.");
        }

        private void Patch(System.Type patchType)
        {
            // PatchAll with a type applies only the Harmony patch attributes declared on that
            // single class.
            _harmony.PatchAll(patchType);
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                // This removes all patch classes applied above at once, because they share one
                // Harmony id.
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }
}

/*
 * Sets up the nearby-containers feature. It binds the range setting, registers each container as
 * it wakes, and redirects material checks and consumption in Player and InventoryGui through
 * NearbyContainerPatches. The requirement display postfix is installed on the same Harmony
 * instance, so Shutdown's UnpatchSelf removes it too before the container registry is cleared.
 */
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class NearbyContainersModule : IQoLModule
    {
        /// <summary>
        /// Static so NearbyInventoryBridge can read it; until Initialize binds it, the bridge finds
        /// no nearby containers.
        /// </summary>
        internal static ConfigEntry<int> Range { get; private set; }

        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal NearbyContainersModule(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _log = log;
        }

        public string Name
        {
            get { return "Nearby Containers"; }
        }

        public void Initialize()
        {
            // Defaults to 30 m and is limited to 10–100 m. It is marked synced and bound before
            // any patch is applied, since the patched paths read Range.Value.
            Range = _config.BindConfig(
                "Nearby Containers",
                "Container Range (10-100 m)",
                30,
                "Maximum distance in meters from which nearby containers may supply materials.",
                synced: true,
                acceptableValues: new AcceptableValueRange<int>(10, 100));

            _harmony = new Harmony("com.taltavia.encounterqol.nearbycontainers");
            PatchContainerRegistration();
            PatchMaterialPaths();
            NearbyRequirementDisplay.Apply(_harmony, _log);

            _log.LogInfo("Nearby Containers initialized. Range: " + Range.Value + " m.");
        }

        private void PatchContainerRegistration()
        {
            var awake = AccessTools.Method(typeof(Container), "Awake");
            var postfix = AccessTools.Method(typeof(NearbyContainersModule), "ContainerAwakePostfix");

            if (awake == null || postfix == null)
            {
                _log.LogError("Nearby Containers could not locate Container.Awake.");
                return;
            }

            _harmony.Patch(awake, postfix: new HarmonyMethod(postfix));
        }

        private void PatchMaterialPaths()
        {
            // Where a method has several overloads, the one to patch is picked by parameter types.
            // Each target is patched independently, so a failed lookup leaves only that path
            // vanilla.
            PatchTranspiler(
                AccessTools.Method(typeof(Player), "HaveRequirementItems",
                    new System.Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) }),
                "HaveRequirementItemsTranspiler");

            PatchTranspiler(
                AccessTools.Method(typeof(Player), "GetFirstRequiredItem"),
                "GetFirstRequiredItemTranspiler");

            PatchTranspiler(
                AccessTools.Method(typeof(Player), "ConsumeResources"),
                "ConsumeResourcesTranspiler");

            PatchTranspiler(
                AccessTools.Method(typeof(InventoryGui), "DoCrafting", new System.Type[] { typeof(Player) }),
                "DoCraftingTranspiler");

            PatchTranspiler(
                AccessTools.Method(typeof(InventoryGui), "SetupRequirement"),
                "SetupRequirementTranspiler");

            PatchTranspiler(
                AccessTools.Method(typeof(Player), "HaveRequirements",
                    new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) }),
                "HaveRequirementsTranspiler");
        }

        /// <summary>
        /// The transpiler is found by name on NearbyContainerPatches, so renaming one there without
        /// changing the string here makes this lookup fail and the path stay vanilla.
        /// </summary>
        private void PatchTranspiler(MethodInfo target, string transpilerName)
        {
            var transpiler = AccessTools.Method(typeof(NearbyContainerPatches), transpilerName);
            if (target == null || transpiler == null)
            {
                _log.LogError("Nearby Containers could not patch " + transpilerName + ". That material path will remain vanilla.");
                return;
            }

            _harmony.Patch(target, transpiler: new HarmonyMethod(transpiler));
        }

        /// <summary>
        /// Each container that runs Awake after patching is added to the registry that GetNearby
        /// searches.
        /// </summary>
        private static void ContainerAwakePostfix(Container __instance)
        {
            NearbyContainerRegistry.Register(__instance);
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            NearbyContainerRegistry.Clear();
        }
    }
}

/*
 * Holds the BepInEx plugin entry point, which builds, starts and stops every feature module. It
 * also holds a Harmony prefix that refuses pickups while any inventory slot is blocked. Awake
 * binds the configuration-manager settings and registers the modules with a ModuleManager. It then
 * initializes them all and finally attaches the configuration and help windows that depend on
 * those settings. OnDestroy hands shutdown to the same ModuleManager. The plugin declares a hard
 * dependency on Jotunn and requires everyone to have the mod, with versions matched at minor
 * strictness.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace MultiUserChest.Patches
{
    /// <summary>
    /// The class-level HarmonyPatch attribute marks the class for attribute-based patching, while
    /// the target method is named on the method itself.
    /// </summary>
    [HarmonyPatch]
    public static class PickupPatch
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        [HarmonyPrefix]
        public static bool HaveEmptySlotPrefix(Humanoid __instance, ref bool __result)
        {
            if (InventoryBlock.Get(__instance.GetInventory()).IsAnySlotBlocked())
            {
                __result = false;
                return false;
            }
            return true;
        }
    }
}

namespace EncounterQoL
{
    /// <summary>
    /// PluginGuid is also the prefix of the per-module Harmony ids used by the modules, such as the
    /// one ending in achievementfreedom.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "com.taltavia.encounterqol";
        internal const string PluginName = "Encounter QoL";
        internal const string PluginVersion = "0.0.11";

        private Core.ModuleManager _modules;
        private Configuration.ConfigManagerWindow _configWindow;
        private Configuration.HelpWindow _helpWindow;
        private Configuration.ConfigManagerSettings _configManagerSettings;

        /// <summary>
        /// Instance and Log are assigned at the very start of Awake, so they are null until the
        /// plugin has woken.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Logger.LogInfo("Encounter QoL v" + PluginVersion + " loading...");

            // The settings are bound before anything else so that the windows created after
            // InitializeAll can be handed the same object.
            _configManagerSettings = new Configuration.ConfigManagerSettings();
            _configManagerSettings.Bind(Config);

            // Each module receives the shared Config or Logger it needs through its constructor.
            // The constructors shown only store these, and patching waits for Initialize.
            _modules = new Core.ModuleManager(Logger);
            _modules.Register(new Modules.CoreProofModule(Config, Logger));
            _modules.Register(new Modules.AchievementFreedomModule(Logger));
            _modules.Register(new Modules.SkipIntroModule(Config, Logger));
            _modules.Register(new Modules.MassGatherModule(Logger));
            _modules.Register(new Modules.ProcessorQuickFillModule(Logger));
            _modules.Register(new Modules.BlacksmithChestModule(Logger));
            _modules.Register(new Modules.BetterLaddersModule(Logger));
            _modules.Register(new Modules.SharedChestsModule(Logger));
            _modules.Register(new Modules.ChestRecipeDiscoveryModule(Config, Logger));
            _modules.Register(new Modules.AnyBiomeCropsModule(Config, Logger));
            _modules.Register(new Modules.PlantGridModule(Config, Logger));
            _modules.Register(new Modules.TerrainRadiusModule());
            _modules.Register(new Modules.RecycleModule(Config, Logger));
            _modules.Register(new Modules.TrashModule(Config));
            _modules.Register(new Modules.QuickStackModule(Config));
            _modules.Register(new Modules.AutoSortModule(Config));
            _modules.Register(new Modules.SittingHealthRegenModule(Config));
            _modules.Register(new Modules.HalfFallDamageModule());
            _modules.Register(new Modules.PerfectParryStaminaModule());
            _modules.Register(new Modules.PreserveFoodOnDeathModule());
            _modules.Register(new Modules.InstantMonsterLootModule(Logger));
            _modules.Register(new Modules.InstantArmorModule());
            _modules.Register(new Modules.WaterEquipmentModule());
            _modules.Register(new Modules.SmartAutoPickupModule(Config));
            _modules.Register(new Modules.AutoPickupRangeModule(Config));
            _modules.Register(new Modules.AutoPickupStabilityModule(Logger));
            _modules.Register(new Modules.YearRoundSeasonalItemsModule());
            _modules.Register(new Modules.PersonalDeathCounterModule());
            _modules.Register(new Modules.VisibilityModule());
            _modules.Register(new Modules.EnemyHitboxHighlightModule(Config, Logger));
            _modules.Register(new Modules.BetterSleepModule(Logger));
            _modules.Register(new Modules.IncreasedComfortRadiusModule(Logger));
            _modules.Register(new Modules.ArrowRecoveryModule(Logger));
            _modules.Register(new Modules.ReviveOtherPlayersModule(Logger));
            _modules.Register(new Modules.MapSyncModule(Logger));
            _modules.Register(new Modules.FavoriteItemsModule());
            _modules.Register(new Modules.AutoRepairModule(Logger));
            _modules.Register(new Modules.CraftingStationRangeModule(Logger));
            _modules.Register(new Modules.BuildingWeatherModule(Logger));
            _modules.Register(new Modules.DoubleClickTransferModule(Logger));
            _modules.Register(new Modules.BuildCameraModule(Config, Logger));

            _modules.Register(new Modules.ShipCameraModule(Logger));
            _modules.Register(new Modules.CartAutoAttachModule(Logger));
            _modules.Register(new Modules.AreaRepairModule(Logger));
            _modules.Register(new Modules.NearbyContainersModule(Config, Logger));
            _modules.Register(new Modules.HammerQuickPullModule(Config, Logger));
            _modules.Register(new Modules.CraftingUiModule(Logger));
            _modules.Register(new Modules.InventoryHudModule(Logger));
            _modules.Register(new Modules.HudInformationModule(Logger));
            _modules.Register(new Modules.HotbarAmmoModule(Logger));
            _modules.Register(new Modules.CompactStatusHudModule(Logger));
            _modules.Register(new Modules.ExtraSlotsModule(Config, Logger));
            _modules.Register(new Modules.ItemComparisonModule());
            _modules.Register(new Modules.CharacterSelectionStatsModule(Logger));
            _modules.Register(new Modules.CharacterEyeColorModule(Logger));
            _modules.Register(new Modules.SkillsScreenModule(Logger));
            _modules.Register(new Modules.HaulingModule(Logger));
            _modules.Register(new Modules.DualWieldModule(Logger));
            _modules.Register(new Modules.ItemLinkingModule(Logger));
            _modules.Register(new Modules.TameFollowersModule(Logger));
            _modules.Register(new Modules.TameBreedingModule(Logger));
            _modules.Register(new Modules.StackSizesModule(Logger));
            _modules.Register(new Modules.MaterialQualityNormalizationModule(Logger));
            _modules.Register(new Modules.BetterPortalsModule(Config, Logger));
            _modules.Register(new Modules.PrivateTombstoneModule(Logger));
            _modules.Register(new Modules.PickupAndSpearModule(Logger));
            _modules.Register(new Modules.FloatingItemsModule(Logger));
            _modules.Register(new Modules.ActiveServerTimeModule(Logger));

            _modules.Register(new Modules.FermenterModule(Logger));
            _modules.Register(new Modules.BeehiveModule(Logger));
            _modules.Register(new Modules.SapCollectorModule(Logger));
            _modules.Register(new Modules.FuelFreeLightingModule(Config, Logger));
            _modules.Register(new Modules.HoverDetailsModule(Logger));
            _modules.Register(new Modules.StumpRegrowthModule(Config, Logger));

            // Runs only after every module has been registered. For the modules shown, this is the
            // point at which their Harmony patches and config bindings are applied.
            _modules.InitializeAll();

            // The windows are added as components on the plugin's own GameObject, so they live and
            // die with it.
            _configWindow = gameObject.AddComponent<Configuration.ConfigManagerWindow>();
            _configWindow.Initialize(Logger, _configManagerSettings);

            _helpWindow = gameObject.AddComponent<Configuration.HelpWindow>();
            // The help window is given the config window instance, so the config window has to be
            // created first.
            _helpWindow.Initialize(Logger, _configManagerSettings, _configWindow);

            // Reports the two keys read from the bound configuration-manager settings, so the
            // message reflects the user's current key choices.
            Logger.LogInfo("Encounter QoL loaded. Press "
                + _configManagerSettings.ToggleKey.Value + " for the configuration manager or "
                + _configManagerSettings.KeybindReferenceKey.Value + " for the keybind reference.");
        }

        /// <summary>
        /// Unity calls this when the plugin object is destroyed. The null check covers destruction
        /// before Awake had created the manager.
        /// </summary>
        private void OnDestroy()
        {
            if (_modules != null)
            {
                _modules.ShutdownAll();
            }
        }
    }
}

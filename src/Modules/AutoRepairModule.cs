/*
 * Repairs every repairable item in one go when the local player interacts with a crafting station
 * that can repair. Initialize looks up the station's Interact method and two private InventoryGui
 * methods by reflection, and applies a Harmony postfix to Interact only when all of them are
 * found. The postfix calls the repair-one-item method again and again until the repairable check
 * turns false, for at most 200 calls. Shutdown removes the patch.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class AutoRepairModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        /// <summary>
        /// Looked up once, when the type is first used. It is null if the game has no such method,
        /// and Initialize checks for that before patching.
        /// </summary>
        private static readonly MethodInfo HaveRepairableItemsMethod = AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");
        private static readonly MethodInfo RepairOneItemMethod = AccessTools.Method(typeof(InventoryGui), "RepairOneItem");
        /// <summary>
        /// Static copy of the logger, because the Harmony postfix is static and cannot reach the
        /// instance field. It is set in Initialize before the patch is applied.
        /// </summary>
        private static ManualLogSource _staticLog;

        internal AutoRepairModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name
        {
            get { return "Auto Repair"; }
        }

        public void Initialize()
        {
            _staticLog = _log;

            MethodInfo interactMethod = AccessTools.Method(typeof(CraftingStation), "Interact");
            MethodInfo postfix = AccessTools.Method(typeof(AutoRepairModule), "CraftingStationInteractPostfix");

            if (interactMethod == null || postfix == null || HaveRepairableItemsMethod == null || RepairOneItemMethod == null)
            {
                _log.LogError("Auto Repair could not find one or more required Valheim methods. The feature will remain disabled for safety.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.autorepair");
            _harmony.Patch(interactMethod, null, new HarmonyMethod(postfix));
            _log.LogInfo("Auto Repair module initialized.");
        }

        private static void CraftingStationInteractPostfix(CraftingStation __instance, Humanoid user, bool repeat)
        {
            if (repeat)
                return; // The game re-enters Interact for held input; repair once per actual click.

            Player player = Player.m_localPlayer;
            if (player == null || user != player || __instance == null || !__instance.m_canRepair)
                return;

            // Repairs only when this station is the player's current crafting station.
            if (player.GetCurrentCraftingStation() != __instance)
                return;

            InventoryGui inventoryGui = InventoryGui.instance;
            if (inventoryGui == null)
                return;

            try
            {
                int guard = 200; // Safety valve in case equipped/held items fail to change durability.
                while (guard-- > 0)
                {
                    object haveRepairable = HaveRepairableItemsMethod.Invoke(inventoryGui, null);
                    // A null or non-bool result is treated as nothing left to repair.
                    if (!(haveRepairable is bool) || !((bool)haveRepairable))
                        break;

                    RepairOneItemMethod.Invoke(inventoryGui, null);
                }

                if (guard <= 0)
                    _staticLog.LogWarning("Auto Repair reached its safety limit. Repair loop stopped to prevent an infinite loop.");
            }
            catch (Exception ex)
            {
                _staticLog.LogError("Auto Repair failed while repairing items: " + ex);
            }
        }

        /// <summary>
        /// Does nothing when Initialize returned before creating the Harmony instance. Clearing the
        /// field turns a second call into a no-op.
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

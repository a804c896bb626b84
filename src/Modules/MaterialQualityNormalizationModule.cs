/*
 * Resets the quality of stackable items whose maximum quality is 1 back to 1, both in the local
 * player's inventory and in nearby containers. A prefix on InventoryGui.UpdateRecipe feeds the
 * local player's inventory into NormalizeInventory. So does a postfix on Inventory.Changed and on
 * every AddItem and Load overload. NearbyInventoryBridge calls NormalizeAccessibleContainers for
 * the containers in range. The static _normalizing flag is shared by both paths, so a Changed call
 * raised during container correction does not start another pass. Initialize must run before any
 * hook fires, and Shutdown removes the patches and clears the static state.
 */
using EncounterQoL.Core;
using HarmonyLib;
using BepInEx.Logging;

namespace EncounterQoL.Modules
{
    internal sealed class MaterialQualityNormalizationModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// Static copy of the instance logger, because the Harmony callbacks are static; it is null
        /// after Shutdown, so every log call checks it first.
        /// </summary>
        private static ManualLogSource _activeLog;
        /// <summary>
        /// Re-entry guard set while a normalization pass runs; both passes return at once while it
        /// is set, and each clears it in finally.
        /// </summary>
        private static bool _normalizing;
        /// <summary>
        /// Reflected Inventory.Changed(bool, bool), invoked on container inventories after
        /// correction; while it is null, NormalizeAccessibleContainers returns without doing
        /// anything.
        /// </summary>
        private static System.Reflection.MethodInfo _inventoryChanged;

        internal MaterialQualityNormalizationModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name
        {
            get { return "Material Quality Normalization"; }
        }

        public void Initialize()
        {
            _activeLog = _log;
            // The Harmony id scopes UnpatchSelf in Shutdown to the patches made through this
            // instance.
            _harmony = new Harmony("com.taltavia.encounterqol.materialquality");

            var updateRecipe = AccessTools.Method(typeof(InventoryGui), "UpdateRecipe", new System.Type[] { typeof(Player), typeof(float) });
            var updateRecipePrefix = AccessTools.Method(typeof(MaterialQualityNormalizationModule), "UpdateRecipePrefix");
            var inventoryPostfix = AccessTools.Method(typeof(MaterialQualityNormalizationModule), "InventoryOperationPostfix");
            var inventoryChanged = AccessTools.Method(typeof(Inventory), "Changed", new System.Type[] { typeof(bool), typeof(bool) });

            // If any of the four lookups fails, nothing is patched and _inventoryChanged stays
            // null, which also disables container correction.
            if (updateRecipe == null || updateRecipePrefix == null || inventoryPostfix == null || inventoryChanged == null)
            {
                _log.LogError("Material Quality Normalization could not locate required Valheim methods.");
                return;
            }

            _inventoryChanged = inventoryChanged;
            _harmony.Patch(updateRecipe, prefix: new HarmonyMethod(updateRecipePrefix));
            _harmony.Patch(inventoryChanged, postfix: new HarmonyMethod(inventoryPostfix));

            // Every declared AddItem and Load overload gets the same postfix; it takes only
            // __instance, so it binds whatever each overload's parameters are.
            var declaredMethods = AccessTools.GetDeclaredMethods(typeof(Inventory));
            int patchedCorrectionMethods = 0;
            foreach (var method in declaredMethods)
            {
                if (method.Name == "AddItem" || method.Name == "Load")
                {
                    _harmony.Patch(method, postfix: new HarmonyMethod(inventoryPostfix));
                    patchedCorrectionMethods++;
                }
            }

            _log.LogInfo("Material Quality Normalization initialized. Inventory methods patched: " + patchedCorrectionMethods + ". Local player inventory only.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            _activeLog = null;
            _inventoryChanged = null;
            _normalizing = false;
        }

        /// <summary>
        /// __0 is Harmony's positional name for the first argument, the Player. Only the local
        /// player's inventory is corrected, and as a prefix this runs before UpdateRecipe itself.
        /// </summary>
        private static void UpdateRecipePrefix(Player __0)
        {
            if (__0 == null || __0 != Player.m_localPlayer)
            {
                return;
            }

            NormalizeInventory(__0.GetInventory());
        }

        /// <summary>
        /// Runs after Changed, AddItem or Load on any inventory; NormalizeInventory drops every
        /// inventory except the local player's.
        /// </summary>
        private static void InventoryOperationPostfix(Inventory __instance)
        {
            NormalizeInventory(__instance);
        }

        /// <summary>
        /// Each container is scanned first and touched only when it holds an eligible stack and
        /// TryTakeOwnership succeeds, so containers that need no change are never claimed.
        /// </summary>
        internal static void NormalizeAccessibleContainers(System.Collections.Generic.List<Container> containers)
        {
            if (_normalizing || _inventoryChanged == null || Player.m_localPlayer == null || containers == null)
            {
                return;
            }

            // Iterates a copy, so changes to the caller's list during the pass cannot break
            // enumeration.
            foreach (Container target in new System.Collections.Generic.List<Container>(containers))
            {
                if (target == null)
                {
                    continue;
                }

                Inventory inventory = target.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                bool hasEligibleStack = false;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (NeedsNormalization(item))
                    {
                        hasEligibleStack = true;
                        break;
                    }
                }

                if (!hasEligibleStack || !NearbyContainerRegistry.TryTakeOwnership(target))
                {
                    continue;
                }

                _normalizing = true;
                try
                {
                    int correctedStacks = 0;
                    int correctedItems = 0;
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    {
                        if (!NeedsNormalization(item))
                        {
                            continue;
                        }

                        int previousQuality = item.m_quality;
                        // The stack keeps its amount and only its quality changes: a stack of 20
                        // at quality 3 becomes 20 at quality 1, adding 1 to correctedStacks and 20
                        // to correctedItems.
                        item.m_quality = 1;
                        correctedStacks++;
                        correctedItems += item.m_stack;
                        if (_activeLog != null)
                        {
                            _activeLog.LogInfo(
                                "[MaterialQuality] Chest item " + item.m_shared.m_name +
                                " quality " + previousQuality + " -> 1, amount=" + item.m_stack);
                        }
                    }

                    if (correctedStacks > 0)
                    {
                        // _normalizing is still set here, so the Changed postfix registered in
                        // Initialize returns at once instead of starting another pass.
                        _inventoryChanged.Invoke(inventory, new object[] { false, false });
                        if (_activeLog != null)
                        {
                            _activeLog.LogInfo(
                                "[MaterialQuality] Chest corrected " + correctedStacks +
                                " stacks (" + correctedItems + " items).");
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure in one container is logged and the loop moves on to the next;
                    // finally clears the flag either way.
                    if (_activeLog != null)
                    {
                        _activeLog.LogWarning("[MaterialQuality] Chest correction or notification failed: " + ex);
                    }
                }
                finally
                {
                    _normalizing = false;
                }
            }
        }

        /// <summary>
        /// An item qualifies only if it is non-null with shared data, has maximum quality 1, has a
        /// maximum stack size above 1, and has a quality other than 1. Non-stackable items and
        /// upgradable items are left alone.
        /// </summary>
        private static bool NeedsNormalization(ItemDrop.ItemData item)
        {
            return item != null &&
                item.m_shared != null &&
                item.m_shared.m_maxQuality == 1 &&
                item.m_shared.m_maxStackSize > 1 &&
                item.m_quality != 1;
        }

        /// <summary>
        /// Only the local player's inventory is processed; any other inventory that reaches the
        /// postfix is ignored. Quality is changed in place, and no Changed call follows.
        /// </summary>
        private static void NormalizeInventory(Inventory inventory)
        {
            if (_normalizing || inventory == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || inventory != player.GetInventory())
            {
                return;
            }

            _normalizing = true;
            try
            {
                int correctedStacks = 0;
                int correctedItems = 0;

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || item.m_shared == null)
                    {
                        continue;
                    }

                    // Same eligibility test as NeedsNormalization, written out inline.
                    if (item.m_shared.m_maxQuality != 1 || item.m_shared.m_maxStackSize <= 1)
                    {
                        continue;
                    }

                    if (item.m_quality != 1)
                    {
                        int previousQuality = item.m_quality;
                        item.m_quality = 1;
                        correctedStacks++;
                        correctedItems += item.m_stack;

                        if (_activeLog != null)
                        {
                            _activeLog.LogInfo(
                                "[MaterialQuality] Normalized " + item.m_shared.m_name +
                                " from quality " + previousQuality + " to 1; stack amount=" + item.m_stack);
                        }
                    }
                }

                if (correctedStacks > 0)
                {
                    if (_activeLog != null)
                    {
                        _activeLog.LogInfo(
                            "[MaterialQuality] Corrected " + correctedStacks +
                            " player inventory stacks (" + correctedItems + " items).");
                    }
                }
            }
            finally
            {
                _normalizing = false;
            }
        }
    }
}

/*
 * Raises item stack limits by rewriting the shared m_maxStackSize values. Every item registered in
 * ObjectDB is permanently multiplied by 5, with the original values kept for Shutdown. While a
 * method of an inventory marked as storage is running, limits are multiplied by a further 4,
 * giving 20 times the original. Container inventories are added to a static set when a container
 * wakes or returns its inventory. A Harmony prefix/finalizer pair around Inventory's add,
 * fit-check, stack-search and move methods opens a depth-counted context that saves and inflates
 * limits and restores them when the outermost call ends. Two MoveItemToThis prefixes keep stacks
 * moved from storage into a player inventory within the player limit, by splitting them or capping
 * the amount.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using EncounterQoL.Core;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Gives players a larger inventory stack while leaving storage containers at
    /// Valheim's original item-specific limits.
    /// </summary>
    internal sealed class StackSizesModule : IQoLModule
    {
        /// <summary>
        /// Applied to the original limits, while StorageRelativeMultiplier is applied on top of the
        /// player limit. For example, an original of 50 becomes 250 for players and 1000 in
        /// storage.
        /// </summary>
        private const int PlayerMultiplier = 5;
        private const int StorageRelativeMultiplier = 4;

        private static ManualLogSource _log;
        /// <summary>
        /// Original limits keyed by shared data. Being present here also marks a shared entry as
        /// already scaled, so repeated register updates never compound the multiplier.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> OriginalStackSizes =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();
        /// <summary>
        /// Inventories treated as storage, by identity. Entries are added as containers are seen
        /// and are removed only at Shutdown.
        /// </summary>
        private static readonly HashSet<Inventory> StorageInventories =
            new HashSet<Inventory>();
        /// <summary>
        /// Player-level limits saved while a storage context is open, so they can be restored and
        /// read as the player base.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int>
            StorageContextOriginals = new Dictionary<ItemDrop.ItemData.SharedData, int>();
        /// <summary>
        /// Inventory methods call one another, so only the outermost call may restore the limits.
        /// This depth counter tracks the nesting.
        /// </summary>
        private static int _storageContextDepth;
        private Harmony _harmony;

        internal StackSizesModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Stack Sizes";

        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.stacksizes");
            _harmony.PatchAll(typeof(ObjectDbPatch));
            _harmony.PatchAll(typeof(ContainerAwakePatch));
            _harmony.PatchAll(typeof(ContainerGetInventoryPatch));
            _harmony.PatchAll(typeof(InventoryStorageContextPatch));
            _harmony.PatchAll(typeof(MoveWholeStorageStackToPlayerPatch));
            _harmony.PatchAll(typeof(MovePartialStorageStackToPlayerPatch));

            // Handles the case where ObjectDB already exists, since the UpdateRegisters postfix
            // only runs on later calls.
            if (ObjectDB.instance != null)
                ApplyPlayerStackSizes(ObjectDB.instance);

            _log?.LogInfo("Stack sizes enabled: player x5, storage x20.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            // The context is restored first because it holds player-level values. Writing the
            // vanilla originals afterwards leaves the vanilla limits; the reverse order would
            // reapply the ×5 limits.
            RestoreStorageContext();
            foreach (var pair in OriginalStackSizes)
            {
                if (pair.Key != null)
                    pair.Key.m_maxStackSize = pair.Value;
            }
            OriginalStackSizes.Clear();
            StorageInventories.Clear();
            _storageContextDepth = 0;
            _log = null;
        }

        /// <summary>
        /// Values of 1 or less mean non-stackable and are returned unchanged. The product is
        /// computed in long and capped at int.MaxValue.
        /// </summary>
        private static int SafeMultiply(int value, int multiplier)
        {
            if (value <= 1) return value;
            var multiplied = (long)value * multiplier;
            return multiplied > int.MaxValue ? int.MaxValue : (int)multiplied;
        }

        /// <summary>
        /// Records every shared entry, including non-stackable ones, but multiplies only those with
        /// an original above 1.
        /// </summary>
        private static void ApplyPlayerStackSizes(ObjectDB objectDb)
        {
            if (objectDb == null || objectDb.m_items == null)
                return;

            foreach (var prefab in objectDb.m_items)
            {
                if (prefab == null)
                    continue;

                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    continue;

                var shared = drop.m_itemData.m_shared;
                if (OriginalStackSizes.ContainsKey(shared))
                    continue;

                int original = shared.m_maxStackSize;
                OriginalStackSizes.Add(shared, original);
                if (original > 1)
                    shared.m_maxStackSize = SafeMultiply(original, PlayerMultiplier);
            }
        }

        internal static void MarkStorageInventory(Inventory inventory)
        {
            if (inventory == null)
                return;
            StorageInventories.Add(inventory);
        }

        /// <summary>
        /// A copy of a storage inventory is marked as storage too. Copies of other inventories are
        /// left unmarked.
        /// </summary>
        internal static void CopyStorageKind(Inventory source, Inventory copy)
        {
            if (source == null || copy == null)
                return;
            if (IsStorageInventory(source))
                MarkStorageInventory(copy);
        }

        internal static bool IsStorageInventory(Inventory inventory)
        {
            return inventory != null && StorageInventories.Contains(inventory);
        }

        /// <summary>
        /// While a context is open, m_maxStackSize is inflated, so the saved player value is read
        /// instead. The result is never below 1.
        /// </summary>
        private static int GetPlayerBaseLimit(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null)
                return 1;

            if (StorageContextOriginals.TryGetValue(shared, out int temporaryOriginal))
                return temporaryOriginal;

            return Math.Max(1, shared.m_maxStackSize);
        }

        /// <summary>
        /// Returns 1 for non-stackable items in any inventory. Otherwise it returns the player
        /// limit, or four times it for a marked storage inventory (250 becomes 1000).
        /// </summary>
        internal static int GetStackLimit(Inventory inventory, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return 1;

            int baseLimit = GetPlayerBaseLimit(item.m_shared);
            if (baseLimit <= 1)
                return 1;
            if (!IsStorageInventory(inventory))
                return baseLimit;

            return SafeMultiply(baseLimit, StorageRelativeMultiplier);
        }

        /// <summary>
        /// Finds the storage inventory holding the item by scanning every marked inventory. If none
        /// holds it, the player limit is used.
        /// </summary>
        internal static int GetStackLimit(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return 1;

            foreach (var inventory in StorageInventories)
            {
                if (inventory != null && inventory.ContainsItem(item))
                    return GetStackLimit(inventory, item);
            }
            return GetPlayerBaseLimit(item.m_shared);
        }

        /// <summary>
        /// Saves and inflates each shared entry at most once per context, so nested calls or items
        /// seen twice are not multiplied again.
        /// </summary>
        private static void AddStorageShared(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null || StorageContextOriginals.ContainsKey(shared))
                return;

            int original = Math.Max(1, shared.m_maxStackSize);
            StorageContextOriginals.Add(shared, original);
            if (original <= 1)
                return;

            shared.m_maxStackSize = SafeMultiply(original, StorageRelativeMultiplier);
        }

        private static void AddStorageItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return;
            AddStorageShared(item.m_shared);
        }

        /// <summary>
        /// Inflates every registered item, so any item added during the call sees storage limits,
        /// not only those already present.
        /// </summary>
        private static void AddObjectDbItems()
        {
            var objectDb = ObjectDB.instance;
            if (objectDb == null || objectDb.m_items == null)
                return;

            foreach (var prefab in objectDb.m_items)
            {
                if (prefab == null)
                    continue;
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null)
                    continue;
                AddStorageItem(drop.m_itemData);
            }
        }

        /// <summary>
        /// Returns false for non-storage inventories, in which case nothing is changed and the
        /// finalizer does nothing. Inventory items and call arguments, whether item data or item
        /// prefabs, are also inflated to cover items that are not in ObjectDB.
        /// </summary>
        private static bool BeginStorageContext(Inventory inventory, object[] arguments)
        {
            if (!IsStorageInventory(inventory))
                return false;

            _storageContextDepth++;
            AddObjectDbItems();

            foreach (var item in inventory.GetAllItems())
                AddStorageItem(item);

            if (arguments != null)
            {
                foreach (var value in arguments)
                {
                    if (value is ItemDrop.ItemData item)
                    {
                        AddStorageItem(item);
                        continue;
                    }

                    var prefab = value as GameObject;
                    if (prefab == null)
                        continue;
                    var drop = prefab.GetComponent<ItemDrop>();
                    if (drop != null && drop.m_itemData != null)
                        AddStorageItem(drop.m_itemData);
                }
            }
            return true;
        }

        private static void EndStorageContext()
        {
            // An unbalanced end is treated as the outermost one: the depth is reset and the limits
            // are restored.
            if (_storageContextDepth <= 0)
            {
                _storageContextDepth = 0;
                RestoreStorageContext();
                return;
            }

            _storageContextDepth--;
            if (_storageContextDepth == 0)
                RestoreStorageContext();
        }

        private static void RestoreStorageContext()
        {
            foreach (var pair in StorageContextOriginals)
            {
                if (pair.Key != null)
                    pair.Key.m_maxStackSize = pair.Value;
            }
            StorageContextOriginals.Clear();
        }

        private static bool IsTrackedStorageSource(Inventory inventory)
        {
            return inventory != null && IsStorageInventory(inventory);
        }

        /// <summary>
        /// Returns true when the move has been handled, so the original method is skipped. That
        /// includes the case where the player inventory cannot take the whole stack, where nothing
        /// moves. It acts only when an oversized stack goes from storage into a non-storage
        /// inventory. For example, 1000 items with a 250 limit are added as four clones of 250, and
        /// then the whole amount is removed from the source.
        /// </summary>
        private static bool MoveLargeStackToPlayer(Inventory destination, Inventory source,
            ItemDrop.ItemData item)
        {
            if (destination == null || source == null || item == null || item.m_shared == null)
                return false;
            if (IsStorageInventory(destination) || !IsTrackedStorageSource(source))
                return false;

            int playerLimit = GetStackLimit(destination, item);
            if (playerLimit <= 1 || item.m_stack <= playerLimit)
                return false;

            int amount = item.m_stack;
            if (!destination.CanAddItem(item, amount))
                return true;

            int remaining = amount;
            while (remaining > 0)
            {
                int chunk = Math.Min(playerLimit, remaining);
                var copy = item.Clone();
                copy.m_stack = chunk;
                if (!destination.AddItem(copy))
                    return true;
                remaining -= chunk;
            }

            source.RemoveItem(item, amount);
            return true;
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
        private static class ObjectDbPatch
        {
            /// <summary>
            /// Runs again after every register rebuild. Shared entries that are already recorded
            /// are skipped, so limits stay at ×5.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                ApplyPlayerStackSizes(__instance);
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        private static class ContainerAwakePatch
        {
            private static void Postfix(Container __instance)
            {
                if (__instance == null)
                    return;
                MarkStorageInventory(__instance.GetInventory());
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetInventory))]
        private static class ContainerGetInventoryPatch
        {
            /// <summary>
            /// Also marks inventories of containers first reached through GetInventory rather than
            /// through Awake.
            /// </summary>
            private static void Postfix(Inventory __result)
            {
                MarkStorageInventory(__result);
            }
        }

        [HarmonyPatch]
        private static class InventoryStorageContextPatch
        {
            /// <summary>
            /// Selects every overload declared on Inventory with one of these names.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
                {
                    if (method.Name == nameof(Inventory.AddItem) ||
                        method.Name == nameof(Inventory.CanAddItem) ||
                        method.Name == nameof(Inventory.FindFreeStackSpace) ||
                        method.Name == nameof(Inventory.FindFreeStackItem) ||
                        method.Name == nameof(Inventory.MoveItemToThis) ||
                        method.Name == nameof(Inventory.MoveAll) ||
                        method.Name == nameof(Inventory.StackAll))
                        yield return method;
                }
            }

            /// <summary>
            /// __state is true only when a context was opened, so the finalizer closes exactly the
            /// contexts that were opened.
            /// </summary>
            private static void Prefix(Inventory __instance, object[] __args, out bool __state)
            {
                __state = BeginStorageContext(__instance, __args);
            }

            /// <summary>
            /// Runs even when the method throws, so the inflated limits are always rolled back. The
            /// exception is then returned unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state)
                    EndStorageContext();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        private static class MoveWholeStorageStackToPlayerPatch
        {
            // Skips the original MoveItemToThis whenever MoveLargeStackToPlayer handled the move.
            private static bool Prefix(Inventory __instance, Inventory fromInventory,
                ItemDrop.ItemData item)
            {
                return !MoveLargeStackToPlayer(__instance, fromInventory, item);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int),
                typeof(int), typeof(int) })]
        private static class MovePartialStorageStackToPlayerPatch
        {
            // Caps the requested amount at the player limit for moves from storage into a
            // non-storage inventory. For example, a request for 1000 with a limit of 250 becomes
            // 250.
            private static void Prefix(Inventory __instance, Inventory fromInventory,
                ItemDrop.ItemData item, ref int amount)
            {
                if (__instance == null || fromInventory == null || item == null ||
                    item.m_shared == null || IsStorageInventory(__instance) ||
                    !IsTrackedStorageSource(fromInventory))
                    return;

                int playerLimit = GetStackLimit(__instance, item);
                amount = Math.Min(amount, playerLimit);
            }
        }
    }
}

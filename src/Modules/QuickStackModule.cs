/*
 * Lets the local player press a configurable shortcut to move loose inventory stacks into nearby
 * chests that already hold an item of the same type. A Harmony postfix on Player.Update reads the
 * shortcut through the static _instance and hands the player to TryQuickStack. TryQuickStack gets
 * chests from NearbyContainerRegistry within NearbyContainersModule.Range and filters items with
 * IsRegularBagItem. It skips blacksmith chests and chests with no matching item, then reports how
 * many units went into how many distinct chests.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class QuickStackModule : IQoLModule
    {
        /// <summary>
        /// Static so the static Harmony postfix can reach the live module; Initialize sets it and
        /// Shutdown clears it.
        /// </summary>
        private static QuickStackModule _instance;

        private readonly ConfigFile _config;
        private ConfigEntry<KeyboardShortcut> _quickStackKey;
        private Harmony _harmony;

        internal QuickStackModule(ConfigFile config)
        {
            _config = config;
        }

        public string Name => "Quick Stack";

        public void Initialize()
        {
            _quickStackKey = _config.Bind(
                "Inventory",
                "Quick Stack Key",
                new KeyboardShortcut(KeyCode.Home, KeyCode.LeftShift),
                "Move regular inventory items into nearby chests that already contain the same compatible item type. Default: Shift+Home.");

            _instance = this;

            _harmony = new Harmony("com.taltavia.encounterqol.quickstack");
            // Only the nested PlayerUpdatePatch class is patched, and UnpatchSelf in Shutdown
            // removes just the patches made under this Harmony ID.
            _harmony.PatchAll(typeof(PlayerUpdatePatch));
        }

        public void Shutdown()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;

            // Cleared only while it still points at this object, so shutting down an older
            // instance cannot detach a newer one.
            if (_instance == this)
                _instance = null;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            /// <summary>
            /// Runs after Update on every Player in the scene, not just the local one;
            /// TryQuickStack does the filtering.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                QuickStackModule module = _instance;

                if (module == null || module._quickStackKey == null)
                    return;

                // IsDown fires on the press frame only, so holding the keys triggers one quick
                // stack rather than one per frame.
                if (!module._quickStackKey.Value.IsDown())
                    return;

                module.TryQuickStack(__instance);
            }
        }

        private static void ShowMessage(Player player, string message)
        {
            if (player == null)
                return;

            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Linear scan of the chest that stops at the first stored item IsSameType accepts; an
        /// empty chest returns false, so items never go into empty chests.
        /// </summary>
        private static bool ContainsCompatibleItem(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null || item == null)
                return false;

            List<ItemDrop.ItemData> items = inventory.GetAllItems();

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData stored = items[i];

                if (stored == null)
                    continue;

                if (stored.IsSameType(item))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// An item qualifies only if it is still in the inventory, has shared data, and is not a
        /// favorite, not equipped, not in the first eight cells of row 0, and not mapped to a
        /// special slot by ExtraSlotsModule.
        /// </summary>
        private static bool IsRegularBagItem(
            Player player,
            Inventory inventory,
            ItemDrop.ItemData item)
        {
            if (player == null || inventory == null || item == null)
                return false;

            if (FavoriteItemsModule.IsFavorite(item))
                return false;

            if (item.m_shared == null)
                return false;

            if (!inventory.ContainsItem(item))
                return false;

            if (player.IsItemEquiped(item))
                return false;

            // Example: an item at grid (3,0) stays with the player, while the same item at (3,1)
            // or (8,0) can be stacked away.
            if (item.m_gridPos.y == 0 &&
                item.m_gridPos.x >= 0 &&
                item.m_gridPos.x < 8)
            {
                return false;
            }

            int ignored;

            // Only whether a special index exists matters; the index itself is discarded.
            if (ExtraSlotsModule.TryGetSpecialIndex(player, item, out ignored))
                return false;

            return true;
        }

        private void TryQuickStack(Player player)
        {
            // The postfix fires for every Player, so remote players' Update calls stop here.
            if (player == null || player != Player.m_localPlayer)
                return;

            InventoryGui gui = InventoryGui.instance;

            // Quick stacking is refused while an item is held by the mouse.
            if (gui != null && gui.m_dragItem != null)
            {
                ShowMessage(player, "Place the held item before quick stacking.");
                return;
            }

            Inventory playerInventory = player.GetInventory();

            // Without a configured range there is no radius to search, so this returns without
            // showing a message.
            if (playerInventory == null || NearbyContainersModule.Range == null)
                return;

            List<Container> containers = NearbyContainerRegistry.GetNearby(
                player.transform.position,
                NearbyContainersModule.Range.Value);

            if (containers == null || containers.Count == 0)
            {
                ShowMessage(player, "No usable nearby chests.");
                return;
            }

            // A copy is iterated because moving items into chests changes the inventory's own list
            // during the loop.
            List<ItemDrop.ItemData> items =
                new List<ItemDrop.ItemData>(playerInventory.GetAllItems());

            int movedItems = 0;
            HashSet<Container> movedIntoContainers = new HashSet<Container>();

            for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
            {
                ItemDrop.ItemData sourceItem = items[itemIndex];

                if (!IsRegularBagItem(player, playerInventory, sourceItem))
                    continue;

                for (int containerIndex = 0; containerIndex < containers.Count; containerIndex++)
                {
                    // Once a stack is used up, the remaining chests are skipped and the next item
                    // is tried.
                    if (sourceItem == null || sourceItem.m_stack <= 0)
                        break;

                    // If the whole stack has left the player inventory, no further chest can take
                    // any of it.
                    if (!playerInventory.ContainsItem(sourceItem))
                        break;

                    Container container = containers[containerIndex];

                    if (container == null)
                        continue;

                    if (BlacksmithChestModule.IsBlacksmithChest(container))
                        continue;

                    Inventory chestInventory = container.GetInventory();

                    if (chestInventory == null)
                        continue;

                    if (!ContainsCompatibleItem(chestInventory, sourceItem))
                        continue;

                    // A chest is only written to after its ownership is obtained; otherwise it is
                    // passed over and the next chest is tried.
                    if (!NearbyContainerRegistry.TryTakeOwnership(container))
                        continue;

                    // The moved amount comes from the stack size before and after the call.
                    // Example: 40 before and 30 left gives 10; if the item left the inventory
                    // entirely, all 40 are counted.
                    int before = sourceItem.m_stack;

                    chestInventory.MoveItemToThis(playerInventory, sourceItem);

                    int moved = 0;

                    if (!playerInventory.ContainsItem(sourceItem))
                    {
                        moved = before;
                    }
                    else
                    {
                        moved = before - sourceItem.m_stack;
                    }

                    if (moved > 0)
                    {
                        movedItems += moved;
                        // The set counts each chest once even when several items go into it.
                        movedIntoContainers.Add(container);
                    }
                }
            }

            if (movedItems <= 0)
            {
                ShowMessage(player, "Nothing to quick stack.");
                return;
            }

            // Example: 25 units into two chests reads "Quick stacked 25 items into 2 chests."
            string containerText = movedIntoContainers.Count == 1
                ? "chest"
                : "chests";

            ShowMessage(
                player,
                "Quick stacked " + movedItems + " items into " +
                movedIntoContainers.Count + " " + containerText + ".");
        }
    }
}

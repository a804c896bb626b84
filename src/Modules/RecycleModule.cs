/*
 * Lets the player press a configurable key while dragging a stack from their own inventory to
 * break it down into the materials of its known recipe. A Harmony postfix on
 * InventoryGui.UpdateItemDrag reads the key through the static _instance and calls TryRecycle with
 * the GUI. TryRecycle checks the dragged item and recipe, then counts how many whole recipe
 * batches the dragged amount covers. BuildRefunds sums every applicable requirement across the
 * item's quality levels into RefundEntry records. Every refund prefab is looked up before the
 * items are removed. Materials that do not fit in the inventory are dropped at the player, and any
 * leftover units stay on the mouse.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class RecycleModule : IQoLModule
    {
        /// <summary>
        /// One aggregated material to hand back. Amount is a long so sums can be checked against
        /// int.MaxValue before the later cast to int.
        /// </summary>
        private sealed class RefundEntry
        {
            internal string PrefabName;
            internal int Quality;
            internal int Variant;
            internal long Amount;
        }

        /// <summary>
        /// Static so the static Harmony postfix can find the live module; cleared in Shutdown only
        /// if it still refers to this object.
        /// </summary>
        private static RecycleModule _instance;

        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private ConfigEntry<KeyboardShortcut> _recycleKey;
        private Harmony _harmony;

        internal RecycleModule(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _log = log;
        }

        public string Name => "Recycle";

        public void Initialize()
        {
            _recycleKey = _config.Bind(
                "Inventory",
                "Recycle Key",
                new KeyboardShortcut(KeyCode.Delete),
                "Recycle the item stack currently held by the mouse. The recipe must be known. Default: Delete.");

            _instance = this;
            _harmony = new Harmony("com.taltavia.encounterqol.recycle");
            // Patches only UpdateItemDrag, so the key is checked while the inventory GUI runs its
            // drag update.
            _harmony.PatchAll(typeof(UpdateItemDragPatch));
        }

        public void Shutdown()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
            if (_instance == this)
                _instance = null;
        }

        private static void ShowMessage(Player player, string message)
        {
            if (player == null)
                return;

            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// With a required station for this quality, a requirement counts only when its
        /// upgrader-resource flag equals the station's m_upgrader flag. With no station, only
        /// requirements not marked as upgrader resources count.
        /// </summary>
        private static bool RequirementApplies(Recipe recipe, Piece.Requirement requirement, int quality)
        {
            if (recipe == null || requirement == null)
                return false;

            CraftingStation station = recipe.GetRequiredStation(quality);

            if (station != null)
                return station.m_upgrader == requirement.m_upgraderResource;

            return !requirement.m_upgraderResource;
        }

        /// <summary>
        /// Returns true only when at least one positive refund was collected. It returns false on
        /// null input, a non-positive craftCount, too low a quality, a requirement with no item
        /// data, or an amount above int.MaxValue.
        /// </summary>
        private static bool BuildRefunds(
            Recipe recipe,
            ItemDrop.ItemData item,
            int craftCount,
            out List<RefundEntry> refunds)
        {
            refunds = new List<RefundEntry>();

            if (recipe == null || item == null || recipe.m_resources == null || craftCount <= 0)
                return false;

            Dictionary<string, RefundEntry> aggregate = new Dictionary<string, RefundEntry>();
            // Upgrade-only recipes start at quality 2, so their level-1 requirements are never
            // refunded; an item below the first quality yields nothing.
            int firstQuality = recipe.m_noCraftOnlyUpgrade ? 2 : 1;
            if (item.m_quality < firstQuality)
                return false;

            // Refunds cover every quality level up to the item's own. Example: a quality-3 item
            // sums the requirements of levels 1, 2 and 3.
            for (int quality = firstQuality; quality <= item.m_quality; quality++)
            {
                for (int i = 0; i < recipe.m_resources.Length; i++)
                {
                    Piece.Requirement requirement = recipe.m_resources[i];

                    if (requirement == null || requirement.m_resItem == null)
                        continue;

                    if (!RequirementApplies(recipe, requirement, quality))
                        continue;

                    int amountPerCraft = requirement.GetAmount(quality);

                    if (amountPerCraft <= 0)
                        continue;

                    ItemDrop.ItemData resourceData = requirement.m_resItem.m_itemData;

                    // A requirement whose item has no data aborts the whole refund instead of
                    // refunding a partial set.
                    if (resourceData == null)
                        return false;

                    string prefabName = requirement.m_resItem.gameObject.name;
                    int refundQuality = resourceData.m_quality;
                    int refundVariant = resourceData.m_variant;
                    // Prefab, quality and variant together form the key, so the same material
                    // appearing at several quality levels merges into one entry.
                    string key = prefabName + "|" + refundQuality + "|" + refundVariant;
                    // Example: 4 per craft with craftCount 3 adds 12 to the entry; the multiply is
                    // done in long so it cannot wrap.
                    long amount = (long)amountPerCraft * craftCount;
                    RefundEntry entry;

                    if (!aggregate.TryGetValue(key, out entry))
                    {
                        entry = new RefundEntry
                        {
                            PrefabName = prefabName,
                            Quality = refundQuality,
                            Variant = refundVariant,
                            Amount = 0
                        };

                        aggregate.Add(key, entry);
                    }

                    entry.Amount += amount;

                    if (entry.Amount > int.MaxValue)
                        return false;
                }
            }

            // Entries with zero are dropped, so an empty list makes the method report failure.
            foreach (KeyValuePair<string, RefundEntry> pair in aggregate)
            {
                if (pair.Value.Amount > 0)
                    refunds.Add(pair.Value);
            }

            return refunds.Count > 0;
        }

        private void TryRecycle(InventoryGui gui)
        {
            // Only the local player's drag is handled, whatever GUI instance the patch passes in.
            Player player = Player.m_localPlayer;

            if (gui == null || player == null)
                return;

            ItemDrop.ItemData item = gui.m_dragItem;
            Inventory sourceInventory = gui.m_dragInventory;
            int dragAmount = gui.m_dragAmount;

            if (item == null || sourceInventory == null || dragAmount <= 0)
                return;

            Inventory playerInventory = player.GetInventory();

            // Items dragged from a chest or any other inventory are refused.
            if (sourceInventory != playerInventory)
            {
                ShowMessage(player, "Move the item to your inventory before recycling.");
                return;
            }

            if (!sourceInventory.ContainsItem(item))
                return;

            if (item.m_shared == null)
                return;

            if (FavoriteItemsModule.IsFavorite(item))
            {
                ShowMessage(player, "Unfavorite this item before recycling.");
                return;
            }

            if (item.m_shared.m_questItem)
            {
                ShowMessage(player, "Quest items cannot be recycled.");
                return;
            }

            ObjectDB db = ObjectDB.instance;

            if (db == null)
                return;

            Recipe recipe = db.GetRecipe(item);

            if (recipe == null || recipe.m_item == null || !player.IsRecipeKnown(item.m_shared.m_name))
            {
                ShowMessage(player, "Recipe not known - cannot recycle.");
                return;
            }

            if (recipe.m_requireOnlyOneIngredient)
            {
                ShowMessage(player, "This variable-ingredient recipe cannot be recycled exactly.");
                return;
            }

            int craftAmount = recipe.m_amount;

            if (craftAmount <= 0)
            {
                ShowMessage(player, "This recipe cannot be recycled.");
                return;
            }

            // The drag amount is capped at the real stack size before batches are counted.
            dragAmount = Mathf.Min(dragAmount, item.m_stack);

            // Integer division keeps only whole batches. Example: dragAmount 7 with m_amount 3
            // gives craftCount 2, so 6 items are recycled.
            int craftCount = dragAmount / craftAmount;

            if (craftCount <= 0)
            {
                ShowMessage(player, "Need at least " + craftAmount + " of this item to recycle one full recipe batch.");
                return;
            }

            int craftedItemAmount = craftCount * craftAmount;

            List<RefundEntry> refunds;

            if (!BuildRefunds(recipe, item, craftCount, out refunds))
            {
                ShowMessage(player, "No exact recyclable materials were found for this item.");
                return;
            }

            // All refund prefabs are looked up before anything is removed, so a missing prefab
            // cancels the recycle with the item still intact.
            for (int i = 0; i < refunds.Count; i++)
            {
                if (db.GetItemPrefab(refunds[i].PrefabName) == null)
                {
                    _log.LogError("Recycle aborted: resource prefab " + refunds[i].PrefabName + " could not be found.");
                    ShowMessage(player, "Recycle aborted safely.");
                    return;
                }
            }

            string itemName = item.m_shared.m_name;

            if (Localization.instance != null)
                itemName = Localization.instance.Localize(itemName);

            // The stack is unequipped before part of it is removed.
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);

            // If removal fails, the method returns before any material is added.
            if (!sourceInventory.RemoveItem(item, craftedItemAmount))
            {
                ShowMessage(player, "Recycle failed safely.");
                return;
            }

            bool droppedRefund = false;

            for (int i = 0; i < refunds.Count; i++)
            {
                RefundEntry refund = refunds[i];
                GameObject refundPrefab = db.GetItemPrefab(refund.PrefabName);
                ItemDrop.ItemData refundData = refundPrefab.GetComponent<ItemDrop>().m_itemData;
                // This count is taken before AddItem, so the later difference shows how much
                // actually fit. Example: 20 owed and the count rising from 50 to 62 leaves 8 to
                // drop.
                int countBefore = playerInventory.CountItems(refundData.m_shared.m_name, refund.Quality);

                if (playerInventory.AddItem(
                    refund.PrefabName,
                    (int)refund.Amount,
                    refund.Quality,
                    refund.Variant,
                    0L,
                    "",
                    false,
                    true) == null)
                {
                    _log.LogError("Recycle return failed for " + refund.PrefabName + " x" + refund.Amount);

                    // Whatever did not fit in the inventory is dropped at the player's feet.
                    int missing = (int)refund.Amount - (playerInventory.CountItems(refundData.m_shared.m_name, refund.Quality) - countBefore);

                    if (missing > 0)
                    {
                        // A clone carries the refund's quality, variant and drop prefab without
                        // changing the prefab's own item data; it is spawned one unit above the
                        // player's position.
                        ItemDrop.ItemData dropData = refundData.Clone();
                        dropData.m_quality = refund.Quality;
                        dropData.m_variant = refund.Variant;
                        dropData.m_dropPrefab = refundPrefab;
                        ItemDrop.DropItem(dropData, missing, player.transform.position + Vector3.up, Quaternion.identity);
                        droppedRefund = true;
                    }
                }
            }

            // Example: with 7 dragged and 6 recycled, 1 unit stays on the mouse if the item is
            // still in the inventory.
            int leftoverAmount = dragAmount - craftedItemAmount;

            if (leftoverAmount > 0 && sourceInventory.ContainsItem(item))
            {
                gui.SetupDragItem(item, sourceInventory, leftoverAmount);
            }
            else
            {
                // Passing nulls clears the mouse drag once nothing is left to hold.
                gui.SetupDragItem(null, null, 1);
            }

            ShowMessage(player, "Recycled " + craftedItemAmount + " x " + itemName
                + (droppedRefund ? " - inventory full, some materials were dropped." : ""));
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
        private static class UpdateItemDragPatch
        {
            /// <summary>
            /// The key is read only while UpdateItemDrag runs, and TryRecycle returns at once when
            /// nothing is being dragged.
            /// </summary>
            private static void Postfix(InventoryGui __instance)
            {
                RecycleModule module = _instance;

                if (module == null || module._recycleKey == null)
                    return;

                if (!module._recycleKey.Value.IsDown())
                    return;

                module.TryRecycle(__instance);
            }
        }
    }
}

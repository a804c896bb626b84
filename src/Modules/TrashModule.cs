/*
 * Binds a configurable shortcut (default Shift+End). Through a postfix on
 * InventoryGui.UpdateItemDrag, pressing it permanently removes the stack held on the mouse cursor.
 * Initialize publishes the module through a static field so the static patch can reach the bound
 * config entry, and Shutdown clears that field only if it still points at this instance. TryTrash
 * refuses items dragged from other inventories, favorites and quest items. It then unequips the
 * item, removes up to the dragged amount and rebuilds the cursor from what is left.
 */
using BepInEx.Configuration;
using HarmonyLib;
using EncounterQoL.Core;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Adds a configurable permanent trash action to Valheim's inventory cursor.
    /// </summary>
    internal sealed class TrashModule : IQoLModule
    {
        /// <summary>
        /// Set by Initialize and read by the patch. It is null before Initialize and after
        /// Shutdown, which turns the patch into a no-op.
        /// </summary>
        private static TrashModule _instance;

        private readonly ConfigFile _config;

        private ConfigEntry<KeyboardShortcut> _trashKey;
        private Harmony _harmony;

        internal TrashModule(ConfigFile config)
        {
            _config = config;
        }

        public string Name
        {
            get { return "Trash"; }
        }

        public void Initialize()
        {
            // Bind yields the value saved in the config file when one exists, otherwise this
            // default.
            _trashKey = _config.Bind(
                "Inventory",
                "Trash Key",
                new KeyboardShortcut(KeyCode.End, KeyCode.LeftShift),
                "Permanently delete the item stack currently held by the mouse. " +
                "Default: Shift+End.");

            _instance = this;

            _harmony = new Harmony("com.taltavia.encounterqol.trash");
            _harmony.PatchAll(typeof(UpdateItemDragPatch));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            // Keeps an older instance that shuts down from clearing a newer instance that has
            // since registered itself.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
        private static class UpdateItemDragPatch
        {
            /// <summary>
            /// The shortcut is polled here, so trashing can only happen while InventoryGui runs its
            /// drag update.
            /// </summary>
            private static void Postfix(InventoryGui __instance)
            {
                TrashModule module = _instance;

                if (module == null ||
                    module._trashKey == null ||
                    !module._trashKey.Value.IsDown())
                {
                    return;
                }

                module.TryTrash(__instance);
            }
        }

        private static void ShowMessage(Player player, string message)
        {
            if (player == null)
            {
                return;
            }

            player.Message(MessageHud.MessageType.Center, message);
        }

        private void TryTrash(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;

            if (gui == null || player == null)
            {
                return;
            }

            // Cursor state: the dragged item, the inventory it came from, and how many of its
            // stack are on the cursor.
            ItemDrop.ItemData item = gui.m_dragItem;
            Inventory source = gui.m_dragInventory;
            int amount = gui.m_dragAmount;

            if (item == null || source == null || amount <= 0)
            {
                return;
            }

            // Never permanently destroy an item from a chest, portable container,
            // or any other inventory while it is being dragged through the UI.
            Inventory playerInventory = player.GetInventory();
            if (source != playerInventory)
            {
                ShowMessage(player, "Move the item to your inventory before trashing.");
                return;
            }

            // Drag state can outlive the item, so nothing is removed unless the inventory still
            // holds this exact item instance.
            if (!source.ContainsItem(item))
            {
                return;
            }

            if (item.m_shared == null)
            {
                return;
            }

            if (FavoriteItemsModule.IsFavorite(item))
            {
                ShowMessage(player, "Unfavorite this item before trashing.");
                return;
            }

            if (item.m_shared.m_questItem)
            {
                ShowMessage(player, "Quest items cannot be trashed.");
                return;
            }

            // For example, a cursor amount of 10 on a stack that now holds 7 removes 7, while 3 of
            // 7 removes 3.
            int amountToRemove = Mathf.Min(amount, item.m_stack);

            if (amountToRemove <= 0)
            {
                return;
            }

            // Localize before removal, because removing the item can invalidate the cursor stack.
            string itemName = item.m_shared.m_name;

            if (Localization.instance != null)
            {
                itemName = Localization.instance.Localize(itemName);
            }

            // Keep Valheim's equipment state valid before removing the item.
            // This is especially important for stacked items and equipped pieces.
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);

            // On failure the cursor is left as it was, but the item has already been unequipped
            // above.
            if (!source.RemoveItem(item, amountToRemove))
            {
                ShowMessage(player, "Trash failed safely.");
                return;
            }

            // Partial stack removal usually keeps the original item instance.
            // Preserve the remaining drag stack whenever possible.
            int remainingDragAmount = amount - amountToRemove;

            if (remainingDragAmount > 0 && source.ContainsItem(item))
            {
                gui.SetupDragItem(item, source, remainingDragAmount);
            }
            else
            {
                gui.SetupDragItem(null, null, 1);
            }

            ShowMessage(
                player,
                "Trashed " + amountToRemove + " x " + itemName);
        }
    }
}

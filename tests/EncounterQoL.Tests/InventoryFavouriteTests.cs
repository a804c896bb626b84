/*
 * Checks the favourite flag stored in an item's custom data under EncounterQoL.Favorite; a middle
 * click toggles the flag, and a marked item stays in the player's bag. Items are marked either by
 * clicking through the open inventory or by writing the flag directly. The tests then equip, drop,
 * drag, move, stack or add items and check where each stack ends up and what message is shown.
 * IsFavourite counts only the value 1, so a missing key and 0 both read as not favourite.
 */
using System;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>Favourite Items: a middle click marks an item; marked items stay with the player.</summary>
    [Collection("Plugin")]
    public sealed class InventoryFavouriteTests : IDisposable
    {
        private const string Favorite = "EncounterQoL.Favorite";
        private readonly InventoryScene _scene = new InventoryScene();
        private readonly ItemDrop _wood;

        public InventoryFavouriteTests()
        {
            _wood = _scene.Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
        }

        public void Dispose()
        {
            _scene.Dispose();
        }

        private static bool IsFavourite(ItemDrop.ItemData item)
        {
            return item.m_customData.TryGetValue(Favorite, out string value) && value == "1";
        }

        /// <summary>Points at the cell of the open inventory and clicks the middle button.</summary>
        private void MiddleClick(int x, int y)
        {
            // OnPointerEnter is called with null event data to point at the cell before the middle
            // button is pressed.
            InventoryScene.Cell(_scene.Gui.m_playerGrid, x, y).OnPointerEnter(null);
            InventoryScene.Press(KeyCode.Mouse2);
        }

        private GameObject Border(int x, int y)
        {
            // The border is a child of the cell's button; null means no border was ever made for
            // that cell.
            Transform border = InventoryScene.Cell(_scene.Gui.m_playerGrid, x, y).m_button.transform.Find("EncounterQoL_FavoriteBorder");
            return border != null ? border.gameObject : null;
        }

        [Fact]
        public void MiddleClickTogglesTheFavouriteFlagAndItsBorder()
        {
            ItemDrop.ItemData wood = InventoryScene.Put(_scene.Bag, _wood, 10, 2, 1);
            _scene.OpenInventory();

            MiddleClick(2, 1);

            // The first click writes 1 and shows the border.
            Assert.Equal("1", wood.m_customData[Favorite]);
            Assert.True(Border(2, 1).activeSelf);

            MiddleClick(2, 1);

            // After the second click the flag reads as off, and the border object remains but is
            // hidden. A null border would fail on the next line.
            Assert.False(IsFavourite(wood));
            Assert.False(Border(2, 1).activeSelf);
        }

        [Fact]
        public void AnEquippedItemCannotBeMadeFavouriteAndEquippingClearsTheFlag()
        {
            ItemDrop prefab = _scene.Item("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            ItemDrop.ItemData axe = InventoryScene.Put(_scene.Bag, prefab, 1, 2, 1);
            axe.m_customData[Favorite] = "1";
            _scene.OpenInventory();

            // The axe is a favourite before equipping; equipping clears the flag.
            _scene.Player.EquipItem(axe);

            Assert.False(IsFavourite(axe));

            // Clicking the now equipped axe is refused with a message instead of setting the flag.
            MiddleClick(2, 1);

            Assert.False(IsFavourite(axe));
            Assert.Equal("Equipped items cannot be favorited.", _scene.LastMessage);
        }

        [Theory]
        [InlineData("drag into chest", "Unfavorite this item before moving it to a container.")]
        [InlineData("drop", "Unfavorite this item before dropping it.")]
        [InlineData("take all", null)]
        [InlineData("stack all", null)]
        public void AFavouriteStaysInTheBag(string action, string message)
        {
            // The favourite 10 wood sits at (2, 1), a plain stack of 4 at (3, 1), and 1 wood in
            // the chest at (0, 0), with both the inventory and the chest open.
            ItemDrop.ItemData wood = InventoryScene.Put(_scene.Bag, _wood, 10, 2, 1);
            wood.m_customData[Favorite] = "1";
            InventoryScene.Put(_scene.Bag, _wood, 4, 3, 1);
            Container chest = _scene.Chest(new Vector3(2f, 0f, 0f));
            Inventory chestInventory = chest.GetInventory();
            InventoryScene.Put(chestInventory, _wood, 1, 0, 0);
            _scene.OpenInventory();
            chest.Interact(_scene.Player, false, false);

            switch (action)
            {
                case "drag into chest":
                    // Picks up the favourite and tries to put it on the chest's empty cell (1, 0).
                    InventoryScene.Click(_scene.Gui.m_playerGrid, 2, 1);
                    InventoryScene.Click(_scene.Gui.m_containerGrid, 1, 0);
                    break;
                case "drop":
                    _scene.Player.DropItem(_scene.Bag, wood, 10);
                    break;
                case "take all":
                    // The take-all and stack-all cases show no message. The chest ending with 5
                    // wood means its own 1 plus the plain 4 moved across while the favourite held
                    // back.
                    chestInventory.MoveAll(_scene.Bag);
                    break;
                default:
                    chestInventory.StackAll(_scene.Bag, false);
                    break;
            }

            // In every case the same 10-wood favourite stays at (2, 1) with its flag still on.
            Assert.Same(wood, _scene.Bag.GetItemAt(2, 1));
            Assert.Equal(10, wood.m_stack);
            Assert.True(IsFavourite(wood));
            if (message != null)
            {
                Assert.Equal(message, _scene.LastMessage);
            }
            else
            {
                Assert.Equal(5, chestInventory.CountItems("$item_wood"));
            }
        }

        [Fact]
        public void AddedItemsDoNotStackOntoAFavourite()
        {
            ItemDrop.ItemData favourite = InventoryScene.Put(_scene.Bag, _wood, 10, 2, 1);
            favourite.m_customData[Favorite] = "1";

            // The clone of the prefab's data has no favourite key, so it is a plain stack of 5.
            ItemDrop.ItemData added = _wood.m_itemData.Clone();
            added.m_stack = 5;
            _scene.Bag.AddItem(added);

            // The favourite has room for 40 more under its max stack of 50, yet the 5 go into a
            // new stack: 10 + 5 = 15 wood across two stacks.
            Assert.Equal(10, favourite.m_stack);
            Assert.Equal(15, _scene.Bag.CountItems("$item_wood"));
            Assert.Equal(2, _scene.Bag.NrOfItems());
        }

        [Theory]
        [InlineData(50, 2, false, false)]
        [InlineData(1, 1, true, true)]
        public void DraggingOntoTheSameItemKeepsEachCellsFlag(int maxStack, int targetStack, bool targetFavourite, bool plainLeftBehind)
        {
            // With a max stack of 50 the two single resins merge into 2 at the target, leaving (2,
            // 1) empty. With a max stack of 1 they swap, so the favourite lands at (5, 1) and the
            // plain one at (2, 1).
            ItemDrop prefab = _scene.Item("Resin", ItemDrop.ItemData.ItemType.Material, maxStack);
            InventoryScene.Put(_scene.Bag, prefab, 1, 2, 1).m_customData[Favorite] = "1";
            InventoryScene.Put(_scene.Bag, prefab, 1, 5, 1);
            _scene.OpenInventory();

            InventoryScene.Click(_scene.Gui.m_playerGrid, 2, 1);
            InventoryScene.Click(_scene.Gui.m_playerGrid, 5, 1);

            // A merge leaves the target cell with its own (plain) flag; a swap of unstackable
            // items carries each flag along with its item.
            ItemDrop.ItemData atTarget = _scene.Bag.GetItemAt(5, 1);
            ItemDrop.ItemData atSource = _scene.Bag.GetItemAt(2, 1);
            Assert.Equal(targetStack, atTarget.m_stack);
            Assert.Equal(targetFavourite, IsFavourite(atTarget));
            // An empty source cell counts as false, which is what the merge case expects.
            Assert.Equal(plainLeftBehind, atSource != null && !IsFavourite(atSource));
        }
    }
}

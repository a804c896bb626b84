/*
 * Tests the Quick Stack and Auto Sort keys. Each test places items in the player's bag and in
 * chests, presses Shift with Home, PageUp or PageDown, and then checks the HUD message and the
 * resulting layout. Wood and stone are materials created with a base stack size of 50, and each
 * test's scene is disposed afterwards. Chests the local peer owns are changed at once. A chest
 * owned by another peer is sorted through a series of requests, so that test runs frames until the
 * sort reports that it is done.
 */
using System;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>Quick Stack and Auto Sort: keys read each frame in the local player's update.</summary>
    [Collection("Plugin")]
    public sealed class InventorySortingTests : IDisposable
    {
        private readonly InventoryScene _scene = new InventoryScene();
        private readonly ItemDrop _wood;
        private readonly ItemDrop _stone;

        public InventorySortingTests()
        {
            _wood = _scene.Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
            _stone = _scene.Item("Stone", ItemDrop.ItemData.ItemType.Material, 50);
        }

        public void Dispose()
        {
            _scene.Dispose();
        }

        [Fact]
        public void ShiftHomeQuickStacksBagItemsIntoNearbyChestsHoldingThem()
        {
            // The chest 60 metres away is out of quick-stack range, so its stone must stay at one.
            // The chests 3 and 5 metres away are in range.
            Container farChest = _scene.Chest(new Vector3(60f, 0f, 0f));
            Container woodChest = _scene.Chest(new Vector3(3f, 0f, 0f));
            Container stoneChest = _scene.Chest(new Vector3(0f, 0f, 5f));
            ItemDrop axe = _scene.Item("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            InventoryScene.Put(woodChest.GetInventory(), _wood, 1, 0, 0);
            // The axe in the wood chest gives the equipped axe in the bag a matching chest, so the
            // test shows that equipped items are held back.
            InventoryScene.Put(woodChest.GetInventory(), axe, 1, 1, 0);
            InventoryScene.Put(stoneChest.GetInventory(), _stone, 1, 0, 0);
            InventoryScene.Put(farChest.GetInventory(), _stone, 1, 0, 0);
            InventoryScene.Put(_scene.Bag, _wood, 30, 0, 1);
            InventoryScene.Put(_scene.Bag, _stone, 10, 1, 2);
            // Row 0 is the hotbar, so these 5 wood stay in the bag.
            InventoryScene.Put(_scene.Bag, _wood, 5, 2, 0);
            InventoryScene.Put(_scene.Bag, _wood, 7, 3, 1).m_customData["EncounterQoL.Favorite"] = "1";
            _scene.Player.EquipItem(InventoryScene.Put(_scene.Bag, axe, 1, 4, 1));

            InventoryScene.Press(KeyCode.Home, KeyCode.LeftShift);

            // Worked total: 30 wood from (0,1) and 10 stone from (1,2) move, which is 40 items
            // into 2 chests. The 5 hotbar wood and the 7 favourite wood remain, leaving 12 wood,
            // and the equipped axe stays as well.
            Assert.Equal("Quick stacked 40 items into 2 chests.", _scene.LastMessage);
            Assert.Equal(31, woodChest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(11, stoneChest.GetInventory().CountItems("$item_stone"));
            Assert.Equal(1, farChest.GetInventory().CountItems("$item_stone"));
            Assert.Equal(12, _scene.Bag.CountItems("$item_wood"));
            Assert.Equal(0, _scene.Bag.CountItems("$item_stone"));
            Assert.Equal(1, _scene.Bag.CountItems("$item_axestone"));
        }

        [Theory]
        [InlineData("no chest", "No usable nearby chests.")]
        [InlineData("other items", "Nothing to quick stack.")]
        [InlineData("held item", "Place the held item before quick stacking.")]
        public void QuickStackSaysWhyNothingMoved(string situation, string message)
        {
            // Each case leaves the 30 bag wood where they are for a different reason. There is
            // either no chest at all, a chest in range holding only stone, or a chest holding wood
            // while the wood is being held on the cursor.
            if (situation != "no chest")
            {
                InventoryScene.Put(_scene.Chest(new Vector3(3f, 0f, 0f)).GetInventory(), situation == "held item" ? _wood : _stone, 1, 0, 0);
            }
            InventoryScene.Put(_scene.Bag, _wood, 30, 0, 1);
            if (situation == "held item")
            {
                _scene.OpenInventory();
                // Clicking the stack picks it up, so the key press happens while an item is held.
                InventoryScene.Click(_scene.Gui.m_playerGrid, 0, 1);
            }

            InventoryScene.Press(KeyCode.Home, KeyCode.LeftShift);

            Assert.Equal(message, _scene.LastMessage);
            Assert.Equal(30, _scene.Bag.CountItems("$item_wood"));
        }
            [Fact]
        public void ShiftPageUpSortsTheBagBelowTheHotbarAroundEquippedAndFavouriteItems()
        {
            ItemDrop sword = _scene.Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            sword.m_itemData.m_shared.m_skillType = Skills.SkillType.Swords;
            ItemDrop shield = _scene.Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield);
            // The sort fills the last visible row, and that row depends on the extra-slots module,
            // so it is computed here rather than fixed.
            int last = EncounterQoL.Modules.ExtraSlotsModule.GetVisibleRows(_scene.Player) - 1;
            InventoryScene.Put(_scene.Bag, _wood, 30, 5, 1);
            InventoryScene.Put(_scene.Bag, _wood, 40, 0, 2);
            InventoryScene.Put(_scene.Bag, _stone, 20, 2, 1);
            InventoryScene.Put(_scene.Bag, sword, 1, 6, 2);
            InventoryScene.Put(_scene.Bag, _wood, 3, 3, 0);
            _scene.Player.EquipItem(InventoryScene.Put(_scene.Bag, shield, 1, 0, last));
            InventoryScene.Put(_scene.Bag, _stone, 4, 1, last).m_customData["EncounterQoL.Favorite"] = "1";

            // Expected last row: the equipped shield and the favourite stone keep cells 0 and 1.
            // The sword, the 20 stone, and the wood merged as 30 + 40 = 70 follow. The hotbar's 3
            // wood stay at (3,0), for 6 items in all.
            InventoryScene.Press(KeyCode.PageUp, KeyCode.LeftShift);

            Assert.Equal("Inventory sorted.", _scene.LastMessage);
            Assert.Equal("$item_shieldwood", _scene.Bag.GetItemAt(0, last).m_shared.m_name);
            Assert.Equal(4, _scene.Bag.GetItemAt(1, last).m_stack);
            Assert.Equal("$item_swordiron", _scene.Bag.GetItemAt(2, last).m_shared.m_name);
            Assert.Equal(20, _scene.Bag.GetItemAt(3, last).m_stack);
            Assert.Equal(70, _scene.Bag.GetItemAt(4, last).m_stack);
            Assert.Equal(3, _scene.Bag.GetItemAt(3, 0).m_stack);
            Assert.Equal(6, _scene.Bag.NrOfItems());

            // A second press finds nothing to change and reports this instead of sorting again.
            InventoryScene.Press(KeyCode.PageUp, KeyCode.LeftShift);

            Assert.Equal("Inventory already sorted.", _scene.LastMessage);
        }

        [Fact]
        public void ShiftPageDownSortsTheOpenChestAtOnceWhenThisPeerOwnsIt()
        {
            Container chest = _scene.Chest(new Vector3(2f, 0f, 0f));
            InventoryScene.Put(chest.GetInventory(), _wood, 10, 0, 1);
            InventoryScene.Put(chest.GetInventory(), _stone, 5, 4, 1);
            InventoryScene.Put(chest.GetInventory(), _wood, 20, 2, 0);
            // Pressing before any chest is open only shows a hint. The same chest is then opened
            // with Interact and the key pressed again.
            InventoryScene.Press(KeyCode.PageDown, KeyCode.LeftShift);
            Assert.Equal("Open a storage container before sorting.", _scene.LastMessage);
            chest.Interact(_scene.Player, false, false);

            InventoryScene.Press(KeyCode.PageDown, KeyCode.LeftShift);

            Assert.Equal("Container sorted.", _scene.LastMessage);
            // The sort starts at the first cell: 5 stone at (0,0), then 10 + 20 wood merged into
            // 30 at (1,0), so two items remain.
            Assert.Equal(5, chest.GetInventory().GetItemAt(0, 0).m_stack);
            Assert.Equal(30, chest.GetInventory().GetItemAt(1, 0).m_stack);
            Assert.Equal(2, chest.GetInventory().NrOfItems());
        }

        [Fact]
        public void AChestAnotherPeerOwnsIsSortedOneRequestedMoveAtATime()
        {
            Container chest = _scene.ChestOpenedFromOwner(1001L);
            InventoryScene.Put(chest.GetInventory(), _wood, 10, 0, 1);
            InventoryScene.Put(chest.GetInventory(), _stone, 5, 4, 1);
            InventoryScene.Put(chest.GetInventory(), _wood, 20, 2, 0);

            InventoryScene.Press(KeyCode.PageDown, KeyCode.LeftShift);

            // For a chest owned by another peer, the press only starts the sort. Exactly one move
            // is pending at any time, as the single package change shows.
            Assert.Contains("Sorting shared container...", _scene.Hud.m_messages);
            Assert.Single(MultiUserChest.InventoryPreview.PackageChanges[chest.GetInventory()]);
            // The loop stops at 20 frames, so a sort that stalls fails the assertion instead of
            // hanging the test.
            for (int i = 0; i < 20 && _scene.LastMessage != "Container sorted."; i++)
            {
                EngineHost.RunFrames(1);
            }
            Assert.Equal("Container sorted.", _scene.LastMessage);
            Assert.Equal(5, chest.GetInventory().GetItemAt(0, 0).m_stack);
            Assert.Equal(30, chest.GetInventory().GetItemAt(1, 0).m_stack);
            // The layout matches the locally owned case, while ownership stays with peer 1001.
            Assert.Equal(1001L, chest.m_nview.GetZDO().GetOwner());
        }
    }
}

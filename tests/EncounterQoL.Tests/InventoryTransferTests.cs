/*
 * Tests three inventory modules: Alt click moving a whole stack between the bag and an open chest,
 * the Stack Sizes multipliers, and Material Quality normalization of material stacks. Each test
 * builds a fresh scene with wood whose base stack size is 50. The constructor records the plugin
 * log's length so that log checks only see lines written during the test. Two tests restart the
 * plugin's live Stack Sizes module and leave it initialized for the tests that follow.
 */
using System;
using System.Linq;
using EncounterQoL.Core;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>Alt Click Transfer, Stack Sizes and Material Quality Normalization.</summary>
    [Collection("Plugin")]
    public sealed class InventoryTransferTests : IDisposable
    {
        private readonly PluginFixture _plugin;
        private readonly InventoryScene _scene = new InventoryScene();
        private readonly ItemDrop _wood;
        private readonly int _logStart;

        public InventoryTransferTests(PluginFixture plugin)
        {
            _plugin = plugin;
            // Logged skips every fixture log entry before this index.
            _logStart = plugin.Log.Count;
            _wood = _scene.Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
        }

        public void Dispose()
        {
            _scene.Dispose();
        }

        private bool Logged(string line)
        {
            // Matches a whole log line exactly, not a prefix.
            return _plugin.Log.Skip(_logStart).Any(e => e.Data.ToString() == line);
        }

        private Container OpenChest()
        {
            Container chest = _scene.Chest(new Vector3(2f, 0f, 0f));
            // The inventory is opened before the chest interaction so both the bag grid and the
            // chest grid exist for the clicks.
            _scene.OpenInventory();
            chest.Interact(_scene.Player, false, false);
            return chest;
        }

        /// <summary>
        /// LeftAlt moves from the bag into the chest and RightAlt moves the other way, so both keys
        /// and both directions are covered.
        /// </summary>
        [Theory]
        [InlineData(KeyCode.LeftAlt, true)]
        [InlineData(KeyCode.RightAlt, false)]
        public void AltClickMovesTheWholeStackToTheOtherInventory(KeyCode alt, bool fromBag)
        {
            Container chest = OpenChest();
            Inventory from = fromBag ? _scene.Bag : chest.GetInventory();
            Inventory to = fromBag ? chest.GetInventory() : _scene.Bag;
            InventoryScene.Put(from, _wood, 30, 2, 1);

            // The key is held during the click. The whole stack of 30 must move, leaving nothing
            // on the cursor.
            Input.SetKey(alt, true);
            InventoryScene.Click(fromBag ? _scene.Gui.m_playerGrid : _scene.Gui.m_containerGrid, 2, 1);

            Assert.Equal(0, from.CountItems("$item_wood"));
            Assert.Equal(30, to.CountItems("$item_wood"));
            Assert.Null(_scene.Gui.m_dragItem);
        }

        [Fact]
        public void AltClickWithNoChestOpenPicksTheStackUp()
        {
            ItemDrop.ItemData wood = InventoryScene.Put(_scene.Bag, _wood, 30, 2, 1);
            _scene.OpenInventory();

            // With no chest open there is no other inventory to move to, so the Alt click picks up
            // the stack and the very same ItemData becomes the drag item.
            Input.SetKey(KeyCode.LeftAlt, true);
            InventoryScene.Click(_scene.Gui.m_playerGrid, 2, 1);

            Assert.Same(wood, _scene.Gui.m_dragItem);
        }

        [Fact]
        public void PlayerStacksAreFiveTimesAndChestStacksTwentyTimesTheGameSize()
        {
            Container chest = _scene.Chest(new Vector3(2f, 0f, 0f));
            ItemDrop.ItemData bagWood = _wood.m_itemData.Clone();
            bagWood.m_stack = 300;
            ItemDrop.ItemData chestWood = _wood.m_itemData.Clone();
            chestWood.m_stack = 1000;

            // With a base of 50, the bag stacks to 5 × 50 = 250, so 300 wood split into 250 and
            // 50. The chest stacks to 20 × 50 = 1000, so it keeps a single stack.
            _scene.Bag.AddItem(bagWood);
            chest.GetInventory().AddItem(chestWood);

            Assert.Contains("Stack sizes enabled: player x5, storage x20.", _plugin.Log.Select(e => e.Data.ToString()));
            // The shared max stack size reads the player value of 250. The chest still holds 1000
            // in one stack, so the storage limit is applied separately.
            Assert.Equal(250, _wood.m_itemData.m_shared.m_maxStackSize);
            Assert.Equal(new[] { 250, 50 }, _scene.Bag.GetAllItems().Select(i => i.m_stack).OrderByDescending(s => s));
            Assert.Equal(new[] { 1000 }, chest.GetInventory().GetAllItems().Select(i => i.m_stack));
        }

        [Theory]
        [InlineData(0, 4)]
        [InlineData(37, 0)]
        public void AChestStackMovesToTheBagInPlayerStacksOnlyWhenAllOfItFits(int filledCells, int bagStacks)
        {
            ItemDrop stone = _scene.Item("Stone", ItemDrop.ItemData.ItemType.Material, 50);
            for (int i = 0; i < filledCells; i++)
            {
                // Cells fill row by row, eight to a row; for example, i = 9 lands at (1,1).
                InventoryScene.Put(_scene.Bag, stone, 1, i % 8, i / 8);
            }
            Container chest = OpenChest();
            ItemDrop.ItemData chestWood = _wood.m_itemData.Clone();
            chestWood.m_stack = 1000;
            // A full storage stack of 1000 is placed directly in chest cell (0,0).
            chest.GetInventory().AddItem(chestWood, 1000, 0, 0, false);

            // Shift-click sends the chest stack to the bag. An empty bag takes all 1000 as four
            // stacks of 250. With 37 cells taken, the bag cannot hold all four stacks, so none
            // move.
            Input.SetKey(KeyCode.LeftShift, true);
            InventoryScene.Click(_scene.Gui.m_containerGrid, 0, 0);

            Assert.Equal(bagStacks, _scene.Bag.GetAllItems().Count(i => i.m_shared.m_name == "$item_wood"));
            Assert.All(_scene.Bag.GetAllItems().Where(i => i.m_shared.m_name == "$item_wood"), i => Assert.Equal(250, i.m_stack));
            // For example, 1000 − 4 × 250 leaves 0 in the chest, while 1000 − 0 × 250 leaves all
            // of it.
            Assert.Equal(1000 - bagStacks * 250, chest.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void ShutdownRestoresTheGameStackSizes()
        {
            IQoLModule module = InventoryScene.PluginModule("Stack Sizes");

            // Shutdown must restore wood's game size of 50, and Initialize must apply the ×5
            // again, which leaves the module running for other tests.
            module.Shutdown();
            int afterShutdown = _wood.m_itemData.m_shared.m_maxStackSize;
            module.Initialize();

            Assert.Equal(50, afterShutdown);
            Assert.Equal(250, _wood.m_itemData.m_shared.m_maxStackSize);
        }

        [Fact]
        public void AMaterialPickedUpWithAnotherQualityBecomesQualityOne()
        {
            GameObject go = _scene.Add("Wood", new Vector3(0f, 0f, 1f), false);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            go.SetActive(true);
            drop.m_itemData.m_stack = 5;
            // Quality 3 on a material gets normalized to 1, while the stack amount of 5 stays the
            // same.
            drop.m_itemData.m_quality = 3;

            drop.Interact(_scene.Player, false, false);

            ItemDrop.ItemData wood = _scene.Bag.GetAllItems().Single();
            Assert.Equal(5, wood.m_stack);
            Assert.Equal(1, wood.m_quality);
            Assert.True(Logged("[MaterialQuality] Normalized $item_wood from quality 3 to 1; stack amount=5"));
        }

        [Fact]
        public void ANearbyChestIsCorrectedWhenTheCraftingPanelCountsIt()
        {
            ItemDrop club = _scene.Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // A known recipe that needs wood makes the crafting panel count nearby wood when the
            // inventory opens. The chest 5 metres away holds 5 wood of quality 2, which that count
            // corrects to quality 1.
            Recipe recipe = new Recipe { m_item = club, m_resources = new[] { new Piece.Requirement { m_resItem = _wood, m_amount = 5 } } };
            _scene.Db.m_recipes.Add(recipe);
            _scene.Player.AddKnownRecipe(recipe);
            Container chest = _scene.Chest(new Vector3(5f, 0f, 0f));
            InventoryScene.Put(chest.GetInventory(), _wood, 5, 0, 0).m_quality = 2;

            _scene.OpenInventory();

            Assert.Equal(1, chest.GetInventory().GetItemAt(0, 0).m_quality);
            Assert.True(Logged("[MaterialQuality] Chest corrected 1 stacks (5 items)."));
        }
    }
}

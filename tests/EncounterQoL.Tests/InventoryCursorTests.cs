/*
 * Exercises two keys that act on the stack held on the inventory cursor: Shift+End destroys the
 * stack and Delete breaks it back into recipe materials. Each test fills the bag or a chest
 * through InventoryScene, opens the inventory and picks up a stack with a click. It then presses
 * the key and checks the counts, the cursor's item and amount, and the last message. Refusals
 * leave both the source inventory and the cursor untouched. Recycling works only on known recipes
 * and whole batches, and materials that do not fit in the bag are dropped into the world.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>Trash and Recycle: keys that act on the stack held by the mouse.</summary>
    [Collection("Plugin")]
    public sealed class InventoryCursorTests : IDisposable
    {
        private readonly InventoryScene _scene = new InventoryScene();

        public void Dispose()
        {
            _scene.Dispose();
        }

        /// <summary>Opens the inventory (and the chest, if any) and picks up the stack at the cell.</summary>
        private void PickUp(InventoryGrid grid, int x, int y, Container chest = null)
        {
            _scene.OpenInventory();
            if (chest != null)
            {
                // Interacting opens the chest, and the frame gives the GUI one update before the
                // container grid is clicked.
                chest.Interact(_scene.Player, false, false);
                EngineHost.RunFrames(1);
            }
            // Clicking a filled cell puts its stack on the cursor, where the tests read it from
            // Gui.m_dragItem.
            InventoryScene.Click(grid, x, y);
        }

        [Fact]
        public void ShiftEndTrashesTheHeldStack()
        {
            ItemDrop wood = _scene.Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
            InventoryScene.Put(_scene.Bag, wood, 30, 2, 1);
            PickUp(_scene.Gui.m_playerGrid, 2, 1);
            Assert.NotNull(_scene.Gui.m_dragItem);

            // End has to be pressed together with Shift. All 30 wood are destroyed and the cursor
            // is emptied.
            InventoryScene.Press(KeyCode.End, KeyCode.LeftShift);

            Assert.Equal(0, _scene.Bag.CountItems("$item_wood"));
            Assert.Null(_scene.Gui.m_dragItem);
            Assert.Equal("Trashed 30 x $item_wood", _scene.LastMessage);
        }

        [Theory]
        [InlineData("chest", "Move the item to your inventory before trashing.")]
        [InlineData("favourite", "Unfavorite this item before trashing.")]
        [InlineData("quest", "Quest items cannot be trashed.")]
        public void TrashRefusesWhatMustNotBeDestroyed(string kind, string message)
        {
            ItemDrop wood = _scene.Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
            // Only the chest case stores the wood in a chest; that item is then picked up from the
            // container grid instead of the player grid.
            Container chest = kind == "chest" ? _scene.Chest(new Vector3(2f, 0f, 0f)) : null;
            Inventory source = chest != null ? chest.GetInventory() : _scene.Bag;
            ItemDrop.ItemData item = InventoryScene.Put(source, wood, 30, 2, 1);
            // The other cases write 0, so the flag is present but off; only the favourite case is
            // marked.
            item.m_customData["EncounterQoL.Favorite"] = kind == "favourite" ? "1" : "0";
            // Quest status lives in the shared item data, and only the quest case sets it.
            item.m_shared.m_questItem = kind == "quest";
            PickUp(chest != null ? _scene.Gui.m_containerGrid : _scene.Gui.m_playerGrid, 2, 1, chest);

            InventoryScene.Press(KeyCode.End, KeyCode.LeftShift);

            // All 30 stay in the source and the same item stays on the cursor, so a refused trash
            // changes nothing.
            Assert.Equal(30, source.CountItems("$item_wood"));
            Assert.Same(item, _scene.Gui.m_dragItem);
            Assert.Equal(message, _scene.LastMessage);
        }
            /// <summary>An arrow recipe making 20 arrows from 8 wood and 2 feathers.</summary>
        private Recipe ArrowRecipe(bool known)
        {
            ItemDrop wood = _scene.Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
            ItemDrop feathers = _scene.Item("Feathers", ItemDrop.ItemData.ItemType.Material, 50);
            ItemDrop arrow = _scene.Item("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, 100);
            // One batch turns 8 wood and 2 feathers into 20 arrows; recycling is expected to
            // reverse whole batches of this.
            Recipe recipe = new Recipe
            {
                m_item = arrow,
                m_amount = 20,
                m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = wood, m_amount = 8 },
                    new Piece.Requirement { m_resItem = feathers, m_amount = 2 }
                }
            };
            // The recipe is always registered in the object database. Known only decides whether
            // the player learns it, which the unknown-recipe case relies on.
            _scene.Db.m_recipes.Add(recipe);
            if (known)
            {
                _scene.Player.AddKnownRecipe(recipe);
            }
            return recipe;
        }

        [Fact]
        public void DeleteRecyclesWholeBatchesAndKeepsTheRestOnTheCursor()
        {
            Recipe recipe = ArrowRecipe(true);
            // 45 arrows make two whole batches of 20 with 5 left over. That returns 2 × 8 = 16
            // wood and 2 × 2 = 4 feathers, and the 5 arrows stay in the bag and on the cursor.
            ItemDrop.ItemData arrows = InventoryScene.Put(_scene.Bag, recipe.m_item, 45, 2, 1);
            PickUp(_scene.Gui.m_playerGrid, 2, 1);

            InventoryScene.Press(KeyCode.Delete);

            Assert.Equal(5, _scene.Bag.CountItems("$item_arrowwood"));
            Assert.Equal(16, _scene.Bag.CountItems("$item_wood"));
            Assert.Equal(4, _scene.Bag.CountItems("$item_feathers"));
            Assert.Same(arrows, _scene.Gui.m_dragItem);
            // The cursor still holds the same item, but its amount drops to the 5 that were not
            // recycled.
            Assert.Equal(5, _scene.Gui.m_dragAmount);
            Assert.Equal("Recycled 40 x $item_arrowwood", _scene.LastMessage);
        }

        [Fact]
        public void RecyclingIntoAFullBagDropsTheMaterialsThatDoNotFit()
        {
            Recipe recipe = ArrowRecipe(true);
            ItemDrop stone = _scene.Item("Stone", ItemDrop.ItemData.ItemType.Material, 50);
            // Every cell is filled, with stone everywhere except the arrows at (2, 1), so no cell
            // is free for the returned wood or feathers.
            for (int x = 0; x < _scene.Bag.GetWidth(); x++)
            {
                for (int y = 0; y < _scene.Bag.GetHeight(); y++)
                {
                    InventoryScene.Put(_scene.Bag, x == 2 && y == 1 ? recipe.m_item : stone, 45, x, y);
                }
            }
            PickUp(_scene.Gui.m_playerGrid, 2, 1);

            InventoryScene.Press(KeyCode.Delete);

            // FindObjectsOfTypeAll also returns inactive and asset objects, so only names ending
            // in (Clone) count as drops. The sums cover materials split across several dropped
            // stacks.
            ItemDrop[] dropped = Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.name.EndsWith("(Clone)")).ToArray();
            // Tracking the drops lets the scene destroy them on dispose.
            Array.ForEach(dropped, d => _scene.Track(d.gameObject));
            // The 16 wood and 4 feathers are the same two batches as in the previous test, all of
            // them dropped.
            Assert.Equal(16, dropped.Where(d => d.m_itemData.m_shared.m_name == "$item_wood").Sum(d => d.m_itemData.m_stack));
            Assert.Equal(4, dropped.Where(d => d.m_itemData.m_shared.m_name == "$item_feathers").Sum(d => d.m_itemData.m_stack));
            Assert.Equal("Recycled 40 x $item_arrowwood - inventory full, some materials were dropped.", _scene.LastMessage);
        }

        [Theory]
        [InlineData(false, 45, "Recipe not known - cannot recycle.")]
        [InlineData(true, 19, "Need at least 20 of this item to recycle one full recipe batch.")]
        public void RecycleRefusesUnknownRecipesAndPartBatches(bool known, int held, string message)
        {
            // The two cases are an unknown recipe with 45 arrows, or a known recipe with 19
            // arrows, one short of a 20-arrow batch. In both, nothing is taken and no wood is
            // given.
            Recipe recipe = ArrowRecipe(known);
            InventoryScene.Put(_scene.Bag, recipe.m_item, held, 2, 1);
            PickUp(_scene.Gui.m_playerGrid, 2, 1);

            InventoryScene.Press(KeyCode.Delete);

            Assert.Equal(held, _scene.Bag.CountItems("$item_arrowwood"));
            Assert.Equal(0, _scene.Bag.CountItems("$item_wood"));
            Assert.Equal(message, _scene.LastMessage);
        }

        [Fact]
        public void RecyclingAnUpgradedItemReturnsEveryLevelsResources()
        {
            ItemDrop wood = _scene.Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
            ItemDrop club = _scene.Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // A max quality of 4 allows the club to be put in at quality 3.
            club.m_itemData.m_shared.m_maxQuality = 4;
            Recipe recipe = new Recipe
            {
                m_item = club,
                m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 5, m_amountPerLevel = 3 } }
            };
            _scene.Db.m_recipes.Add(recipe);
            _scene.Player.AddKnownRecipe(recipe);
            // Quality 3 means three levels of resources come back: 5 for the first level, then
            // m_amountPerLevel times one and times two.
            InventoryScene.Put(_scene.Bag, club, 1, 2, 1).m_quality = 3;
            PickUp(_scene.Gui.m_playerGrid, 2, 1);

            InventoryScene.Press(KeyCode.Delete);

            // Level 1 costs 5, level 2 costs 3, level 3 costs 6.
            Assert.Equal(14, _scene.Bag.CountItems("$item_wood"));
            // A single club is one whole item, so none is left and the cursor empties.
            Assert.Equal(0, _scene.Bag.CountItems("$item_club"));
            Assert.Null(_scene.Gui.m_dragItem);
        }
    }
}

/*
 * Checks that building and crafting draw resources from nearby chests. The bag is used first, and
 * chests within the Nearby Containers range make up the rest. Favourites in a chest are left
 * alone, and requirement rows show the needed, held and short amounts. Each test puts wood in the
 * bag and in a chest, then either places a wall costing 10 wood or crafts a club with the same
 * cost. Dispose destroys any placed walls, sets the range back to 30 and disposes the scene.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class StationsNearbyTests : IDisposable
    {
        private readonly StationsScene _scene = new StationsScene();
        private readonly ItemDrop _wood;
        private readonly Piece _wall;

        public StationsNearbyTests()
        {
            _wood = _scene.Item("Wood", "$item_wood");
            // A wall costing 10 wood. The crafting test reuses its resources as the club's recipe.
            _wall = _scene.MakePiece("wood_wall", _wood, 10);
        }

        public void Dispose()
        {
            foreach (Piece piece in PlacedWalls())
            {
                // DestroyImmediate removes the walls now rather than at the end of the frame, so
                // the next test does not find them.
                UnityEngine.Object.DestroyImmediate(piece.gameObject);
            }
            StationsScene.Setting<int>("Nearby Containers", "Container Range (10-100 m)").Value = 30;
            _scene.Dispose();
        }

        private Container ChestWithWood(float distance, int wood)
        {
            Container chest = _scene.Chest(new Vector3(distance, 0f, 0f));
            chest.GetInventory().AddItem(StationsScene.Stack(_wood, wood));
            return chest;
        }

        /// <summary>Equips a hammer whose table holds the wall, then clicks once.</summary>
        private void PlaceWall()
        {
            // The click comes one frame after the hammer is equipped, and a further frame lets the
            // placement happen before the caller checks.
            _scene.EquipHammer(_wall);
            EngineHost.RunFrames(1);
            Input.PressKey(KeyCode.Mouse0);
            EngineHost.RunFrames(1);
        }

        private static Piece[] PlacedWalls()
        {
            // Placed walls are clones of wood_wall. The null check skips destroyed pieces, which
            // compare equal to null in Unity.
            return Piece.s_allPieces.Where(p => p != null && p.name == "wood_wall(Clone)").ToArray();
        }

        [Fact]
        public void PlacingAPieceTakesTheBagFirstThenAChestInRange()
        {
            // 4 wood in the bag plus 6 in a chest 10 m away is exactly the 10 the wall costs, so
            // both end at 0.
            _scene.Player.GetInventory().AddItem(StationsScene.Stack(_wood, 4));
            Container chest = ChestWithWood(10f, 6);

            PlaceWall();

            Assert.Single(PlacedWalls());
            Assert.Equal(0, _scene.Player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));
        }

        [Theory]
        [InlineData(30, 0, 4, 6)]
        [InlineData(50, 1, 0, 0)]
        public void AChestCountsOnlyWithinTheRangeSetting(int range, int placed, int bagLeft, int chestLeft)
        {
            StationsScene.Setting<int>("Nearby Containers", "Container Range (10-100 m)").Value = range;
            _scene.Player.GetInventory().AddItem(StationsScene.Stack(_wood, 4));
            Container chest = ChestWithWood(40f, 6);

            PlaceWall();

            Assert.Equal(placed, PlacedWalls().Length);
            Assert.Equal(bagLeft, _scene.Player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(chestLeft, chest.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void CraftingTakesTheBagFirstThenAChestInRange()
        {
            ObjectDB previous = ObjectDB.instance;
            GameObject dbGo = _scene.Add("ObjectDB", Vector3.zero);
            ObjectDB db = dbGo.AddComponent<ObjectDB>();
            ItemDrop club = _scene.Item("Club", "$item_club", 1);
            db.m_items.Add(club.gameObject);
            db.m_recipes.Add(new Recipe { m_item = club, m_resources = _wall.m_resources });
            StationsScene.Activate(dbGo);
            try
            {
                InventoryGui gui = StationsScene.Activate(_scene.Add("InventoryGui", Vector3.zero)).AddComponent<InventoryGui>();
                _scene.Player.m_knownRecipes.Add("$item_club");
                _scene.Player.GetInventory().AddItem(StationsScene.Stack(_wood, 4));
                // 10 wood in the chest: crafting takes 4 from the bag and 6 from the chest,
                // leaving 4 there.
                Container chest = ChestWithWood(10f, 10);

                // Tab opens the inventory so the craft button acts on the known club recipe.
                Input.PressKey(KeyCode.Tab);
                EngineHost.RunFrames(1);
                gui.m_craftButton.onClick.Invoke();
                // 120 frames give the craft time to finish before the checks.
                EngineHost.RunFrames(120);

                Assert.Equal(1, _scene.Player.GetInventory().CountItems("$item_club"));
                Assert.Equal(0, _scene.Player.GetInventory().CountItems("$item_wood"));
                Assert.Equal(4, chest.GetInventory().CountItems("$item_wood"));
            }
            finally
            {
                ObjectDB.instance = previous;
            }
        }

        [Fact]
        public void FavouritesInAChestAreNotUsed()
        {
            _scene.Player.GetInventory().AddItem(StationsScene.Stack(_wood, 4));
            Container chest = ChestWithWood(10f, 6);
            // Marking the chest's only stack as a favourite takes it out of the pool, leaving 4
            // wood against 10, so no wall is placed.
            chest.GetInventory().GetAllItems()[0].m_customData["EncounterQoL.Favorite"] = "1";

            PlaceWall();

            Assert.Empty(PlacedWalls());
            Assert.Equal(6, chest.GetInventory().CountItems("$item_wood"));
        }

        [Theory]
        [InlineData(6, "N 10  H 10")]
        [InlineData(2, "N 10  H 6\n<color=#FF6B6B>S 4</color>")]
        public void RequirementRowsShowNeededHeldAndShort(int inChest, string expected)
        {
            _scene.Player.GetInventory().AddItem(StationsScene.Stack(_wood, 4));
            ChestWithWood(10f, inChest);
            GameObject row = _scene.Add("row", Vector3.zero);
            // Builds the three named children that SetupRequirement fills: an Image for the icon
            // and text for the name and the amount.
            foreach (string child in new[] { "res_icon", "res_name", "res_amount" })
            {
                GameObject go = new GameObject(child);
                go.transform.SetParent(row.transform, false);
                if (child == "res_icon")
                {
                    go.AddComponent<Image>();
                }
                else
                {
                    go.AddComponent<TextMeshProUGUI>();
                }
            }

            // Called directly with the wall's one wood requirement. Only the res_amount text is
            // checked.
            InventoryGui.SetupRequirement(row.transform, _wall.m_resources[0], _scene.Player, false, 0, 1);

            Assert.Equal(expected, row.transform.Find("res_amount").GetComponent<TMP_Text>().text);
        }
    }
}

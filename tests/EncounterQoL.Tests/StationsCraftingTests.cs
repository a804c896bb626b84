/*
 * Checks three station features. Opening a chest teaches the player its materials when Chest
 * Recipe Discovery is on. Using a station that can repair fixes, in one interaction, every damaged
 * item whose recipe is made there. Crafting stations and their extensions get a range of at least
 * 50 metres. The constructor adds wood and stone kinds and an active InventoryGui. Dispose
 * switches the discovery setting back on, since the theory may leave it off.
 */
using System;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class StationsCraftingTests : IDisposable
    {
        private readonly StationsScene _scene = new StationsScene();
        private readonly ItemDrop _wood;
        private readonly ItemDrop _stone;

        public StationsCraftingTests()
        {
            _wood = _scene.Item("Wood", "$item_wood");
            _stone = _scene.Item("Stone", "$item_stone");
            StationsScene.Activate(_scene.Add("InventoryGui", Vector3.zero)).AddComponent<InventoryGui>();
        }

        public void Dispose()
        {
            StationsScene.Setting<bool>("Chest Recipe Discovery", "Enabled").Value = true;
            _scene.Dispose();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OpeningAChestTeachesWhatIsInIt(bool enabled)
        {
            StationsScene.Setting<bool>("Chest Recipe Discovery", "Enabled").Value = enabled;
            Container chest = _scene.Chest(new Vector3(0f, 0f, 2f));
            chest.GetInventory().AddItem(StationsScene.Stack(_wood, 5));
            chest.GetInventory().AddItem(StationsScene.Stack(_stone, 5));

            // Interact must succeed either way; only what the player learns depends on the
            // setting.
            Assert.True(chest.Interact(_scene.Player, false, false));

            Assert.Equal(enabled, _scene.Player.m_knownMaterial.Contains("$item_wood"));
            Assert.Equal(enabled, _scene.Player.m_knownMaterial.Contains("$item_stone"));
            // Opening the chest takes nothing, so all 5 wood stay inside.
            Assert.Equal(5, chest.GetInventory().CountItems("$item_wood"));
        }

        private CraftingStation StationPrefab(string prefabName, string name)
        {
            CraftingStation station = _scene.Prefab(prefabName).AddComponent<CraftingStation>();
            station.m_name = name;
            return station;
        }

        private ItemDrop.ItemData Damaged(string sharedName, CraftingStation madeAt, ObjectDB db)
        {
            // Substring(6) drops the "$item_" prefix, so "$item_sword" gives the prefab name
            // "sword".
            ItemDrop kind = _scene.Item(sharedName.Substring(6), sharedName, 1);
            kind.m_itemData.m_shared.m_useDurability = true;
            kind.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // The recipe ties the item to a station, which is why only the forge-made items are
            // expected to change.
            db.m_recipes.Add(new Recipe { m_item = kind, m_craftingStation = madeAt });
            ItemDrop.ItemData item = StationsScene.Stack(kind, 1);
            // Durability 10 marks the item as damaged; a repaired item is expected at 100.
            item.m_durability = 10f;
            _scene.Player.GetInventory().AddItem(item);
            return item;
        }

        [Theory]
        [InlineData(true, false, 100f)]
        [InlineData(false, false, 10f)]
        [InlineData(true, true, 10f)]
        public void UsingARepairStationRepairsEveryDamagedItemAtOnce(bool canRepair, bool repeat, float expected)
        {
            ObjectDB previous = ObjectDB.instance;
            // A fresh ObjectDB holds the recipes. The finally block restores the previous instance
            // even when an assertion fails.
            ObjectDB db = StationsScene.Activate(_scene.Add("ObjectDB", Vector3.zero)).AddComponent<ObjectDB>();
            try
            {
                CraftingStation forge = StationPrefab("forge", "$piece_forge");
                CraftingStation workbench = StationPrefab("piece_workbench", "$piece_workbench");
                ItemDrop.ItemData sword = Damaged("$item_sword", forge, db);
                ItemDrop.ItemData mace = Damaged("$item_mace", forge, db);
                ItemDrop.ItemData club = Damaged("$item_club", workbench, db);
                CraftingStation station = _scene.Spawn(forge.gameObject, new Vector3(0f, 0f, 2f)).GetComponent<CraftingStation>();
                station.m_canRepair = canRepair;
                if (repeat)
                {
                    // In the repeat case, the forge becomes the player's current station before it
                    // is used again.
                    _scene.Player.SetCraftingStation(station);
                }

                station.Interact(_scene.Player, repeat, false);

                Assert.Equal(expected, sword.m_durability);
                Assert.Equal(expected, mace.m_durability);
                Assert.Equal(10f, club.m_durability);
            }
            finally
            {
                ObjectDB.instance = previous;
            }
        }

        [Fact]
        public void StationRangeMarkerAndExtensionDistanceAreAtLeast50Metres()
        {
            CraftingStation prefab = StationPrefab("piece_workbench", "$piece_workbench");
            // A build range of 20 and an extension distance of 5 are both below 50, so each must
            // be raised to 50.
            prefab.m_buildRange = 20f;
            prefab.m_areaMarkerCircle = _scene.Prefab("AreaMarker").AddComponent<CircleProjector>();
            CraftingStation workbench = _scene.Spawn(prefab.gameObject, new Vector3(0f, 0f, 40f)).GetComponent<CraftingStation>();
            GameObject extensionPrefab = _scene.Prefab("piece_workbench_ext1");
            StationExtension extension = extensionPrefab.AddComponent<StationExtension>();
            extension.m_craftingStation = prefab;
            extension.m_maxStationDistance = 5f;
            // The extension sits 40 m from the workbench, far beyond its own 5 m, so it can be
            // found only after the raise.
            StationExtension placed = _scene.Spawn(extensionPrefab, new Vector3(0f, 0f, 80f)).GetComponent<StationExtension>();

            Assert.Same(workbench, CraftingStation.HaveBuildStationInRange("$piece_workbench", _scene.Player.transform.position));
            Assert.Contains(placed, workbench.GetExtensions());
            Assert.Equal(50f, workbench.GetStationBuildRange());
            Assert.Equal(50f, workbench.m_areaMarkerCircle.m_radius);
            Assert.Equal(50f, placed.m_maxStationDistance);
        }
    }
}

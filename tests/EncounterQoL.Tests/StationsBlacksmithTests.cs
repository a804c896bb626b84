/*
 * Checks the Blacksmith's Chest that the plugin registers. It must exist as a prefab in ZNetScene
 * and as a hammer piece with its build cost, accept only items that some processor burns or
 * converts, let a smelter within 20 metres draw fuel and ore from it, and receive a kiln's output
 * instead of the ground. The constructor builds a small world: item prefabs, a black-metal chest
 * piece on a hammer table, four Smelter processors and an ObjectDB. The scene and the database are
 * activated only after their lists are filled. Dispose puts back the ObjectDB instance that
 * existed before the test.
 */
using System;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class StationsBlacksmithTests : IDisposable
    {
        /// <summary>
        /// Name under which the registered chest is looked up in ZNetScene.
        /// </summary>
        private const string ChestPrefab = "EncounterQoL_BlacksmithChest";
        private readonly StationsScene _scene = new StationsScene();
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the instance from
        /// before the constructor adds a new ObjectDB.
        /// </summary>
        private readonly ObjectDB _previousObjectDb = ObjectDB.instance;
        private readonly ItemDrop _wood;
        private readonly ItemDrop _coal;
        private readonly ItemDrop _ore;
        private readonly ItemDrop _stone;
        private readonly PieceTable _hammerTable;
        private readonly ZNetScene _zNetScene;

        public StationsBlacksmithTests()
        {
            _wood = _scene.Item("Wood", "$item_wood");
            _coal = _scene.Item("Coal", "$item_coal");
            _ore = _scene.Item("CopperOre", "$item_copperore");
            _stone = _scene.Item("Stone", "$item_stone");
            ItemDrop copper = _scene.Item("Copper", "$item_copper");
            ItemDrop bronze = _scene.Item("Bronze", "$item_bronze");
            ItemDrop fineWood = _scene.Item("FineWood", "$item_finewood");

            GameObject chest = _scene.Prefab("piece_chest_blackmetal");
            chest.AddComponent<ZNetView>();
            chest.AddComponent<Piece>().m_name = "$piece_chestblackmetal";
            chest.AddComponent<Container>();
            _hammerTable = _scene.Prefab("HammerTable").AddComponent<PieceTable>();
            _hammerTable.m_pieces.Add(chest);
            ItemDrop hammer = _scene.Item("Hammer", "$item_hammer", 1);
            // The hammer builds from this table. The first test expects the chest to be added to
            // this same table.
            hammer.m_itemData.m_shared.m_buildPieces = _hammerTable;

            GameObject sceneGo = _scene.Add("_NetScene", Vector3.zero);
            _zNetScene = sceneGo.AddComponent<ZNetScene>();
            // The two kilns take no fuel and turn wood into coal, while the smelter and the blast
            // furnace burn coal and turn ore into copper. These fuels and inputs are the set the
            // chest should accept.
            _zNetScene.m_prefabs.AddRange(new[]
            {
                chest,
                Processor("charcoal_kiln", null, _wood, _coal),
                Processor("smelter", _coal, _ore, copper),
                Processor("blastfurnace", _coal, _ore, copper),
                Processor("piece_FrostKiln", null, _wood, _coal)
            });
            StationsScene.Activate(sceneGo);
            GameObject dbGo = _scene.Add("ObjectDB", Vector3.zero);
            dbGo.AddComponent<ObjectDB>().m_items.AddRange(new[]
            {
                _wood.gameObject, _coal.gameObject, _ore.gameObject, _stone.gameObject, copper.gameObject,
                bronze.gameObject, fineWood.gameObject, hammer.gameObject
            });
            StationsScene.Activate(dbGo);
        }

        public void Dispose()
        {
            _scene.Dispose();
            ObjectDB.instance = _previousObjectDb;
        }

        private GameObject Processor(string name, ItemDrop fuel, ItemDrop from, ItemDrop to)
        {
            GameObject go = _scene.Prefab(name);
            go.AddComponent<ZNetView>();
            Smelter smelter = go.AddComponent<Smelter>();
            smelter.m_fuelItem = fuel;
            // Max fuel is 10 only for fuelled processors. In the 15 m case exactly 10 coal moves
            // into the smelter.
            smelter.m_maxFuel = fuel != null ? 10 : 0;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
            return go;
        }

        private Container BlacksmithChest(Vector3 position, params ItemDrop.ItemData[] items)
        {
            // Spawns an instance of the chest found by its registered name, then loads the given
            // stacks into it.
            Container chest = _scene.Spawn(_zNetScene.GetPrefab(ChestPrefab), position).GetComponent<Container>();
            foreach (ItemDrop.ItemData item in items)
            {
                chest.GetInventory().AddItem(item);
            }
            return chest;
        }

        [Fact]
        public void TheChestIsAPieceOfTheSceneAndTheHammer()
        {
            GameObject prefab = _zNetScene.GetPrefab(ChestPrefab);

            Assert.NotNull(prefab);
            Assert.Contains(prefab, _hammerTable.m_pieces);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Equal("Blacksmith's Chest", piece.m_name);
            // The cost is compared as ordered "name xamount" pairs: 5 bronze, then 10 fine wood.
            Assert.Equal(new[] { "$item_bronze x5", "$item_finewood x10" },
                Array.ConvertAll(piece.m_resources, r => r.m_resItem.m_itemData.m_shared.m_name + " x" + r.m_amount));
        }

        [Theory]
        [InlineData("Coal", true)]
        [InlineData("CopperOre", true)]
        [InlineData("Stone", false)]
        public void OnlyProcessorFuelAndInputsGoIn(string prefab, bool accepted)
        {
            Container chest = BlacksmithChest(new Vector3(50f, 0f, 0f));
            ItemDrop kind = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();
            ItemDrop.ItemData item = StationsScene.Stack(kind, 5);
            _scene.Player.GetInventory().AddItem(item);
            InventoryGrid grid = _scene.Add("ChestGrid", Vector3.zero).AddComponent<InventoryGrid>();
            grid.m_inventory = chest.GetInventory();

            // Drops all 5 onto chest cell (0,0), the same way a drag from the bag does.
            grid.DropItem(_scene.Player.GetInventory(), item, 5, new Vector2i(0, 0));

            // All or nothing: the 5 are either all in the chest or all still in the bag.
            Assert.Equal(accepted ? 5 : 0, chest.GetInventory().CountItems(kind.m_itemData.m_shared.m_name));
            Assert.Equal(accepted ? 0 : 5, _scene.Player.GetInventory().CountItems(kind.m_itemData.m_shared.m_name));
        }

        [Theory]
        [InlineData(15f, 10, 10)]
        [InlineData(25f, 0, 0)]
        public void ASmelterPullsFuelAndOreFromAChestWithin20Metres(float distance, int fuel, int queued)
        {
            Smelter smelter = _scene.Spawn(_zNetScene.GetPrefab("smelter"), new Vector3(50f, 0f, 0f)).GetComponent<Smelter>();
            Container chest = BlacksmithChest(new Vector3(50f + distance, 0f, 0f), StationsScene.Stack(_coal, 30), StationsScene.Stack(_ore, 30));

            EngineHost.RunFrames(1);

            Assert.Equal(fuel, smelter.GetFuel());
            Assert.Equal(queued, smelter.GetQueueSize());
            Assert.Equal(30 - fuel, chest.GetInventory().CountItems("$item_coal"));
            Assert.Equal(30 - queued, chest.GetInventory().CountItems("$item_copperore"));
        }

        [Fact]
        public void AKilnsCoalGoesIntoTheChestInsteadOfTheGround()
        {
            Smelter kiln = _scene.Spawn(_zNetScene.GetPrefab("charcoal_kiln"), new Vector3(50f, 0f, 0f)).GetComponent<Smelter>();
            // A tiny time per product lets the one wood become coal within the two frames run
            // below.
            kiln.m_secPerProduct = 0.01f;
            Container chest = BlacksmithChest(new Vector3(55f, 0f, 0f), StationsScene.Stack(_wood, 1));

            EngineHost.RunFrames(2);

            Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(1, chest.GetInventory().CountItems("$item_coal"));
            // No Coal clone may exist in the world, which shows the product was not dropped as an
            // item.
            Assert.DoesNotContain(ItemDrop.s_instances, d => d != null && d.name == "Coal(Clone)");
        }
    }
}

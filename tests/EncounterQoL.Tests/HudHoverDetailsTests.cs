/*
 * Checks the extra hover text and crosshair colour the plugin gives to whatever the local player
 * looks at, from crops and containers to stations, creatures and vehicles. The constructor starts
 * the network session and a profile on one object, sets the clock far ahead, and starts a Hud with
 * a hover name and a crosshair. Each test builds its object, adds components, activates it and
 * writes network values; Look then runs two frames and reads the hover name. Objects beyond the 5
 * m hover reach need a game camera, whose longer ray still reaches them.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>
    /// The local player (at z -500, facing +z) looks at what a test puts 1.5 m in front of him; the
    /// Hud shows its hover text. The network session and the game's profile are running.
    /// </summary>
    [Collection("Plugin")]
    public sealed class HudHoverDetailsTests : IDisposable
    {
        /// <summary>
        /// The player stands at z −500, so 1.5 m ahead is −498.5.
        /// </summary>
        private static readonly Vector3 Front = new Vector3(0f, 0f, -498.5f);
        private readonly HudWorld _world = new HudWorld();
        private readonly ZNet _net;
        private readonly Hud _hud;

        public HudHoverDetailsTests()
        {
            GameObject go = _world.Add("Session", Vector3.zero);
            _net = go.AddComponent<ZNet>();
            go.AddComponent<Game>().m_playerProfile = new PlayerProfile();
            go.SetActive(true);
            // Far ahead of zero, so a timestamp in the past, such as "fed 10 s ago", is still
            // positive.
            _net.m_netTime = 100000.0;
            _hud = _world.StartHud(hud =>
            {
                // The hover name and crosshair are added in the start callback, before the Hud
                // runs.
                hud.m_hoverName = _world.Rect("HoverName", _world.HudRoot.transform, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
                hud.m_crosshair = _world.Rect("Crosshair", _world.HudRoot.transform, Vector2.zero).gameObject.AddComponent<Image>();
            });
        }

        public void Dispose()
        {
            _world.Dispose();
        }

        /// <summary>A networked object with a 1 m box at the position, components added before it wakes.</summary>
        private GameObject Thing(string name, Vector3 position)
        {
            // Thing does not activate the object; each test adds its components and then calls
            // SetActive(true).
            GameObject go = _world.Add(name, position);
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        private string Look()
        {
            // Two frames let the hover target be picked up and its text written.
            EngineHost.RunFrames(2);
            return _hud.m_hoverName.text;
        }

        private ItemDrop Item(string name, int maxStack)
        {
            // Item prefabs sit 1000 m below, away from every ray, and each one points its drop
            // prefab at itself.
            ItemDrop drop = _world.Add(name, new Vector3(0f, -1000f, 0f)).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            return drop;
        }

        [Fact]
        public void AGrowingPlantTellsWhenItIsReady()
        {
            _world.Add("Ground", Front).AddComponent<Heightmap>().gameObject.SetActive(true);
            GameObject go = Thing("sapling", Front);
            Plant plant = go.AddComponent<Plant>();
            plant.m_name = "Sapling";
            plant.m_growTime = 60f;
            go.SetActive(true);

            string text = Look();

            // A 60 s grow time with no time passed shows "1m 00s"; the crosshair turns yellow, as
            // it does for the untamed wolf below.
            Assert.Equal("Sapling (Healthy)\nReady in: 1m 00s", text);
            Assert.Equal(Color.yellow, _hud.m_crosshair.color);
        }

        [Fact]
        public void APickedPickableCountsDownToItsRespawn()
        {
            GameObject go = Thing("berries", Front);
            Pickable pickable = go.AddComponent<Pickable>();
            pickable.m_overrideName = "Raspberries";
            pickable.m_respawnTimeMinutes = 120f;
            go.SetActive(true);
            Assert.True(pickable.Interact(_world.Player, false, false));
            // A 120 min respawn with 30 min passed since picking leaves 90 min, shown as 1h 30m
            // 00s.
            _net.m_netTime += 1800.0;

            Assert.Equal("Raspberries\nRespawns in: 1h 30m 00s", Look());
        }

        [Fact]
        public void AChestShowsItsSlotsInUseAndItsContentsSummedByName()
        {
            ItemDrop wood = Item("Wood", 30);
            ItemDrop stone = Item("Stone", 50);
            GameObject go = Thing("piece_chest", Front);
            Container chest = go.AddComponent<Container>();
            chest.m_name = "Chest";
            chest.m_width = 8;
            chest.m_height = 4;
            go.SetActive(true);
            // Three stacks fill 3 of the 8 × 4 = 32 slots. The two wood stacks sum to 20 + 30 =
            // 50, and the lines run by name, Stone before Wood.
            chest.GetInventory().AddItem(HudWorld.Stack(wood, 20), new Vector2i(0, 0));
            chest.GetInventory().AddItem(HudWorld.Stack(wood, 30), new Vector2i(1, 0));
            chest.GetInventory().AddItem(HudWorld.Stack(stone, 5), new Vector2i(2, 0));

            Assert.Equal("Chest (3/32)\nStone x5\nWood x50\n[E] Open", Look());
        }

        [Fact]
        public void ACookingStationWithoutFireShowsItsSlotsAndFrozenTimes()
        {
            ItemDrop raw = Item("RawMeat", 20);
            ItemDrop cooked = Item("CookedMeat", 20);
            GameObject go = Thing("piece_cookingstation", Front);
            CookingStation station = go.AddComponent<CookingStation>();
            // Two slots with meat only in slot0 give 1/2 in use.
            station.m_slots = new[] { _world.Add("slot0", Front).transform, _world.Add("slot1", Front).transform };
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = 25f });
            go.SetActive(true);
            station.m_nview.GetZDO().Set("slot0", "RawMeat");
            // 10 s of a 25 s cook are done, leaving 15 s; the times are shown as paused because no
            // fire is lit.
            station.m_nview.GetZDO().Set("slot0_time", 10f);

            Assert.Equal("Cooking station (1/2)\nSlots: 1/2\nPaused: No fire\nRawMeat → CookedMeat — Ready in: 15s", Look());
        }

        [Fact]
        public void ARoofedFermenterShowsWhatItMakesAndWhenItIsReady()
        {
            GameObject roof = _world.Add("Roof", Front + new Vector3(0f, 3f, 0f));
            // A 20 m wide slab 3 m above the fermenter roofs it.
            roof.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
            roof.SetActive(true);
            ItemDrop must = Item("MeadBase", 1);
            ItemDrop mead = Item("Mead", 10);
            GameObject go = Thing("fermenter", Front);
            Fermenter fermenter = go.AddComponent<Fermenter>();
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = must, m_to = mead });
            go.SetActive(true);
            ZDO zdo = fermenter.m_nview.GetZDO();
            zdo.Set(ZDOVars.s_content, "MeadBase".GetStableHashCode());
            // Ten minutes before the end of the fermentation.
            zdo.Set(ZDOVars.s_startTime, _net.GetTime().Ticks - TimeSpan.FromSeconds(fermenter.m_fermentationDuration - 600f).Ticks);

            Assert.Equal("Fermenter (Fermenting)\nFermenting: MeadBase → Mead\nReady in: 10m 00s\nOutput: 4", Look());
        }

        [Fact]
        public void AWetFireShowsItsBurnTimeAndWhyItIsPaused()
        {
            GameObject go = Thing("fire_pit", Front);
            Fireplace fire = go.AddComponent<Fireplace>();
            fire.m_startFuel = 3f;
            // 3 fuel × 5000 s = 15000 s = 4 h 10 m; the wet flag gives the reason for the pause.
            fire.m_secPerFuel = 5000f;
            fire.m_wet = true;
            go.SetActive(true);

            Assert.Equal("Fire (3/10)\nBurn time: 4h 10m\nPaused: Wet", Look());
        }

        [Fact]
        public void ASapCollectorTellsWhenTheNextSapComes()
        {
            // The sap root stands 2 m to the side of the collector.
            GameObject root = _world.Add("YggaShoot", Front + new Vector3(2f, 0f, 0f));
            root.AddComponent<ZNetView>();
            root.AddComponent<ResourceRoot>();
            root.SetActive(true);
            GameObject go = Thing("sapcollector", Front);
            SapCollector collector = go.AddComponent<SapCollector>();
            go.SetActive(true);
            // With 45 stored in the product value, the hover must show 15 s to the next sap.
            collector.m_nview.GetZDO().Set(ZDOVars.s_product, 45f);

            Assert.EndsWith(")\nNext sap: 15s", Look());
        }

        [Fact]
        public void AHiveShowsItsHoneyAndWhenItIsFull()
        {
            _world.Add("Ground", Front).AddComponent<Heightmap>().gameObject.SetActive(true);
            GameObject go = Thing("beehive", Front);
            Beehive hive = go.AddComponent<Beehive>();
            go.SetActive(true);
            // Level 28 of 30 with 40 stored: the next honey comes in 19m 20s and the hive is full
            // in 39m 20s, 20 minutes later, since one more honey is needed after the next.
            hive.m_nview.GetZDO().Set(ZDOVars.s_level, 28);
            hive.m_nview.GetZDO().Set(ZDOVars.s_product, 40f);

            Assert.EndsWith("\nHoney: 28/30\nNext honey: 19m 20s\nFull in: 39m 20s", Look());
        }

        [Fact]
        public void ACartShowsItsHealthAndCargo()
        {
            GameObject go = Thing("Cart", Front);
            go.AddComponent<WearNTear>();
            Vagon cart = go.AddComponent<Vagon>();
            cart.m_name = "Cart";
            GameObject box = _world.Add("Container", Front);
            // The container is a child of the cart, so its 6 × 3 = 18 slots are the cargo; one
            // stack of wood gives 1/18.
            box.transform.SetParent(go.transform, true);
            Container container = box.AddComponent<Container>();
            container.m_width = 6;
            container.m_height = 3;
            go.SetActive(true);
            box.SetActive(true);
            container.GetInventory().AddItem(HudWorld.Stack(Item("Wood", 50), 10));
            // A health value of 50 must show as 50%.
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 50f);

            Assert.StartsWith("Cart\nHealth: 50%\nCargo: 1/18\n", Look());
        }

        [Fact]
        public void ASmelterShowsItsQueueFuelAndOutputTimes()
        {
            ItemDrop ore = Item("CopperOre", 50);
            ItemDrop copper = Item("Copper", 50);
            ItemDrop coal = Item("Coal", 50);
            // The smelter stands 3 m beyond the ore switch, so the ray hits the switch's collider
            // at Front first.
            GameObject go = Thing("smelter", Front + new Vector3(0f, 0f, 3f));
            Smelter smelter = go.AddComponent<Smelter>();
            smelter.m_fuelItem = coal;
            smelter.m_secPerProduct = 30f;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = copper });
            GameObject oreSwitch = _world.Add("add_ore", Front);
            oreSwitch.AddComponent<BoxCollider>();
            smelter.m_addOreSwitch = oreSwitch.AddComponent<Switch>();
            smelter.m_addWoodSwitch = _world.Add("add_wood", Front).AddComponent<Switch>();
            go.SetActive(true);
            oreSwitch.SetActive(true);
            Inventory inventory = _world.Player.GetInventory();
            inventory.AddItem(HudWorld.Stack(ore, 3));
            inventory.AddItem(HudWorld.Stack(coal, 2));
            // Three ore and two coal are fed through the switches, and every call must succeed.
            for (int i = 0; i < 3; i++)
            {
                Assert.True(smelter.m_addOreSwitch.Interact(_world.Player, false, false));
            }
            for (int i = 0; i < 2; i++)
            {
                Assert.True(smelter.m_addWoodSwitch.Interact(_world.Player, false, false));
            }

            // Three ore at 30 s each: 30 s until the next output and 1m 30s until all of it.
            Assert.EndsWith("\nFuel: 2/10\nProcessing: CopperOre → Copper\nNext output: 30s\nAll output: 1m 30s\nFuel needed: 1", Look());
        }

        /// <summary>The camera 1 m behind the eye; its 10 m ray reaches what the 5 m hover ray does not.</summary>
        private GameObject FarThing(string name)
        {
            // The camera stands at z −501 with a distance of 1. A thing at −493 is 7 m from the
            // player, beyond the 5 m reach, but only 8 m from the camera, within its 10 m ray.
            GameObject camera = _world.Add("GameCamera", new Vector3(0f, 0f, -501f));
            camera.AddComponent<GameCamera>().m_distance = 1f;
            camera.SetActive(true);
            return Thing(name, new Vector3(0f, 0f, -493f));
        }

        [Fact]
        public void AWildCreatureBeyondReachShowsItsTamingTime()
        {
            GameObject go = FarThing("Wolf");
            go.AddComponent<Character>().m_name = "Wolf";
            Tameable tameable = go.AddComponent<Tameable>();
            go.SetActive(true);
            // Fed just now with 600 s left, so the hover shows 10m 00s and the crosshair is
            // yellow.
            tameable.m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, _net.GetTime().Ticks);
            tameable.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 600f);

            Assert.Equal("Wolf (Taming)\nTaming remaining: 10m 00s", Look());
            Assert.Equal(Color.yellow, _hud.m_crosshair.color);
        }

        [Fact]
        public void ATameShowsWhenItGetsHungryAndItsLovePoints()
        {
            GameObject go = Thing("Wolf", Front);
            Character wolf = go.AddComponent<Character>();
            wolf.m_name = "Wolf";
            wolf.m_tamed = true;
            Tameable tameable = go.AddComponent<Tameable>();
            go.AddComponent<Procreation>();
            go.SetActive(true);
            ZDO zdo = tameable.m_nview.GetZDO();
            // Fed 10 s ago; the hover must report 20 s until hunger and 2 of 4 love points.
            zdo.Set(ZDOVars.s_tameLastFeeding, _net.GetTime().Ticks - TimeSpan.FromSeconds(10).Ticks);
            zdo.Set(ZDOVars.s_lovePoints, 2);

            Assert.EndsWith(" Follow/Stay\nHungry in: 20s\nBreeding: 2 / 4 love points", Look());
        }

        [Fact]
        public void AYoungCreatureWithinReachAndBeyondShowsWhenItGrowsUp()
        {
            GameObject go = FarThing("Wolf cub");
            // The cub starts within reach at Front and then moves to −493, out of hover reach;
            // both positions must give the same text.
            go.transform.position = Front;
            go.AddComponent<Character>().m_name = "Wolf cub";
            go.AddComponent<Growup>().m_growTime = 60f;
            go.SetActive(true);

            Assert.Equal("Wolf cub\nAdult in: 1m 00s", Look());
            go.transform.position = new Vector3(0f, 0f, -493f);
            Assert.Equal("Wolf cub\nAdult in: 1m 00s", Look());
        }

        [Fact]
        public void AShipBeyondReachShowsItsNameHealthAndCargo()
        {
            GameObject go = FarThing("Karve");
            go.AddComponent<Piece>().m_name = "Karve";
            go.AddComponent<WearNTear>();
            go.AddComponent<Ship>();
            GameObject box = _world.Add("Container", go.transform.position);
            box.transform.SetParent(go.transform, true);
            Container container = box.AddComponent<Container>();
            container.m_width = 6;
            container.m_height = 3;
            go.SetActive(true);
            box.SetActive(true);
            container.GetInventory().AddItem(HudWorld.Stack(Item("Wood", 50), 10));
            // Health 80 shows as 80%, and one stack in the child container's 18 slots gives 1/18.
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 80f);

            Assert.Equal("Karve\nHealth: 80%\nCargo: 1/18", Look());
        }
    }
}

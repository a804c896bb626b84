/*
 * Checks the Extra Slots feature, whose special cells lie below the five visible bag rows, eight
 * to a row. Index 0 takes any item, 6 takes trophies, 8 ammo, 11 food, 18 the worn helmet, and 14
 * and 22 worn utilities. SlotsScene wraps Scene with a local player and helpers that make items,
 * place them at cells, pick them up from the ground, open the inventory screen and build the HUD.
 * xUnit builds a new SlotsExtraSlotsTests, and so a new scene, for each test, and Dispose tears it
 * down. Tests act through clicks, key presses, equipping, death and reloading, or setting changes,
 * then check cells, worn items, stacks and log lines.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>
    /// A local player (8 x 4 bag) for the slot tests, with the inventory screen and the HUD (its
    /// root and hotbar) made on demand. With the default layout the bag shows 5 rows and special
    /// cell i sits at (i % 8, 5 + i / 8). Dispose destroys what it made, resets the statics and
    /// puts changed settings back.
    /// </summary>
    internal sealed class SlotsScene : Scene
    {
        public readonly Player Player;
        /// <summary>
        /// Gui, Hud and Bar stay null until OpenInventory or StartHud builds them.
        /// </summary>
        public InventoryGui Gui;
        public Hud Hud;
        public HotkeyBar Bar;

        public SlotsScene()
            : base(false)
        {
            Player = AddLocalPlayer(Vector3.zero, false, false);
        }

        public Inventory Bag
        {
            get { return Player.GetInventory(); }
        }

        public static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, int stack = 1, int maxStack = 1)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            // The "$item_" prefix matters: Registered strips its six characters to name the
            // prefab.
            item.m_shared.m_name = "$item_" + name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_maxStackSize = maxStack;
            item.m_shared.m_equipDuration = 0f;
            // Every item gets a plain 4 x 4 sprite, so grid and HUD elements have an icon to draw.
            // The HUD test compares against it.
            item.m_shared.m_icons = new[] { Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), Vector2.zero) };
            item.m_stack = stack;
            return item;
        }

        /// <summary>Places the item at a cell of the bag and returns the bag's copy.</summary>
        public ItemDrop.ItemData Put(ItemDrop.ItemData item, int x, int y)
        {
            // The exact cell is required. A taken or invalid cell fails the test at once, not
            // later with a confusing position.
            Assert.True(Bag.AddItem(item, item.m_stack, x, y, false));
            // Callers reassign their item from this return value, so later checks use the object
            // the bag holds.
            return Bag.GetItemAt(x, y);
        }

        /// <summary>The cell of special index i, as (x, y).</summary>
        public static (int, int) Special(int index)
        {
            // Eight cells per row, starting at row 5. For example, 0 maps to (0, 5), 8 to (0, 6),
            // 9 to (1, 6) and 18 to (2, 7). With two extra rows set, everything moves down one
            // row, which is why the load test sees the helmet at (2, 8).
            return (index % 8, 5 + index / 8);
        }

        public static (int, int) Cell(ItemDrop.ItemData item)
        {
            return (item.m_gridPos.x, item.m_gridPos.y);
        }

        /// <summary>The player picks up the item lying in front of them.</summary>
        public void PickUp(ItemDrop.ItemData item)
        {
            GameObject go = Add("drop");
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData = item;
            // The drop is activated before Interact, so the pickup runs on a live object, the way
            // a real pickup would.
            go.SetActive(true);
            drop.Interact(Player, false, false);
        }

        /// <summary>Makes the inventory screen and opens it with Tab.</summary>
        public InventoryGui OpenInventory()
        {
            GameObject go = Add("InventoryGui");
            Gui = go.AddComponent<InventoryGui>();
            go.SetActive(true);
            // Tab opens the screen like a player would. The assertion fails early if the screen
            // did not open, before any click is tried.
            Input.PressKey(KeyCode.Tab);
            EngineHost.RunFrames(1);
            Assert.True(InventoryGui.IsVisible());
            return Gui;
        }

        /// <summary>A left click on a cell of the player grid.</summary>
        public void Click((int x, int y) cell)
        {
            // Clicks call the cell button's OnPointerClick with no event data. Two clicks in a
            // row, on the source cell then the target, act as a drag.
            Gui.m_playerGrid.m_elements.First(e => e.Position.x == cell.x && e.Position.y == cell.y).m_button.OnPointerClick(null);
        }

        /// <summary>The HUD: a 1920 x 1080 root (measured from its bottom-left corner) and the hotbar.</summary>
        public Hud StartHud()
        {
            GameObject bar = Add("ActionBar");
            Bar = bar.AddComponent<HotkeyBar>();
            bar.SetActive(true);
            // The hotbar's element prefab is tracked, so Dispose destroys it with everything else.
            Track(Bar.m_elementPrefab);
            GameObject go = Add("Hud");
            Hud = go.AddComponent<Hud>();
            RectTransform root = new GameObject("HudRoot", typeof(RectTransform)).GetComponent<RectTransform>();
            Track(root.gameObject);
            // A zero pivot measures the HUD root from its bottom-left corner.
            root.pivot = Vector2.zero;
            root.sizeDelta = new Vector2(1920f, 1080f);
            Hud.m_rootObject = root.gameObject;
            Hud.m_actionBarRoot = bar;
            go.SetActive(true);
            // One frame lets the HUD and hotbar start up before tests look for their elements.
            EngineHost.RunFrames(1);
            return Hud;
        }

        public static string Text(Transform root, string path)
        {
            Transform found = root.Find(path);
            // Returns null for a path that is missing or inactive in the hierarchy, so an
            // assertion can tell hidden text from a different string.
            return found != null && found.gameObject.activeInHierarchy ? found.GetComponent<TMP_Text>().text : null;
        }
    }

    [Collection("Plugin")]
    public sealed class SlotsExtraSlotsTests : IDisposable
    {
        private readonly SlotsScene _scene = new SlotsScene();
        private readonly PluginFixture _plugin;

        public SlotsExtraSlotsTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        public void Dispose()
        {
            _scene.Dispose();
            // Cleared because the load test creates an ObjectDB, and a stale instance would
            // otherwise outlive its destroyed object.
            ObjectDB.instance = null;
        }

        [Fact]
        public void PickedUpHelmetGoesToTheBagAndMovesToTheHeadCellWhenWorn()
        {
            _scene.PickUp(SlotsScene.Item("helmet", ItemDrop.ItemData.ItemType.Helmet));
            ItemDrop.ItemData helmet = _scene.Bag.GetAllItems().Single();
            // Armour fills the bag from its last visible row up.
            Assert.Equal((0, 4), SlotsScene.Cell(helmet));

            _scene.Player.UseItem(_scene.Bag, helmet, true);

            Assert.Same(helmet, _scene.Player.m_helmetItem);
            // Wearing the helmet moves it from (0, 4) to special index 18, which is (2, 7).
            Assert.Equal(SlotsScene.Special(18), SlotsScene.Cell(helmet));
        }

        [Fact]
        public void PickupsStackIntoTheAmmoCellFirstAndWeaponsGoToTheHotbarRow()
        {
            // One arrow stack sits in an ordinary cell at (0, 1) and another in the first ammo
            // cell, index 8 at (0, 6).
            ItemDrop.ItemData bagArrows = _scene.Put(SlotsScene.Item("arrow", ItemDrop.ItemData.ItemType.Ammo, 10, 100), 0, 1);
            (int x, int y) ammo = SlotsScene.Special(8);
            ItemDrop.ItemData cellArrows = _scene.Put(SlotsScene.Item("arrow", ItemDrop.ItemData.ItemType.Ammo, 10, 100), ammo.x, ammo.y);

            _scene.PickUp(SlotsScene.Item("arrow", ItemDrop.ItemData.ItemType.Ammo, 5, 100));
            _scene.PickUp(SlotsScene.Item("axe", ItemDrop.ItemData.ItemType.Tool));

            // The 5 picked-up arrows join the ammo cell's stack (10 plus 5 gives 15), while the
            // bag's stack stays at 10.
            Assert.Equal(15, cellArrows.m_stack);
            Assert.Equal(10, bagArrows.m_stack);
            // The picked-up axe lands at (0, 0), the hotbar row, not in the first free cell
            // elsewhere.
            Assert.Equal((0, 0), SlotsScene.Cell(_scene.Bag.GetAllItems().Single(i => i.m_shared.m_name == "$item_axe")));
        }

        [Theory]
        [InlineData(ItemDrop.ItemData.ItemType.Ammo, 8, true)]
        [InlineData(ItemDrop.ItemData.ItemType.Material, 8, false)]
        [InlineData(ItemDrop.ItemData.ItemType.Consumable, 11, true)]
        [InlineData(ItemDrop.ItemData.ItemType.Material, 11, false)]
        [InlineData(ItemDrop.ItemData.ItemType.Trophy, 6, true)]
        [InlineData(ItemDrop.ItemData.ItemType.Material, 6, false)]
        [InlineData(ItemDrop.ItemData.ItemType.Material, 0, true)]
        [InlineData(ItemDrop.ItemData.ItemType.Legs, 19, false)]
        public void DraggedItemLandsOnASpecialCellOnlyOfItsKind(ItemDrop.ItemData.ItemType type, int index, bool accepted)
        {
            ItemDrop.ItemData item = SlotsScene.Item("thing", type);
            // A food value is set on every item, so the consumable case counts as food. The other
            // types carry it too but stay refused or accepted by their own type.
            item.m_shared.m_food = 10f;
            item = _scene.Put(item, 0, 1);
            _scene.OpenInventory();

            _scene.Click((0, 1));
            // The item is dragged from (0, 1) to the special cell. On a refused drop it is
            // expected to stay at (0, 1), while index 0 accepts even a material.
            _scene.Click(SlotsScene.Special(index));

            Assert.Equal(accepted ? SlotsScene.Special(index) : (0, 1), SlotsScene.Cell(item));
        }

        [Fact]
        public void ArmourDraggedOntoItsCellIsWornAndDraggedOutIsTakenOff()
        {
            ItemDrop.ItemData helmet = _scene.Put(SlotsScene.Item("helmet", ItemDrop.ItemData.ItemType.Helmet), 1, 1);
            _scene.OpenInventory();

            _scene.Click((1, 1));
            // Dropping the helmet on index 18 equips it. Dragging it back out to (3, 2) unequips
            // it and clears its equipped flag.
            _scene.Click(SlotsScene.Special(18));
            Assert.Same(helmet, _scene.Player.m_helmetItem);

            _scene.Click(SlotsScene.Special(18));
            _scene.Click((3, 2));
            Assert.Equal((3, 2), SlotsScene.Cell(helmet));
            Assert.Null(_scene.Player.m_helmetItem);
            Assert.False(helmet.m_equipped);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FewerAmmoSlotsMoveTheDisplacedArrowsOrAreRefusedWhenNothingIsFree(bool bagFull)
        {
            (int x, int y) third = SlotsScene.Special(9);
            // The arrows sit on special index 9, (1, 6), which lies beyond a single ammo slot.
            ItemDrop.ItemData arrows = _scene.Put(SlotsScene.Item("arrow", ItemDrop.ItemData.ItemType.Ammo, 10, 100), third.x, third.y);
            if (bagFull)
            {
                // Every cell an evicted item may take: the 5 visible rows, the quick cells and the first ammo cell.
                for (int y = 0; y < 5; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        _scene.Put(SlotsScene.Item("stone", ItemDrop.ItemData.ItemType.Material), x, y);
                    }
                }
                for (int i = 0; i < 6; i++)
                {
                    _scene.Put(SlotsScene.Item("stone", ItemDrop.ItemData.ItemType.Material), i, 5);
                }
                (int x, int y) first = SlotsScene.Special(8);
                // A one-arrow stack fills index 8, the one ammo cell that is kept, so the evicted
                // arrows cannot stack there either.
                _scene.Put(SlotsScene.Item("arrow", ItemDrop.ItemData.ItemType.Ammo, 1, 100), first.x, first.y);
            }
            ConfigEntry<int> setting = _scene.Setting<int>("Extra Slots - Layout", "Ammo Slot Count");
            int logStart = _plugin.Log.Count;

            // Cutting the ammo slot count to 1 either moves the displaced arrows or is refused
            // outright.
            setting.Value = 1;

            string[] logged = _plugin.Log.Skip(logStart).Select(e => e.Data.ToString()).ToArray();
            if (bagFull)
            {
                Assert.Contains("Ammo Slot count reduction refused: no safe location for every removed slot item.", logged);
                // When refused, the setting goes back to 3, the arrows stay at (1, 6), and the
                // refusal is logged.
                Assert.Equal(3, setting.Value);
                Assert.Equal(third, SlotsScene.Cell(arrows));
            }
            else
            {
                Assert.Equal(1, setting.Value);
                // When there is room, the displaced arrows go to (0, 0), the first free cell of
                // the bag.
                Assert.Equal((0, 0), SlotsScene.Cell(arrows));
            }
        }

        [Fact]
        public void HotkeysUseTheQuickCellEatFromTheFoodCellAndEquipFromTheAmmoCell()
        {
            ItemDrop.ItemData berries = SlotsScene.Item("berries", ItemDrop.ItemData.ItemType.Consumable, 3, 20);
            berries.m_shared.m_food = 10f;
            berries.m_shared.m_foodBurnTime = 600f;
            ItemDrop.ItemData mushroom = SlotsScene.Item("mushroom", ItemDrop.ItemData.ItemType.Consumable, 3, 20);
            mushroom.m_shared.m_food = 15f;
            mushroom.m_shared.m_foodBurnTime = 600f;
            (int x, int y) quick = SlotsScene.Special(0);
            (int x, int y) food = SlotsScene.Special(11);
            (int x, int y) ammo = SlotsScene.Special(8);
            berries = _scene.Put(berries, quick.x, quick.y);
            mushroom = _scene.Put(mushroom, food.x, food.y);
            ItemDrop.ItemData arrows = _scene.Put(SlotsScene.Item("arrow", ItemDrop.ItemData.ItemType.Ammo, 10, 100), ammo.x, ammo.y);
            _scene.StartHud();

            // Alt+1 uses the quick cell (index 0), Keypad1 eats from the food cell (index 11), and
            // Keypad4 equips from the ammo cell (index 8). These are the same bindings the HUD
            // test reads.
            SlotsScene.Press(KeyCode.Alpha1, KeyCode.LeftAlt);
            SlotsScene.Press(KeyCode.Keypad1);
            SlotsScene.Press(KeyCode.Keypad4);

            // Foods are listed in eating order, berries then mushroom, and each stack drops from 3
            // to 2.
            Assert.Equal(new[] { "$item_berries", "$item_mushroom" }, _scene.Player.m_foods.Select(f => f.m_item.m_shared.m_name));
            Assert.Equal(2, berries.m_stack);
            Assert.Equal(2, mushroom.m_stack);
            Assert.Same(arrows, _scene.Player.m_ammoItem);
        }

        [Fact]
        public void ASecondUtilityIsWornInAnExtraCellAndCountsForWeightAndSet()
        {
            ItemDrop.ItemData belt = SlotsScene.Item("belt", ItemDrop.ItemData.ItemType.Utility);
            ItemDrop.ItemData ring = SlotsScene.Item("ring", ItemDrop.ItemData.ItemType.Utility);
            belt.m_shared.m_weight = 2f;
            ring.m_shared.m_weight = 3f;
            belt.m_shared.m_setName = "rune";
            ring.m_shared.m_setName = "rune";
            belt = _scene.Put(belt, 0, 1);
            ring = _scene.Put(ring, 1, 1);

            _scene.Player.UseItem(_scene.Bag, belt, true);
            _scene.Player.UseItem(_scene.Bag, ring, true);

            // The first utility worn becomes m_utilityItem at index 22, (6, 7). The second goes to
            // index 14, (6, 6), and still counts as equipped.
            Assert.Equal(SlotsScene.Special(22), SlotsScene.Cell(belt));
            Assert.Equal(SlotsScene.Special(14), SlotsScene.Cell(ring));
            Assert.Same(belt, _scene.Player.m_utilityItem);
            Assert.True(_scene.Player.IsItemEquiped(ring));
            // Both utilities count: their weights sum to 2 + 3 = 5, and both add to the "rune" set
            // count of 2.
            Assert.Equal(5f, _scene.Player.GetEquipmentWeight());
            Assert.Equal(2, _scene.Player.GetSetCount("rune"));
        }

        [Fact]
        public void WornItemsAreWornAgainAfterTakingAllFromTheGrave()
        {
            // A session id, a ZNet and a ZNetScene are set up before the death, so the grave can
            // be spawned as a networked object.
            ZDOMan.SetSessionID(1L);
            GameObject net = _scene.Add("ZNet");
            net.AddComponent<ZNet>();
            net.AddComponent<ZNetScene>();
            net.SetActive(true);
            GameObject prefabs = _scene.Add("Prefabs");
            GameObject grave = new GameObject("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
            grave.transform.SetParent(prefabs.transform, false);
            // The grave template has the ZNetView, Container and TombStone components and becomes
            // the player's tombstone prefab.
            _scene.Player.m_tombstone = grave;
            _scene.Player.EquipItem(_scene.Put(SlotsScene.Item("helmet", ItemDrop.ItemData.ItemType.Helmet), 1, 1));
            _scene.Player.EquipItem(_scene.Put(SlotsScene.Item("axe", ItemDrop.ItemData.ItemType.Tool), 0, 0));
            _scene.Put(SlotsScene.Item("wood", ItemDrop.ItemData.ItemType.Material), 2, 2);

            _scene.Player.OnDeath();
            // Prefabs is never activated here, so the template stays inactive. FindObjectsByType
            // skips inactive objects by default, so Single finds only the spawned grave.
            Container container = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single().GetComponent<Container>();
            _scene.Track(container.gameObject);
            // Death moves everything into the grave, so the bag must be empty before TakeAll.
            Assert.Equal(0, _scene.Bag.NrOfItems());
            _scene.Player.OnSpawned(false);
            // The player respawns before taking the items back. Three frames then let the worn
            // items be equipped again.
            container.TakeAll(_scene.Player);
            EngineHost.RunFrames(3);

            ItemDrop.ItemData helmet = _scene.Bag.GetAllItems().Single(i => i.m_shared.m_name == "$item_helmet");
            Assert.Same(helmet, _scene.Player.m_helmetItem);
            Assert.Equal(SlotsScene.Special(18), SlotsScene.Cell(helmet));
            // The helmet is worn again at index 18 and the axe back in the right hand at (0, 0),
            // while the wood, never worn, stays unequipped.
            Assert.Same(_scene.Bag.GetItemAt(0, 0), _scene.Player.m_rightItem);
            Assert.False(_scene.Bag.GetItemAt(2, 2).m_equipped);
        }

        [Fact]
        public void CharacterSavedWithTwoExtraRowsLoadsIntoTheConfiguredOneRowWithItsCellsKept()
        {
            ObjectDB db = _scene.Add("ObjectDB").AddComponent<ObjectDB>();
            db.gameObject.SetActive(true);
            ConfigEntry<int> rows = _scene.Setting<int>("Extra Slots - Layout", "Additional Inventory Rows");
            // Saved with two extra rows, every special cell lies one row lower: the helmet at (2,
            // 8) and the arrows at (1, 7), which is index 9.
            rows.Value = 2;
            ItemDrop.ItemData helmet = Registered(db, SlotsScene.Item("helmet", ItemDrop.ItemData.ItemType.Helmet));
            ItemDrop.ItemData arrows = Registered(db, SlotsScene.Item("arrow", ItemDrop.ItemData.ItemType.Ammo, 10, 100));
            _scene.Player.EquipItem(_scene.Put(helmet, 1, 1));
            _scene.Put(arrows, 1, 7);
            Assert.Equal((2, 8), SlotsScene.Cell(_scene.Player.m_helmetItem));
            ZPackage saved = new ZPackage();
            _scene.Player.Save(saved);
            UnityEngine.Object.DestroyImmediate(_scene.Player.gameObject);

            // Reloaded with one extra row, the helmet is expected back at index 18, (2, 7), and
            // the arrows at index 9, (1, 6). Each item keeps its special index, not its raw row.
            rows.Value = 1;
            GameObject go = _scene.Add("Player");
            Player player = go.AddComponent<Player>();
            go.SetActive(true);
            player.SetLocalPlayer();
            // Loads from a new package over the saved bytes, so the read starts at the beginning
            // of the data.
            player.Load(new ZPackage(saved.GetArray()));

            Assert.Equal(SlotsScene.Special(18), SlotsScene.Cell(player.m_helmetItem));
            Assert.Equal(SlotsScene.Special(9), SlotsScene.Cell(player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_arrow")));
        }

        /// <summary>Registers an item prefab in the database, as a save names its items by prefab.</summary>
        private ItemDrop.ItemData Registered(ObjectDB db, ItemDrop.ItemData item)
        {
            // Drops the six-character "$item_" prefix, so "$item_helmet" gives a prefab named
            // "helmet".
            GameObject prefab = _scene.Add(item.m_shared.m_name.Substring(6));
            prefab.AddComponent<ItemDrop>().m_itemData = item;
            item.m_dropPrefab = prefab;
            db.m_items.Add(prefab);
            // Rebuilds the database's lookups, so loading a save can find the newly added prefab.
            db.UpdateRegisters();
            return item;
        }

        [Fact]
        public void InventoryScreenCaptionsTheCellsAndHudShowsTheQuickAmmoAndFoodBars()
        {
            (int x, int y) ammo = SlotsScene.Special(8);
            ItemDrop.ItemData arrows = _scene.Put(SlotsScene.Item("arrow", ItemDrop.ItemData.ItemType.Ammo, 37, 100), ammo.x, ammo.y);
            _scene.StartHud();
            _scene.OpenInventory();

            Transform head = Element(SlotsScene.Special(18));
            // Beside the 8 cells of 70 of each visible row.
            Assert.True(((RectTransform)head).anchoredPosition.x >= 8 * 70f);
            Assert.Equal("Head", SlotsScene.Text(head, "binding"));
            // An empty special cell (index 9) shows its placeholder. The filled ammo cell has no
            // placeholder child at all.
            Assert.True(Element(SlotsScene.Special(9)).Find("EncounterQoL_SlotPlaceholder").gameObject.activeSelf);
            Assert.Null(Element(ammo).Find("EncounterQoL_SlotPlaceholder"));

            Transform bars = _scene.Hud.m_rootObject.transform.Find("EncounterQoL_ExtraSlotsHud");
            // The HUD bars show each binding, the ammo count of 37 and the arrow's own icon
            // sprite, found by child path under the HUD root.
            Assert.Equal("Alt+1", SlotsScene.Text(bars, "EncounterQoL_QuickHotbar/Quick 1/binding"));
            Assert.Equal("Keypad4", SlotsScene.Text(bars, "EncounterQoL_AmmoHotbar/Ammo 1/binding"));
            Assert.Equal("37", SlotsScene.Text(bars, "EncounterQoL_AmmoHotbar/Ammo 1/amount"));
            Assert.Same(arrows.GetIcon(), bars.Find("EncounterQoL_AmmoHotbar/Ammo 1/icon").GetComponent<UnityEngine.UI.Image>().sprite);
            Assert.Equal("Keypad1", SlotsScene.Text(bars, "EncounterQoL_FoodHotbar/Food 1/binding"));
        }

        private Transform Element((int x, int y) cell)
        {
            return _scene.Gui.m_playerGrid.m_elements.First(e => e.Position.x == cell.x && e.Position.y == cell.y).transform;
        }
    }
}

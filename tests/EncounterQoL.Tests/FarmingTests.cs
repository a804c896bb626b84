/*
 * Builds a small farm for the farming and building tests and checks four things: crops growing
 * outside their biome, stumps regrowing into trees, terrain tools with a cycled radius, and
 * seasonal recipes after a character load. FarmingScene takes a snapshot of every GameObject
 * before it creates anything. It then adds the network session, the message HUD, a ground block
 * and a local player whose eye looks at a fixed ground point. On Dispose it destroys only the root
 * objects made since that snapshot. Tests move the network clock by hand and run frames so
 * time-based logic sees the jump. Each test class disposes the scene first and then resets the
 * module statics its key presses changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EncounterQoL.Tests
{
    /// <summary>
    /// A small farm for the farming and building tests: the network session, a meadow ground block
    /// (a heightmap under a 64 m box whose top is at y = 0), a local player at the origin whose eye
    /// looks down at the ground 2 m ahead, and the message HUD. Dispose destroys what it made and
    /// resets the statics it set.
    /// </summary>
    internal sealed class FarmingScene : Scene
    {
        /// <summary>
        /// C# runs field initializers before the base constructor, so the snapshot is taken before
        /// Scene or this constructor adds anything; every object made later is missing from it and
        /// is destroyed by Dispose.
        /// </summary>
        private readonly HashSet<GameObject> _before = new HashSet<GameObject>(Resources.FindObjectsOfTypeAll<GameObject>());
        public readonly ZNet Net;
        public readonly Heightmap Ground;
        public readonly Player Player;
        public readonly MessageHud Messages;

        public FarmingScene()
            : base(true)
        {
            Net = Activate(Add("ZNet", Vector3.zero)).AddComponent<ZNet>();
            // A nonzero start lets tests move the clock forward by set amounts, such as 120 s past
            // a 60 s grow time.
            Net.m_netTime = 1000.0;
            Messages = Activate(Add("MessageHud", Vector3.zero)).AddComponent<MessageHud>();
            // A 1 m high box centred at y −0.5 puts its top at y 0 across 64 m, with the heightmap
            // on the same object.
            GameObject ground = Add("Ground", new Vector3(0f, -0.5f, 0f));
            ground.AddComponent<BoxCollider>().size = new Vector3(64f, 1f, 64f);
            Ground = ground.AddComponent<Heightmap>();
            Activate(ground);
            // The character has seen the welcome, which turns this setting off; Dispose puts it back.
            Setting("Help & Welcome", "Show Welcome On Login");
            Player = AddLocalPlayer(Vector3.zero, true, true);
            GameObject eye = new GameObject("Eye");
            eye.transform.SetParent(Player.transform, false);
            eye.transform.position = new Vector3(0f, 2f, 0f);
            // From (0, 2, 0) along (0, −1, 1) the eye's ray drops 2 m over 2 m of z, so it meets
            // the ground at (0, 0, 2), where the grid tests expect the root cell.
            eye.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -1f, 1f));
            Player.m_eye = eye.transform;
        }

        /// <summary>An item prefab that stacks to 100.</summary>
        public ItemDrop Item(string prefabName, string sharedName)
        {
            return Item(prefabName, sharedName, 100);
        }

        public ItemDrop.ItemData Give(ItemDrop prefab, int amount)
        {
            // Makes a stack of the prefab's item, puts it in the player's inventory and returns
            // that stack.
            ItemDrop.ItemData item = Stack(prefab, amount);
            Player.GetInventory().AddItem(item);
            return item;
        }

        /// <summary>A tool (hammer, hoe, cultivator) with its build table, equipped in the right hand.</summary>
        public ItemDrop.ItemData Equip(string sharedName, params GameObject[] pieces)
        {
            // Each tool gets its own piece-table prefab named after the tool, so the cultivator
            // and the hoe keep separate tables.
            PieceTable table = Prefab(sharedName + "_pieces").AddComponent<PieceTable>();
            table.m_pieces.AddRange(pieces);
            ItemDrop.ItemData tool = new ItemDrop.ItemData();
            tool.m_shared.m_name = sharedName;
            tool.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            tool.m_shared.m_buildPieces = table;
            tool.m_shared.m_useDurability = true;
            // Five stamina per use, the cost the grid tests expect to be paid once per plant;
            // durability is on so each use can wear the tool.
            tool.m_shared.m_attack.m_attackStamina = 5f;
            Player.GetInventory().AddItem(tool);
            Player.EquipItem(tool);
            return tool;
        }

        /// <summary>Puts a module's private static back to a value (teardown only).</summary>
        public static void ResetStatic(string module, string field, object value)
        {
            // throwOnError true makes a wrong module name fail at once; with a wrong field name
            // GetField returns null and SetValue throws. The boxed value must fit the field, e.g.
            // an int for _rows.
            Type type = Type.GetType("EncounterQoL.Modules." + module + ", EncounterQoL", true);
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        public string LastMessage
        {
            // Null when no message has been shown yet, otherwise the newest one.
            get { return Messages.m_messages.Count > 0 ? Messages.m_messages[Messages.m_messages.Count - 1] : null; }
        }

        /// <summary>Holds the keys, taps the last one, and runs a frame.</summary>
        public void Press(params KeyCode[] keys)
        {
            // The last key is tapped and the keys before it are held, so Press(RightControl, C)
            // holds RightControl and taps C; a single key is only tapped.
            Scene.Press(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public override void Dispose()
        {
            // Everything made since the scene began (ghosts, placed pieces, spawned trees too).
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Only roots are destroyed, since that takes their children with them; the null
                // check skips children already destroyed with an earlier root, which Unity
                // compares equal to null.
                if (go != null && go.transform.parent == null && !_before.Contains(go))
                {
                    Object.DestroyImmediate(go);
                }
            }
            // Then, with no player or keys, a frame without the network session ends the world
            // session the HUD windows track.
            base.Dispose();
        }
    }

    /// <summary>Crops in any biome, stump regrowth, terrain radius and year-round seasonal items.</summary>
    [Collection("Plugin")]
    public sealed class FarmingTests : IDisposable
    {
        /// <summary>
        /// A fresh scene per test instance; its Dispose runs before the statics are reset.
        /// </summary>
        private readonly FarmingScene _scene = new FarmingScene();

        public void Dispose()
        {
            _scene.Dispose();
            // The radius multiplier goes back to 1 and the remembered right-hand item is cleared,
            // since the LeftControl presses in these tests cycle the multiplier.
            FarmingScene.ResetStatic("TerrainRadiusModule", "_radiusMultiplier", 1);
            FarmingScene.ResetStatic("TerrainRadiusModule", "_lastRightItem", null);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnyBiomeCrops_APlantOutsideItsBiomeGrowsWhileTheSettingIsOn(bool anyBiome)
        {
            // Runs with the setting on and off; the ground is swamp while the plant records
            // meadows, so the plant stands outside its biome.
            _scene.Setting<bool>("Farming", "Grow Crops In Any Biome").Value = anyBiome;
            _scene.Ground.m_biome = Heightmap.Biome.Swamp;
            GameObject grown = _scene.Prefab("Pickable_Turnip");
            grown.AddComponent<Pickable>();
            GameObject sapling = _scene.Prefab("sapling_turnip");
            sapling.AddComponent<ZNetView>();
            Plant prefab = sapling.AddComponent<Plant>();
            prefab.m_growTime = 60f;
            prefab.m_grownPrefabs = new[] { grown };
            Plant plant = _scene.Spawn(sapling, new Vector3(5f, 0f, 5f)).GetComponent<Plant>();
            EngineHost.RunFrames(1);
            Assert.Equal(Heightmap.Biome.Meadows, plant.m_biome);

            // 120 s is twice the 60 s grow time, and the two frames let the plant act on it.
            _scene.Net.m_netTime += 120.0;
            EngineHost.RunFrames(2);

            // Unity's == reports a destroyed plant as null. With the setting on, the sapling was
            // replaced by one turnip pickable; with it off, the sapling is still there and no
            // pickable exists.
            Assert.Equal(anyBiome, plant == null);
            Assert.Equal(anyBiome ? 1 : 0, Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Length);
        }

        /// <summary>A tree whose stump (scaled 1.3) is a registered prefab with a hover text.</summary>
        private TreeBase Tree()
        {
            GameObject stump = _scene.Prefab("Beech_Stub");
            // The stump's 1.3 scale is what the regrown tree must carry.
            stump.transform.localScale = Vector3.one * 1.3f;
            stump.AddComponent<ZNetView>();
            stump.AddComponent<HoverText>().m_text = "Stump";
            GameObject tree = _scene.Prefab("Beech1");
            tree.AddComponent<ZNetView>();
            tree.AddComponent<TreeBase>().m_stubPrefab = stump;
            // Both prefabs go into a ZNetScene prefab list so they can be spawned by prefab.
            ZNetScene netScene = _scene.Add("ZNetScene", Vector3.zero).AddComponent<ZNetScene>();
            netScene.m_prefabs.Add(stump);
            netScene.m_prefabs.Add(tree);
            FarmingScene.Activate(netScene.gameObject);
            return _scene.Spawn(tree, new Vector3(4f, 0f, 4f)).GetComponent<TreeBase>();
        }

        private static HoverText Stump()
        {
            // Null when no stump exists; it throws if more than one does.
            return Object.FindObjectsByType<HoverText>(FindObjectsSortMode.None).SingleOrDefault();
        }

        [Fact]
        public void StumpRegrowth_AFelledTreeGrowsBackFromItsStumpAfterFiveMinutes()
        {
            // SpawnLog fells the tree and leaves its stump, and one frame later the stump's hover
            // must show a countdown.
            Tree().SpawnLog(Vector3.forward);
            EngineHost.RunFrames(1);
            Assert.StartsWith("Stump\nRegrows in: ", Stump().GetHoverText());

            // The full five minutes (300 s) pass; the 60 frames give the regrowth check time to
            // run.
            _scene.Net.m_netTime += 300.0;
            EngineHost.RunFrames(60);

            Assert.Null(Stump());
            TreeBase regrown = Assert.Single(Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None));
            // The new tree stands where the tree was felled and takes the stump's 1.3 scale.
            Assert.Equal(new Vector3(4f, 0f, 4f), regrown.transform.position);
            Assert.Equal(Vector3.one * 1.3f, regrown.transform.localScale);
        }

        [Fact]
        public void StumpRegrowth_HoverCountsDownTheConfiguredTime()
        {
            // One minute: after 30 s on the clock, 60 − 30 = 30 s remain. No frame runs; the hover
            // text is read straight after the clock moves.
            _scene.Setting<int>("Stump Regrowth", "Stump Regrowth Time (1-60 min)").Value = 1;
            Tree().SpawnLog(Vector3.forward);

            _scene.Net.m_netTime += 30.0;

            Assert.Equal("Stump\nRegrows in: 30s", Stump().GetHoverText());
        }

        [Fact]
        public void StumpRegrowth_OnlyTheOwnerRegrowsAReadyStump()
        {
            Tree().SpawnLog(Vector3.forward);
            // Owner 2 is another peer, so this client does not own the stump; after the full time
            // the stump must only report that it is ready, and no tree appears.
            Stump().GetComponent<ZNetView>().GetZDO().SetOwner(2L);

            _scene.Net.m_netTime += 300.0;
            EngineHost.RunFrames(60);

            Assert.Equal("Stump\nReady to regrow", Stump().GetHoverText());
            Assert.Empty(Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None));
        }

        /// <summary>The hoe with a levelling piece (level and paint on, raise off, all radii 2).</summary>
        private GameObject HoeWithLevelGround()
        {
            GameObject level = _scene.Prefab("mud_road");
            level.AddComponent<Piece>().m_name = "$piece_mud_road";
            TerrainOp op = level.AddComponent<TerrainOp>();
            // Level and paint are on and raise stays off; all radii stay at 2 on the prefab.
            op.m_settings.m_level = true;
            op.m_settings.m_paintCleared = true;
            _scene.Equip("$item_hoe", level);
            // One frame lets the hoe's placement ghost appear.
            EngineHost.RunFrames(1);
            return level;
        }

        private static TerrainOp.Settings Placed()
        {
            // Unity appends "(Clone)" to instantiated copies, so this picks the placed piece and
            // never the prefab; Single throws unless exactly one exists.
            return Object.FindObjectsByType<TerrainOp>(FindObjectsSortMode.None).Single(op => op.name == "mud_road(Clone)").m_settings;
        }

        [Fact]
        public void TerrainRadius_LeftCtrlDoublesTheRadiusOfThePlacedTerrainTool()
        {
            GameObject level = HoeWithLevelGround();

            // One LeftControl press takes the multiplier from 1 to 2.
            _scene.Press(KeyCode.LeftControl);
            Assert.Equal("Terrain radius: 2x", _scene.LastMessage);
            _scene.Press(KeyCode.Mouse0);

            TerrainOp.Settings placed = Placed();
            // The level and paint radii double from 2 to 4; raise stays 2 because raising is off.
            // The prefab keeps 2, so only the placed copy changed.
            Assert.Equal(new[] { 4f, 2f, 4f }, new[] { placed.m_levelRadius, placed.m_raiseRadius, placed.m_paintRadius });
            Assert.Equal(2f, level.GetComponent<TerrainOp>().m_settings.m_levelRadius);
        }

        [Fact]
        public void TerrainRadius_ThirdPressWrapsBackToOne()
        {
            HoeWithLevelGround();

            // The multiplier goes 1 → 2 → 3 and then wraps back to 1, so placing afterwards leaves
            // the level radius at the prefab's 2.
            _scene.Press(KeyCode.LeftControl);
            _scene.Press(KeyCode.LeftControl);
            Assert.Equal("Terrain radius: 3x", _scene.LastMessage);
            _scene.Press(KeyCode.LeftControl);
            Assert.Equal("Terrain radius: 1x", _scene.LastMessage);
            _scene.Press(KeyCode.Mouse0);

            Assert.Equal(2f, Placed().m_levelRadius);
        }

        [Fact]
        public void YearRoundSeasonalItems_SeasonalRecipesAreKnownRightAfterLoadingACharacter()
        {
            ItemDrop cloth = _scene.Item("Cloth", "$item_cloth");
            ItemDrop hat = _scene.Item("HelmetYule", "$item_helmetyule");
            // The hat's recipe starts disabled and sits in a seasonal group; the player knows
            // cloth, the recipe's only material.
            Recipe recipe = new Recipe { m_item = hat, m_enabled = false };
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = cloth, m_amount = 1 } };
            ObjectDB db = _scene.Add("ObjectDB", Vector3.zero).AddComponent<ObjectDB>();
            db.m_recipes.Add(recipe);
            FarmingScene.Activate(db.gameObject);
            Player player = _scene.Player;
            player.m_seasonalItemGroups.Add(new SeasonalItemGroup { Recipes = { recipe } });
            player.m_knownMaterial.Add("$item_cloth");
            ZPackage saved = new ZPackage();
            // Saved into one package and loaded from a new package built from its bytes, so the
            // load reads from the start like a real character load.
            player.Save(saved);

            player.Load(new ZPackage(saved.GetArray()));

            // After the load the recipe must be enabled and known.
            Assert.True(recipe.m_enabled);
            Assert.True(player.IsRecipeKnown("$item_helmetyule"));
        }
    }
}

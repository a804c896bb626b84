/*
 * Checks the plugin's plant grid on a small farm. A local player holds a cultivator whose only
 * piece is a carrot sapling, and the module lays ghost copies of that sapling around the player's
 * own placement ghost. On a click it plants every valid cell and charges each one. The constructor
 * builds the seed item before the sapling because the sapling's requirement points at it, equips
 * the cultivator last, and runs one frame so the ghosts exist before any assertion. Ghosts are
 * found by their name suffix and placed plants by a valid network view. Dispose puts the module's
 * static grid shape back to a 2x2 square with one circle layer, so key presses in one test cannot
 * carry into the next.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EncounterQoL.Tests
{
    /// <summary>The plant grid: ghost clones, resizing, planting the grid, snapping, auto replant.</summary>
    [Collection("Plugin")]
    public sealed class FarmingPlantGridTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own scene, items and
        /// player.
        /// </summary>
        private readonly FarmingScene _scene = new FarmingScene();
        private readonly ItemDrop _seeds;
        private readonly GameObject _sapling;
        private readonly ItemDrop.ItemData _cultivator;

        public FarmingPlantGridTests()
        {
            _seeds = _scene.Item("CarrotSeeds", "$item_carrotseeds");
            _sapling = Crop("sapling_carrot", _seeds);
            _scene.Give(_seeds, 10);
            _cultivator = _scene.Equip("$item_cultivator", _sapling);
            EngineHost.RunFrames(1);
        }

        public void Dispose()
        {
            _scene.Dispose();
            // Runs after the scene is gone and restores the values the first assertions rely on; a
            // 2x2 grid, for example, gives three extra ghosts.
            FarmingScene.ResetStatic("PlantGridModule", "_rows", 2);
            FarmingScene.ResetStatic("PlantGridModule", "_columns", 2);
            FarmingScene.ResetStatic("PlantGridModule", "_circleMode", false);
            FarmingScene.ResetStatic("PlantGridModule", "_circleLayers", 1);
        }

        /// <summary>A sapling that needs one seed and grows on meadow ground.</summary>
        private GameObject Crop(string name, ItemDrop seed)
        {
            GameObject prefab = _scene.Prefab(name);
            prefab.AddComponent<ZNetView>();
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = "$piece_" + name;
            // One seed per cell, so every planted cell lowers the ten seeds by one and the seed
            // counts below follow directly.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = seed, m_amount = 1 } };
            Plant plant = prefab.AddComponent<Plant>();
            plant.m_growRadius = 0.4f;
            return prefab;
        }

        private static Plant[] Ghosts()
        {
            // The player's own placement ghost has no such suffix, so only the extra cells count:
            // a rows×columns grid gives rows×columns − 1, e.g. 2x2 gives 3.
            return Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                .Where(p => p.name.EndsWith("_EncounterGridGhost", StringComparison.Ordinal)).ToArray();
        }

        private static Plant[] Planted()
        {
            // A plant counts as placed when its ZNetView is valid, so saplings a test spawns
            // directly count too, as in the invalid-root test.
            return Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Where(p => p.m_nview != null && p.m_nview.IsValid()).ToArray();
        }

        [Fact]
        public void PlantGrid_GhostGridResizesAndPlantsEveryValidCellPayingForEach()
        {
            Assert.Equal(3, Ghosts().Length);

            // RightControl is held while RightArrow is tapped, taking the columns from 2 to 3: 2×3
            // − 1 = 5 ghosts.
            _scene.Press(KeyCode.RightControl, KeyCode.RightArrow);
            Assert.Equal("Plant Grid: 2x3", _scene.LastMessage);
            Assert.Equal(5, Ghosts().Length);

            _scene.Press(KeyCode.Mouse0);
            EngineHost.RunFrames(4);

            // One click plants all six cells and takes one seed for each: 10 − 6 = 4 left.
            Assert.Equal(6, Planted().Length);
            Assert.Equal(4, _scene.Player.GetInventory().CountItems("$item_carrotseeds"));
            // Five stamina and one durability point a plant, give or take the few frames since.
            Assert.InRange(_scene.Player.m_stamina, 20f, 21f);
            Assert.InRange(_cultivator.m_durability, 93.5f, 94f);
        }

        [Fact]
        public void PlantGrid_CellsOutOfReachAreMarkedInvalidAndNotPlanted()
        {
            // A 3.2 m reach leaves two of the three extra cells out of range; the frame lets the
            // ghosts update their invalid highlight before counting.
            _scene.Player.m_maxPlaceDistance = 3.2f;
            EngineHost.RunFrames(1);
            Assert.Equal(2, Ghosts().Count(g => g.GetComponent<Piece>().m_invalidPlacementHighlight));

            _scene.Press(KeyCode.Mouse0);
            EngineHost.RunFrames(2);

            // Only the root and the one reachable extra are planted, so there are two plants and
            // 10 − 2 = 8 seeds.
            Assert.Equal(2, Planted().Length);
            Assert.Equal(8, _scene.Player.GetInventory().CountItems("$item_carrotseeds"));
        }

        [Fact]
        public void PlantGrid_PickableCellsNeedCultivatedGround()
        {
            GameObject bush = _scene.Prefab("RaspberryBush");
            bush.AddComponent<Piece>().m_cultivatedGroundOnly = true;
            bush.AddComponent<Pickable>();
            // A pickable bush that may only stand on cultivated ground replaces the sapling as the
            // table's first piece, and SetupPlacementGhost rebuilds the player's ghost from it.
            _cultivator.m_shared.m_buildPieces.m_pieces[0] = bush;
            _scene.Player.SetupPlacementGhost();
            // Only the ground cell under the cell one row ahead of the root (0, 3) is cultivated.
            _scene.Ground.m_cultivated[(3 + 32) * 64 + 32] = true;

            // One frame lets the grid check every cell again against the cultivated flags.
            EngineHost.RunFrames(1);

            Piece[] cells = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(p => p.name.EndsWith("_EncounterGridGhost", StringComparison.Ordinal)).ToArray();
            Assert.Equal(3, cells.Length);
            // Exactly one cell may be valid, and it must be the one over the cultivated ground
            // cell at (0, 3).
            Vector3 valid = Assert.Single(cells, c => !c.m_invalidPlacementHighlight).transform.position;
            Assert.Equal(0f, valid.x, 3);
            Assert.Equal(3f, valid.z, 3);
        }

        /// <summary>
        /// With two seeds and no free building, the root and one extra use up both seeds; with free
        /// building all four cells are planted and all ten seeds stay.
        /// </summary>
        [Theory]
        [InlineData(2, false, 2, 0)]
        [InlineData(10, true, 4, 10)]
        public void PlantGrid_ExtrasArePaidUntilTheSeedsRunOutUnlessBuildingIsFree(int seeds, bool free, int planted, int seedsLeft)
        {
            // Leaves exactly the case's seed count, e.g. 10 − 8 = 2 in the first case.
            _scene.Player.GetInventory().RemoveItem("$item_carrotseeds", 10 - seeds, -1, true);
            _scene.Player.m_noPlacementCost = free;

            _scene.Press(KeyCode.Mouse0);
            EngineHost.RunFrames(2);

            Assert.Equal(planted, Planted().Length);
            Assert.Equal(seedsLeft, _scene.Player.GetInventory().CountItems("$item_carrotseeds"));
        }

        [Fact]
        public void PlantGrid_AnInvalidRootStillPlantsTheValidExtras()
        {
            // A sapling at (0, 0, 2) stands where the eye's ray meets the ground, on the root
            // cell, so the root becomes invalid.
            _scene.Spawn(_sapling, new Vector3(0f, 0f, 2f));
            EngineHost.RunFrames(1);

            _scene.Press(KeyCode.Mouse0);
            EngineHost.RunFrames(2);

            // The spawned sapling plus three planted extras make four, paid for with three seeds:
            // 10 − 3 = 7.
            Assert.Equal(4, Planted().Length);
            Assert.Equal(7, _scene.Player.GetInventory().CountItems("$item_carrotseeds"));
        }

        [Fact]
        public void PlantGrid_RightCtrlCSwitchesToCircleWhoseLayersGrowWithTheArrows()
        {
            // Circle mode at layer 1 is the root alone, so no extra ghosts exist.
            _scene.Press(KeyCode.RightControl, KeyCode.C);
            Assert.Equal("Plant Circle: layer 1 (1 plants)", _scene.LastMessage);
            Assert.Empty(Ghosts());

            // UpArrow with no modifier adds a layer: layer 2 holds five plants, four of them
            // ghosts beside the root.
            _scene.Press(KeyCode.UpArrow);

            Assert.Equal("Plant Circle: layer 2 (5 plants)", _scene.LastMessage);
            Assert.Equal(4, Ghosts().Length);
        }

        [Theory]
        [InlineData(KeyCode.F10, "Plant Grid Snapping", "Plant Grid Snapping: Off")]
        [InlineData(KeyCode.F6, "Auto Replant", "Auto Replant: Off")]
        public void PlantGrid_ToggleKeysFlipTheirSettingWithAMessage(KeyCode key, string setting, string message)
        {
            // Both settings start on in the "Plant Easily" section; a single press must turn each
            // one off and announce it.
            BepInEx.Configuration.ConfigEntry<bool> entry = _scene.Setting<bool>("Plant Easily", setting);

            _scene.Press(key);

            Assert.False(entry.Value);
            Assert.Equal(message, _scene.LastMessage);
        }

        [Fact]
        public void PlantGrid_BuildPanelMultipliesTheSeedCostAndShowsTheGrid()
        {
            // A bare Hud with a description text and one requirement row of icon, name and amount
            // children; the children are added before Activate, so they exist when the Hud wakes.
            GameObject hudObject = _scene.Add("Hud", Vector3.zero);
            Hud hud = hudObject.AddComponent<Hud>();
            hud.m_pieceDescription = Child(hudObject, "Description").AddComponent<TMPro.TextMeshProUGUI>();
            GameObject row = Child(hudObject, "Requirement");
            Child(row, "res_icon").AddComponent<UnityEngine.UI.Image>();
            Child(row, "res_name").AddComponent<TMPro.TextMeshProUGUI>();
            TMPro.TMP_Text amount = Child(row, "res_amount").AddComponent<TMPro.TextMeshProUGUI>();
            hud.m_requirementItems = new[] { row };
            FarmingScene.Activate(hudObject);

            EngineHost.RunFrames(1);

            // The seed cost of one per plant times the four cells of the default 2x2 grid.
            Assert.StartsWith("N 4 ", amount.text);
            Assert.Contains("Plant Grid: 2x2 (4 plants)", hud.m_pieceDescription.text);
        }

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name);
            // worldPositionStays false keeps the child's local transform at the identity under its
            // parent.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        [Fact]
        public void PlantGrid_SnappingMovesTheGhostNextToAHealthyPlant()
        {
            // The neighbour stands at x 1.3 on the row the eye looks at, and its small collider
            // lets it be found near the ghost.
            GameObject neighbour = _scene.Spawn(_sapling, new Vector3(1.3f, 0f, 2f));
            neighbour.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            EngineHost.RunFrames(2);

            Vector3 ghost = _scene.Player.m_placementGhost.transform.position;
            // The ghost slides from x 0 to 0.3, one metre short of the neighbour: 1.3 − 1.0.
            Assert.Equal(0.3f, ghost.x, 3);
            Assert.Equal(2f, ghost.z, 3);
        }

        [Fact]
        public void PlantGrid_HarvestingAGrownCropReplantsItFromTheSeeds()
        {
            // The sapling grows into this carrot, and a Cultivator prefab sharing the equipped
            // tool's piece table is listed in ObjectDB, so the carrot, its sapling, its seed and a
            // tool carrying that sapling are all registered.
            GameObject carrotPrefab = _scene.Prefab("Pickable_Carrot");
            carrotPrefab.AddComponent<ZNetView>();
            carrotPrefab.AddComponent<Pickable>();
            _sapling.GetComponent<Plant>().m_grownPrefabs = new[] { carrotPrefab };
            GameObject cultivatorPrefab = _scene.Prefab("Cultivator");
            cultivatorPrefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = _cultivator.m_shared.m_buildPieces;
            ObjectDB db = _scene.Add("ObjectDB", Vector3.zero).AddComponent<ObjectDB>();
            db.m_items.Add(cultivatorPrefab);
            FarmingScene.Activate(db.gameObject);
            Pickable carrot = _scene.Spawn(carrotPrefab, new Vector3(3f, 0f, 3f)).GetComponent<Pickable>();

            // Picking the carrot at (3, 0, 3) must leave one planted sapling on that spot and cost
            // one seed: 10 → 9.
            carrot.Interact(_scene.Player, false, false);

            Plant replanted = Assert.Single(Planted());
            Assert.Equal(new Vector3(3f, 0f, 3f), replanted.transform.position);
            Assert.Equal(9, _scene.Player.GetInventory().CountItems("$item_carrotseeds"));
        }
    }
}

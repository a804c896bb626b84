/*
 * Lets one cultivator placement plant a whole rectangle or circular disk of crops. It can also
 * snap the cursor to sit one spacing from existing crops, and replant harvested crops by itself.
 * Harmony patches drive each part: the player update reads the toggle and resize keys, the ghost
 * hooks rebuild and move preview clones each frame, a transpiled call rewrites the ray-tested
 * pose, and the place hook queues valid extra cells for a coroutine. All shared state is static,
 * so Initialize must run before any patched method fires, and two placement flags stop the hooks
 * from re-entering while extras are placed.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Implements IQoLModule. The instance holds only the config file, the log and the Harmony
    /// handle; everything the patch classes read lives in static fields.
    /// </summary>
    internal sealed class PlantGridModule : IQoLModule
    {
        /// <summary>
        /// Bounds for rows and columns in rectangle mode. ClampGrid keeps both within 1..10, so a
        /// rectangle holds at most 100 plants.
        /// </summary>
        private const int MinimumGridSize = 1;
        private const int MaximumGridSize = 10;
        /// <summary>
        /// Upper bound on circle layers. Layer count n covers every cell within radius n-1, so 6
        /// layers give 81 cells: the root plus 80 clones.
        /// </summary>
        private const int MaximumCircleLayers = 6;
        private const int DefaultRows = 2;
        private const int DefaultColumns = 2;
        private const int PlacementBatchSize = 2;
        /// <summary>
        /// Fixed buffers for Physics.OverlapSphereNonAlloc. If the occupancy buffer fills to
        /// capacity, IsSnapGridOccupied treats the spot as occupied, because colliders beyond the
        /// buffer went unseen.
        /// </summary>
        private const int SnapColliderCapacity = 64;
        private const int SnapOccupancyColliderCapacity = 256;
        /// <summary>
        /// Multipliers on the crop spacing. With spacing 2.0 the snap search radius is 5.0, the
        /// cursor must be within 1.2 of a candidate cell, and a crop within 0.7 of a grid point
        /// counts as occupying it.
        /// </summary>
        private const float SnapSearchRadiusMultiplier = 2.5f;
        private const float SnapDistanceMultiplier = 0.6f;
        private const float SnapOccupiedDistanceMultiplier = 0.35f;

        /// <summary>
        /// Current rectangle size, kept within 1..10 by ClampGrid; Shutdown leaves these values as
        /// they are.
        /// </summary>
        private static int _rows = DefaultRows;
        private static int _columns = DefaultColumns;
        /// <summary>
        /// Circle size, 1..MaximumCircleLayers. It is kept across shape toggles, so switching back
        /// to circle mode restores the same circle.
        /// </summary>
        private static int _circleLayers = 1;
        /// <summary>
        /// Preview clones for every active cell except the root (0,0), which the game's own ghost
        /// occupies. They are rebuilt whenever the ghost, shape or size changes.
        /// </summary>
        private static readonly List<GridCell> Cells = new List<GridCell>();
        /// <summary>
        /// Set by BeginPlantHudSetup to the active plant count (1..100).
        /// InventoryGuiSetupRequirementPatch reads it while the HUD builds a piece's requirement
        /// list, and it is reset to 1 afterwards.
        /// </summary>
        private static int _hudRequirementGridMultiplier = 1;
        private static readonly Collider[] SnapColliders = new Collider[SnapColliderCapacity];
        private static readonly Collider[] SnapOccupancyColliders = new Collider[SnapOccupancyColliderCapacity];

        private readonly ConfigFile _config;
        private readonly ManualLogSource _instanceLog;
        private Harmony _harmony;

        /// <summary>
        /// Static copy of the instance log so the static patch classes can warn. It is null before
        /// Initialize and after Shutdown, hence the null-conditional calls.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Config entries bound in BindConfiguration; static so the patch classes and HUD text can
        /// read them.
        /// </summary>
        private static ConfigEntry<bool> _snappingEnabled;
        private static ConfigEntry<KeyboardShortcut> _snapToggleKey;
        private static ConfigEntry<bool> _autoReplantEnabled;
        private static ConfigEntry<KeyboardShortcut> _autoReplantToggleKey;
        private static ConfigEntry<KeyboardShortcut> _modifierKey;
        private static ConfigEntry<KeyboardShortcut> _increaseColumnsKey;
        private static ConfigEntry<KeyboardShortcut> _decreaseColumnsKey;
        private static ConfigEntry<KeyboardShortcut> _increaseRowsKey;
        private static ConfigEntry<KeyboardShortcut> _decreaseRowsKey;
        /// <summary>
        /// The shape and circle size the current Cells were built for. UpdatePreview compares them
        /// with the live values to decide on a rebuild.
        /// </summary>
        private static bool _circleMode;
        private static bool _ghostWasCircular;
        private static int _ghostCircleLayers;

        /// <summary>
        /// Reflection handles to non-public game members, resolved once in InitializeReflection.
        /// Any may be null, and each user checks for that and then returns false or leaves its
        /// input unchanged.
        /// </summary>
        private static FieldInfo _placementGhostField;
        private static FieldInfo _noPlacementCostField;
        private static MethodInfo _plantUpdateHealthMethod;
        private static MethodInfo _plantGetStatusMethod;
        private static Type _requirementModeType;
        private static MethodInfo _haveRequirementsMethod;
        private static MethodInfo _noCostCheatMethod;
        private static MethodInfo _freeBuildKeyMethod;
        private static MethodInfo _groundHeightMethod;
        /// <summary>
        /// The game's placement ghost the Cells were cloned for. A reference comparison against it
        /// detects when the game swaps to a new ghost.
        /// </summary>
        private static GameObject _rootGhost;
        /// <summary>
        /// _bulkPlacementRunning is set from the moment extras are queued until the coroutine ends;
        /// _placingExtras is set only while the coroutine is actually placing. The preview,
        /// snapping, input and placement hooks check these flags and stand aside while they are
        /// set.
        /// </summary>
        private static bool _bulkPlacementRunning;
        private static bool _placingExtras;
        /// <summary>
        /// One-shot flag shared by every reflection failure, so only the first failure of any kind
        /// is logged.
        /// </summary>
        private static bool _reflectionWarningLogged;
        /// <summary>
        /// Lazily built layer mask for the snap overlap queries; zero means not yet built.
        /// </summary>
        private static int _snapMask;
        /// <summary>
        /// True only between the HUD SetupPieceInfo prefix and postfix, and only for a cultivator
        /// plant piece.
        /// </summary>
        private static bool _plantHudSetupActive;
        private static Material _gridVisualMaterial;
        /// <summary>
        /// Lazily created world-space lines: the row axis, the column axis, a line from the raw
        /// cursor to the snapped position, and a diamond around the root.
        /// </summary>
        private static LineRenderer _rowDirectionLine;
        private static LineRenderer _columnDirectionLine;
        private static LineRenderer _snapDirectionLine;
        private static LineRenderer _rootMarkerLine;
        private static bool _visualShaderWarningLogged;
        /// <summary>
        /// Written by ApplySnappingToPlacement on each ghost update. UpdateGridVisuals reads them
        /// to decide whether the snap line is drawn and where.
        /// </summary>
        private static bool _snapAppliedThisFrame;
        private static Vector3 _lastUnsnappedPosition;
        private static Vector3 _lastSnappedPosition;

        internal PlantGridModule(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _instanceLog = log;
        }

        public string Name => "Plant Easily";

        /// <summary>
        /// Sets the static log first so warnings from InitializeReflection and the transpiler are
        /// not lost. It then binds config and resolves reflection before patching, because the
        /// patches read both from their first call.
        /// </summary>
        public void Initialize()
        {
            _log = _instanceLog;
            BindConfiguration();
            InitializeReflection();

            _harmony = new Harmony("com.taltavia.encounterqol.plantgrid");
            _harmony.PatchAll(typeof(PlayerUpdatePatch));
            _harmony.PatchAll(typeof(SetupPlacementGhostPatch));
            _harmony.PatchAll(typeof(UpdatePlacementGhostPatch));
            _harmony.PatchAll(typeof(TryPlacePiecePatch));
            _harmony.PatchAll(typeof(HudSetupPieceInfoPatch));
            _harmony.PatchAll(typeof(InventoryGuiSetupRequirementPatch));
            _harmony.PatchAll(typeof(PickableInteractAutoReplantPatch));

            _log?.LogInfo("Independent Plant Grid core initialized. Default 2x2, range 1x1 through 10x10.");
        }

        /// <summary>
        /// Destroys the preview clones and line renderers, then removes this module's patches. It
        /// also resets the placement flags and circle shape, so a later Initialize starts in
        /// rectangle mode with no placement in progress.
        /// </summary>
        public void Shutdown()
        {
            DestroyGhosts();
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            _bulkPlacementRunning = false;
            _placingExtras = false;
            _circleMode = false;
            _circleLayers = 1;
            _log = null;
        }

        /// <summary>
        /// Binds the toggles and key bindings. Only each shortcut's MainKey is read later, so
        /// modifiers set on a shortcut have no effect. Circle resizing uses fixed arrow keys, and
        /// the shape toggle uses the modifier plus C.
        /// </summary>
        private void BindConfiguration()
        {
            _snappingEnabled = _config.Bind("Plant Easily", "Plant Grid Snapping", true,
                "Enable intelligent plant-grid snapping.");
            _snapToggleKey = _config.Bind("Plant Easily", "Plant Grid Snapping Toggle Key", new KeyboardShortcut(KeyCode.F10),
                "Toggle intelligent plant-grid snapping on or off.");
            _autoReplantEnabled = _config.Bind("Plant Easily", "Auto Replant", true,
                "Automatically replant harvested crops when planting resources are available.");
            _autoReplantToggleKey = _config.Bind("Plant Easily", "Auto Replant Toggle Key", new KeyboardShortcut(KeyCode.F6),
                "Toggle Auto Replant on or off.");
            _modifierKey = _config.Bind("Plant Easily", "Plant Grid Modifier Key", new KeyboardShortcut(KeyCode.RightControl),
                "Hold this key while changing the plant grid size.");
            _increaseColumnsKey = _config.Bind("Plant Easily", "Plant Grid Increase Columns Key", new KeyboardShortcut(KeyCode.RightArrow),
                "Increase plant grid columns by one.");
            _decreaseColumnsKey = _config.Bind("Plant Easily", "Plant Grid Decrease Columns Key", new KeyboardShortcut(KeyCode.LeftArrow),
                "Decrease plant grid columns by one.");
            _increaseRowsKey = _config.Bind("Plant Easily", "Plant Grid Increase Rows Key", new KeyboardShortcut(KeyCode.UpArrow),
                "Increase plant grid rows by one.");
            _decreaseRowsKey = _config.Bind("Plant Easily", "Plant Grid Decrease Rows Key", new KeyboardShortcut(KeyCode.DownArrow),
                "Decrease plant grid rows by one.");
        }

        /// <summary>
        /// Resolves the non-public game members used for placement checks. HaveRequirements is
        /// looked up with the nested RequirementMode type in its signature, so it resolves only if
        /// that type was found. A missing member only logs a warning; the features that depend on
        /// it then refuse to act instead of placing crops unchecked.
        /// </summary>
        private static void InitializeReflection()
        {
            _placementGhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
            _noPlacementCostField = AccessTools.Field(typeof(Player), "m_noPlacementCost");
            _plantUpdateHealthMethod = AccessTools.Method(typeof(Plant), "UpdateHealth", new Type[] { typeof(double) });
            _plantGetStatusMethod = AccessTools.Method(typeof(Plant), "GetStatus");
            _requirementModeType = typeof(Player).GetNestedType("RequirementMode",
                BindingFlags.Public | BindingFlags.NonPublic);
            if (_requirementModeType != null)
                _haveRequirementsMethod = AccessTools.Method(typeof(Player), "HaveRequirements",
                    new Type[] { typeof(Piece), _requirementModeType });
            _noCostCheatMethod = AccessTools.Method(typeof(Player), "NoCostCheat");
            _freeBuildKeyMethod = AccessTools.Method(typeof(Piece), "FreeBuildKey");
            _groundHeightMethod = AccessTools.Method(typeof(ZoneSystem), "GetGroundHeight", new Type[] { typeof(Vector3) });

            if (_placementGhostField == null || _plantUpdateHealthMethod == null || _plantGetStatusMethod == null
                || _requirementModeType == null || _haveRequirementsMethod == null)
                _log?.LogWarning("Plant Grid could not resolve every expected Valheim placement helper. Grid planting will fail safely rather than place free/invalid crops.");
        }

        /// <summary>
        /// Reads the player's private placement-ghost field. Returns null when the player, the
        /// field handle or the ghost is missing.
        /// </summary>
        private static GameObject GetPlacementGhost(Player player)
        {
            if (player == null || _placementGhostField == null)
                return null;

            return _placementGhostField.GetValue(player) as GameObject;
        }

        /// <summary>
        /// Identifies the cultivator by the shared item name token "$item_cultivator". Any other
        /// right-hand item turns off every grid feature.
        /// </summary>
        private static bool HoldingCultivator(Player player)
        {
            if (player == null)
                return false;

            ItemDrop.ItemData right = player.GetRightItem();
            return right != null && right.m_shared != null && right.m_shared.m_name == "$item_cultivator";
        }

        /// <summary>
        /// Only objects with a Piece plus a Plant or Pickable component are grid targets; other
        /// cultivator pieces are left entirely to the game.
        /// </summary>
        private static bool IsGridTarget(GameObject gameObject)
        {
            return gameObject != null
                   && gameObject.GetComponent<Piece>() != null
                   && (gameObject.GetComponent<Plant>() != null || gameObject.GetComponent<Pickable>() != null);
        }

        /// <summary>
        /// Grid preview, resizing and shape toggling apply only to the local player holding a
        /// cultivator whose current ghost is a grid target.
        /// </summary>
        private static bool IsPlantPlacement(Player player, GameObject ghost)
        {
            return player != null
                   && ReferenceEquals(player, Player.m_localPlayer)
                   && HoldingCultivator(player)
                   && IsGridTarget(ghost);
        }

        /// <summary>
        /// The true argument includes inactive children, so hidden parts of a clone also move to
        /// the layer.
        /// </summary>
        private static void SetLayerRecursive(GameObject root, int layer)
        {
            if (root == null)
                return;

            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = layer;
        }

        /// <summary>
        /// Turns a shortcut into a short HUD label. Modifiers and arrow keys get readable names;
        /// anything else falls back to the KeyCode name.
        /// </summary>
        private static string GetKeyDisplayName(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null)
                return "?";
            KeyCode key = entry.Value.MainKey;
            switch (key)
            {
                case KeyCode.RightControl: return "RightCtrl";
                case KeyCode.LeftControl: return "LeftCtrl";
                case KeyCode.RightShift: return "RightShift";
                case KeyCode.LeftShift: return "LeftShift";
                case KeyCode.RightAlt: return "RightAlt";
                case KeyCode.LeftAlt: return "LeftAlt";
                case KeyCode.RightArrow: return "Right Arrow";
                case KeyCode.LeftArrow: return "Left Arrow";
                case KeyCode.UpArrow: return "Up Arrow";
                case KeyCode.DownArrow: return "Down Arrow";
                default: return key.ToString();
            }
        }

        /// <summary>
        /// Same component test as IsGridTarget, but applied to the piece the HUD is describing
        /// rather than to the live ghost.
        /// </summary>
        private static bool IsPlantHudPiece(Piece piece)
        {
            Player player = Player.m_localPlayer;
            return player != null && piece != null && HoldingCultivator(player)
                   && (piece.GetComponent<Plant>() != null || piece.GetComponent<Pickable>() != null);
        }

        /// <summary>
        /// Rectangle cells use indices 0..rows-1 and 0..columns-1, growing forward and right from
        /// the root. Circle cells are centred on the root with radius layers-1 in cell units. For
        /// example, 3 layers keep cells with row²+column² ≤ 4, which is 13 cells including the
        /// root.
        /// </summary>
        private static bool IsActiveGridCell(int row, int column)
        {
            if (!_circleMode)
                return row >= 0 && row < _rows && column >= 0 && column < _columns;
            int layers = _circleLayers - 1;
            return row >= -layers && row <= layers && column >= -layers && column <= layers
                   && row * row + column * column <= layers * layers;
        }

        /// <summary>
        /// Index bounds that enclose every active cell. In circle mode they are symmetric around
        /// zero, e.g. -2..2 for 3 layers, and IsActiveGridCell still filters out the corners.
        /// </summary>
        private static int FirstGridRow()
        {
            return _circleMode ? 1 - _circleLayers : 0;
        }

        private static int LastGridRow()
        {
            return _circleMode ? _circleLayers - 1 : _rows - 1;
        }

        private static int FirstGridColumn()
        {
            return _circleMode ? 1 - _circleLayers : 0;
        }

        private static int LastGridColumn()
        {
            return _circleMode ? _circleLayers - 1 : _columns - 1;
        }

        /// <summary>
        /// The rectangle count is rows×columns (1..100). The circle count comes from scanning the
        /// bounding square, giving 1, 5, 13, 29, 49 and 81 for 1 to 6 layers.
        /// </summary>
        private static int GetActivePlantCount()
        {
            if (!_circleMode)
                return _rows * _columns;
            int count = 0;
            for (int r = FirstGridRow(); r <= LastGridRow(); r++)
                for (int c = FirstGridColumn(); c <= LastGridColumn(); c++)
                    if (IsActiveGridCell(r, c))
                        count++;
            return count;
        }

        /// <summary>
        /// Runs before the HUD builds a piece description. The multiplier is clamped to 1..100 and
        /// applies only to cultivator plant pieces, so other pieces show their normal costs.
        /// </summary>
        private static void BeginPlantHudSetup(Piece piece)
        {
            _plantHudSetupActive = IsPlantHudPiece(piece);
            _hudRequirementGridMultiplier = _plantHudSetupActive ? Mathf.Clamp(GetActivePlantCount(), 1, 100) : 1;
        }

        /// <summary>
        /// Copies and resets the shared HUD state before any early return, so a skipped description
        /// never leaves the multiplier applied to a later piece.
        /// </summary>
        private static void FinishPlantHudSetup(Hud hud, Piece piece)
        {
            bool plantHudSetup = _plantHudSetupActive;
            int requirementMultiplier = _hudRequirementGridMultiplier;
            string kind = piece != null && piece.GetComponent<Plant>() != null ? " plants" : " placements";
            _plantHudSetupActive = false;
            _hudRequirementGridMultiplier = 1;

            if (!plantHudSetup || hud == null || piece == null || hud.m_pieceDescription == null)
                return;

            string existing = hud.m_pieceDescription.text ?? string.Empty;
            // When the description already contains a grid or circle line, nothing is appended, so
            // the help block never appears twice.
            if (existing.IndexOf("<color=#FFD966>Plant Grid:", StringComparison.Ordinal) >= 0
                || existing.IndexOf("<color=#FFD966>Plant Circle:", StringComparison.Ordinal) >= 0)
                return;

            string mod = GetKeyDisplayName(_modifierKey);
            string colLessKey = GetKeyDisplayName(_decreaseColumnsKey);
            string colPlusKey = GetKeyDisplayName(_increaseColumnsKey);
            string rowLessKey = GetKeyDisplayName(_decreaseRowsKey);
            string rowPlusKey = GetKeyDisplayName(_increaseRowsKey);
            string snapKey = GetKeyDisplayName(_snapToggleKey);
            string snapState = _snappingEnabled != null && _snappingEnabled.Value ? "On" : "Off";
            string autoKey = GetKeyDisplayName(_autoReplantToggleKey);
            string autoState = _autoReplantEnabled != null && _autoReplantEnabled.Value ? "On" : "Off";

            // Shorten arrow key names for the compact HUD line
            string colLess = colLessKey.Replace(" Arrow", "").Replace("Arrow", "");
            string colPlus = colPlusKey.Replace(" Arrow", "").Replace("Arrow", "");
            string rowLess = rowLessKey.Replace(" Arrow", "").Replace("Arrow", "");
            string rowPlus = rowPlusKey.Replace(" Arrow", "").Replace("Arrow", "");

            // The circle variant names fixed arrow keys because TryResizeGrid reads the arrow keys
            // directly in circle mode, with no modifier.
            string lines;
            if (_circleMode)
            {
                lines = "<color=#FFD966>Plant Circle: " + _circleLayers + "/" + MaximumCircleLayers + " (" + requirementMultiplier + kind + ")</color> | Shape " + mod + "+C\n"
                        + "Layers: Up/Right +  Down/Left -\n"
                        + snapKey + " Snap " + snapState + " | " + autoKey + " Replant " + autoState;
            }
            else
            {
                lines = "<color=#FFD966>Plant Grid: " + _rows + "x" + _columns + " (" + requirementMultiplier + kind + ")</color> | Shape " + mod + "+C\n"
                        + mod + "+ " + colLess + "/" + colPlus + " cols; " + rowLess + "/" + rowPlus + " rows\n"
                        + snapKey + " Snap " + snapState + " | " + autoKey + " Replant " + autoState;
            }

            // The rich-text size tag keeps the block small, and a blank line separates it from any
            // existing description.
            lines = "<size=14>" + lines + "</size>";
            hud.m_pieceDescription.text = string.IsNullOrEmpty(existing) ? lines : existing + "\n\n" + lines;
        }

        /// <summary>
        /// Tries Shader.Find first; when that returns null, scans every loaded Shader object for
        /// the same exact name.
        /// </summary>
        private static Shader FindGridVisualShader()
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null)
                return shader;

            foreach (Shader candidate in Resources.FindObjectsOfTypeAll<Shader>())
                if (candidate != null && string.Equals(candidate.name, "Sprites/Default", StringComparison.Ordinal))
                    return candidate;

            return null;
        }

        /// <summary>
        /// Builds one shared material on first use and caches it. A missing shader logs once and
        /// returns null, which makes CreateGridLine create no line at all. Because of
        /// HideAndDontSave, DestroyGridVisuals destroys it explicitly.
        /// </summary>
        private static Material GetGridVisualMaterial()
        {
            if (_gridVisualMaterial != null)
                return _gridVisualMaterial;

            Shader shader = FindGridVisualShader();
            if (shader == null)
            {
                if (!_visualShaderWarningLogged)
                {
                    _visualShaderWarningLogged = true;
                    _log?.LogWarning("Plant Grid visuals could not locate the loaded Sprites/Default shader.");
                }
                return null;
            }

            _gridVisualMaterial = new Material(shader);
            _gridVisualMaterial.name = "EncounterPlantGridVisualMaterial";
            _gridVisualMaterial.hideFlags = HideFlags.HideAndDontSave;
            if (_gridVisualMaterial.HasProperty("_Color"))
                _gridVisualMaterial.color = Color.white;
            return _gridVisualMaterial;
        }

        /// <summary>
        /// Each line lives on its own hidden GameObject, placed on the ghost layer when that layer
        /// exists. Lines start disabled and use world-space positions; positionCount is 2 for the
        /// axes and 5 for the closed diamond marker.
        /// </summary>
        private static LineRenderer CreateGridLine(string name, float width, int positionCount)
        {
            Material material = GetGridVisualMaterial();
            if (material == null)
                return null;

            GameObject go = new GameObject(name);
            go.hideFlags = HideFlags.HideAndDontSave;
            int ghostLayer = LayerMask.NameToLayer("ghost");
            if (ghostLayer >= 0)
                go.layer = ghostLayer;

            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            line.positionCount = positionCount;
            line.startWidth = width;
            line.endWidth = width;
            line.numCapVertices = 4;
            line.enabled = false;
            return line;
        }

        /// <summary>
        /// Creates any missing line and reports success only when all four exist, so
        /// UpdateGridVisuals never writes to a null renderer.
        /// </summary>
        private static bool EnsureGridVisuals()
        {
            if (_rowDirectionLine == null)
                _rowDirectionLine = CreateGridLine("EncounterPlantGrid_RowDirection", 0.045f, 2);
            if (_columnDirectionLine == null)
                _columnDirectionLine = CreateGridLine("EncounterPlantGrid_ColumnDirection", 0.045f, 2);
            if (_snapDirectionLine == null)
                _snapDirectionLine = CreateGridLine("EncounterPlantGrid_SnapDirection", 0.055f, 2);
            if (_rootMarkerLine == null)
                _rootMarkerLine = CreateGridLine("EncounterPlantGrid_RootMarker", 0.055f, 5);

            return _rowDirectionLine != null && _columnDirectionLine != null
                   && _snapDirectionLine != null && _rootMarkerLine != null;
        }

        /// <summary>
        /// This method only ever switches the snap line off. Whether it is on is decided each frame
        /// in UpdateGridVisuals from the latest snap result.
        /// </summary>
        private static void SetGridVisualsEnabled(bool enabled)
        {
            if (_rowDirectionLine != null)
                _rowDirectionLine.enabled = enabled;
            if (_columnDirectionLine != null)
                _columnDirectionLine.enabled = enabled;
            if (_rootMarkerLine != null)
                _rootMarkerLine.enabled = enabled;
            if (_snapDirectionLine != null && !enabled)
                _snapDirectionLine.enabled = false;
        }

        /// <summary>
        /// Destroys the line objects and the shared material, then clears the references so the
        /// next preview recreates them.
        /// </summary>
        private static void DestroyGridVisuals()
        {
            foreach (LineRenderer line in new LineRenderer[] { _rowDirectionLine, _columnDirectionLine, _snapDirectionLine, _rootMarkerLine })
                if (line != null && line.gameObject != null)
                    UnityEngine.Object.Destroy(line.gameObject);

            _rowDirectionLine = null;
            _columnDirectionLine = null;
            _snapDirectionLine = null;
            _rootMarkerLine = null;

            if (_gridVisualMaterial != null)
            {
                UnityEngine.Object.Destroy(_gridVisualMaterial);
                _gridVisualMaterial = null;
            }

            _snapAppliedThisFrame = false;
        }

        private static void UpdateGridVisuals(GameObject root, Vector3 rootPosition, Quaternion rootRotation, float spacing)
        {
            if (root == null || !root.activeSelf || spacing <= 0.0f)
            {
                SetGridVisualsEnabled(false);
                return;
            }

            if (!EnsureGridVisuals())
                return;

            // If the rotation points straight up or down, the flattened axis vanishes, so the
            // world axis is used instead.
            Vector3 forward = rootRotation * Vector3.forward;
            forward.y = 0.0f;
            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.forward;
            else
                forward.Normalize();

            Vector3 right = rootRotation * Vector3.right;
            right.y = 0.0f;
            if (right.sqrMagnitude < 0.0001f)
                right = Vector3.right;
            else
                right.Normalize();

            float rowExtent = Mathf.Max(spacing * 0.65f, (_circleMode ? _circleLayers - 1 : _rows - 1) * spacing);
            float columnExtent = Mathf.Max(spacing * 0.65f, (_circleMode ? _circleLayers - 1 : _columns - 1) * spacing);

            Vector3 rowStart = rootPosition;
            rowStart.y += 0.16f;
            Vector3 rowEnd = rootPosition + forward * rowExtent;
            rowEnd = GroundPosition(rowEnd);
            rowEnd.y += 0.16f;

            Vector3 columnStart = rootPosition;
            columnStart.y += 0.16f;
            Vector3 columnEnd = rootPosition + right * columnExtent;
            columnEnd = GroundPosition(columnEnd);
            columnEnd.y += 0.16f;

            _rowDirectionLine.enabled = true;
            _rowDirectionLine.startColor = Color.blue;
            _rowDirectionLine.endColor = Color.cyan;
            _rowDirectionLine.SetPosition(0, rowStart);
            _rowDirectionLine.SetPosition(1, rowEnd);

            _columnDirectionLine.enabled = true;
            _columnDirectionLine.startColor = Color.green;
            _columnDirectionLine.endColor = Color.yellow;
            _columnDirectionLine.SetPosition(0, columnStart);
            _columnDirectionLine.SetPosition(1, columnEnd);

            // The marker half-size is 0.16 of the spacing, clamped to 0.14..0.32; spacing 1.5
            // gives 0.24. The fifth point repeats the first to close the diamond.
            float markerSize = Mathf.Clamp(spacing * 0.16f, 0.14f, 0.32f);
            Vector3 markerCenter = rootPosition;
            markerCenter.y += 0.18f;
            _rootMarkerLine.enabled = true;
            _rootMarkerLine.startColor = Color.white;
            _rootMarkerLine.endColor = Color.white;
            _rootMarkerLine.SetPosition(0, markerCenter + forward * markerSize);
            _rootMarkerLine.SetPosition(1, markerCenter + right * markerSize);
            _rootMarkerLine.SetPosition(2, markerCenter - forward * markerSize);
            _rootMarkerLine.SetPosition(3, markerCenter - right * markerSize);
            _rootMarkerLine.SetPosition(4, markerCenter + forward * markerSize);

            // The snap line is shown only when a snap happened this frame and moved the position
            // more than 0.01 horizontally (squared threshold 0.0001).
            bool showSnapAdjustment = _snapAppliedThisFrame
                                      && _snappingEnabled != null
                                      && _snappingEnabled.Value
                                      && HorizontalSqrDistance(_lastUnsnappedPosition, _lastSnappedPosition) > 0.0001f;
            _snapDirectionLine.enabled = showSnapAdjustment;
            if (showSnapAdjustment)
            {
                Vector3 unsnapped = _lastUnsnappedPosition;
                unsnapped.y += 0.22f;
                Vector3 snapped = _lastSnappedPosition;
                snapped.y += 0.22f;
                _snapDirectionLine.startColor = Color.red;
                _snapDirectionLine.endColor = Color.magenta;
                _snapDirectionLine.SetPosition(0, unsnapped);
                _snapDirectionLine.SetPosition(1, snapped);
            }
        }

        /// <summary>
        /// Destroys clones and visuals and forgets the root ghost. That mismatch forces
        /// UpdatePreview to rebuild on its next call.
        /// </summary>
        private static void DestroyGhosts()
        {
            for (int i = 0; i < Cells.Count; i++)
            {
                GridCell cell = Cells[i];
                if (cell != null && cell.Ghost != null)
                    UnityEngine.Object.Destroy(cell.Ghost);
            }
            Cells.Clear();
            DestroyGridVisuals();
            _rootGhost = null;
        }

        /// <summary>
        /// Starts from an empty set, then clones the currently selected prefab, not the ghost, once
        /// per active non-root cell. The shape fields are recorded before the prefab check, so
        /// UpdatePreview can compare them against later changes.
        /// </summary>
        private static void RebuildGhosts(Player player)
        {
            DestroyGhosts();

            GameObject rootGhost = GetPlacementGhost(player);
            if (!IsPlantPlacement(player, rootGhost))
                return;

            _rootGhost = rootGhost;
            _ghostWasCircular = _circleMode;
            _ghostCircleLayers = _circleLayers;
            GameObject selectedPrefab = player.m_buildPieces != null ? player.m_buildPieces.GetSelectedPrefab() : null;
            if (!IsGridTarget(selectedPrefab))
                return;

            int ghostLayer = LayerMask.NameToLayer("ghost");

            for (int row = FirstGridRow(); row <= LastGridRow(); row++)
            {
                for (int column = FirstGridColumn(); column <= LastGridColumn(); column++)
                {
                    // The root cell belongs to the game's own ghost, so it gets no clone and is
                    // placed by the normal path.
                    if (row == 0 && column == 0)
                        continue;
                    if (!IsActiveGridCell(row, column))
                        continue;

                    // Both static game flags are forced on only for the Instantiate call. The
                    // try/finally restores their previous values even if Instantiate throws.
                    bool oldInit = ZNetView.m_forceDisableInit;
                    bool oldTerrain = TerrainOp.m_forceDisableTerrainOps;
                    GameObject clone;
                    try
                    {
                        ZNetView.m_forceDisableInit = true;
                        TerrainOp.m_forceDisableTerrainOps = true;
                        clone = UnityEngine.Object.Instantiate(selectedPrefab);
                    }
                    finally
                    {
                        ZNetView.m_forceDisableInit = oldInit;
                        TerrainOp.m_forceDisableTerrainOps = oldTerrain;
                    }

                    // Keep the preview clones on the ghost layer so they stay out of
                    // the game's placement and ground-probe queries.
                    clone.name = rootGhost.name + "_EncounterGridGhost";
                    if (ghostLayer >= 0)
                        SetLayerRecursive(clone, ghostLayer);
                    // Rigidbodies are made kinematic with collisions off, so the preview clones
                    // neither fall nor push anything.
                    foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
                    {
                        if (body == null)
                            continue;
                        body.isKinematic = true;
                        body.detectCollisions = false;
                    }

                    // Row and Column are kept so UpdatePreview can place the clone relative to the
                    // root every frame.
                    Cells.Add(new GridCell { Row = row, Column = column, Ghost = clone });
                }
            }
        }

        /// <summary>
        /// Returns the widest horizontal footprint of any non-trigger collider, computed as twice
        /// the larger of the x and z half-extents. Returns zero when there is no such collider.
        /// </summary>
        private static float CalculateHorizontalDiameter(GameObject prefab)
        {
            if (prefab == null)
                return 0.0f;

            float diameter = 0.0f;
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger)
                    continue;
                Bounds b = collider.bounds;
                float candidate = Mathf.Max(b.extents.x, b.extents.z) * 2.0f;
                if (candidate > diameter)
                    diameter = candidate;
            }
            return diameter;
        }

        /// <summary>
        /// Spacing is the largest of 1.0, twice the plant's grow radius, the ghost's own footprint,
        /// and the footprint of each grown prefab. For example, a grow radius of 0.5 and a grown
        /// collider 1.6 wide give spacing 1.6. Objects without a Plant use max(1.0, footprint).
        /// </summary>
        private static float CalculateSpacing(GameObject root)
        {
            Plant plant = root != null ? root.GetComponent<Plant>() : null;
            if (plant == null)
                return Mathf.Max(1.0f, CalculateHorizontalDiameter(root));

            float spacing = Mathf.Max(1.0f, plant.m_growRadius * 2.0f);
            spacing = Mathf.Max(spacing, CalculateHorizontalDiameter(root));
            if (plant.m_grownPrefabs != null)
                for (int i = 0; i < plant.m_grownPrefabs.Length; i++)
                    spacing = Mathf.Max(spacing, CalculateHorizontalDiameter(plant.m_grownPrefabs[i]));
            return spacing;
        }

        /// <summary>
        /// Replaces only y with the zone system's ground height. If the system or method is
        /// missing, or the call throws, the input comes back unchanged.
        /// </summary>
        private static Vector3 GroundPosition(Vector3 position)
        {
            if (ZoneSystem.instance == null || _groundHeightMethod == null)
                return position;

            try
            {
                object result = _groundHeightMethod.Invoke(ZoneSystem.instance, new object[] { position });
                if (result is float)
                    position.y = (float)result;
            }
            catch (Exception ex)
            {
                LogReflectionFailure("ground height", ex);
            }
            return position;
        }

        /// <summary>
        /// Runs the plant's own health update on the ghost clone, passing 10.0 as the double
        /// argument, then reads its status. Only a status whose underlying value is zero counts as
        /// placeable, and any reflection error counts as invalid.
        /// </summary>
        private static bool EvaluatePlantGhost(GameObject ghost)
        {
            if (ghost == null || _plantUpdateHealthMethod == null || _plantGetStatusMethod == null)
                return false;

            Plant plant = ghost.GetComponent<Plant>();
            if (plant == null)
                return false;

            try
            {
                _plantUpdateHealthMethod.Invoke(plant, new object[] { 10.0 });
                object status = _plantGetStatusMethod.Invoke(plant, null);
                if (status == null)
                    return false;
                return Convert.ToInt32(status, CultureInfo.InvariantCulture) == 0;
            }
            catch (Exception ex)
            {
                LogReflectionFailure("plant validation", ex);
                return false;
            }
        }

        /// <summary>
        /// Checks a Pickable ghost against its Piece flags. Ground-only pieces need a heightmap
        /// under them, cultivated-only pieces need cultivated terrain, and biome-limited pieces
        /// need a matching biome bit at that spot.
        /// </summary>
        private static bool EvaluatePickableGhost(GameObject ghost)
        {
            if (ghost == null)
                return false;

            Pickable pickable = ghost.GetComponent<Pickable>();
            Piece piece = ghost.GetComponent<Piece>();
            if (pickable == null || piece == null)
                return false;

            Vector3 position = ghost.transform.position;
            Heightmap heightmap = Heightmap.FindHeightmap(position);
            if (piece.m_groundOnly || piece.m_groundPiece)
            {
                if (heightmap == null)
                    return false;
            }
            if (piece.m_cultivatedGroundOnly)
            {
                if (heightmap == null || !heightmap.IsCultivated(position))
                    return false;
            }
            if (piece.m_onlyInBiome != Heightmap.Biome.None)
            {
                if ((Heightmap.FindBiome(position) & piece.m_onlyInBiome) == Heightmap.Biome.None)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Dispatches on component type; Plant wins when both components are present.
        /// </summary>
        private static bool EvaluateGridGhost(GameObject ghost)
        {
            if (ghost == null)
                return false;

            if (ghost.GetComponent<Plant>() != null)
                return EvaluatePlantGhost(ghost);
            if (ghost.GetComponent<Pickable>() != null)
                return EvaluatePickableGhost(ghost);

            return false;
        }

        /// <summary>
        /// Logs only the first failure across all reflection calls, so per-frame calls cannot flood
        /// the log.
        /// </summary>
        private static void LogReflectionFailure(string operation, Exception exception)
        {
            if (_reflectionWarningLogged)
                return;
            _reflectionWarningLogged = true;
            _log?.LogWarning("Plant Grid " + operation + " failed: " + exception.GetBaseException().Message);
        }

        /// <summary>
        /// Measures from the eye transform when present, otherwise from the body, against the
        /// player's own maximum place distance.
        /// </summary>
        private static bool IsWithinPlacementRange(Player player, Vector3 position)
        {
            if (player == null)
                return false;
            Vector3 eye = player.m_eye != null ? player.m_eye.position : player.transform.position;
            return Vector3.Distance(eye, position) <= player.m_maxPlaceDistance;
        }

        /// <summary>
        /// Called on every ghost update. It rebuilds clones when the game ghost, shape, circle size
        /// or clone count has changed, then draws the axes and moves each clone to its grid point.
        /// Each clone's Valid flag records whether the root ghost is active, the spot is in reach
        /// and the crop check passes. TryPlacePiecePatch later relies on these flags.
        /// </summary>
        private static void UpdatePreview(Player player)
        {
            if (_bulkPlacementRunning || _placingExtras)
                return;

            GameObject rootGhost = GetPlacementGhost(player);
            if (!IsPlantPlacement(player, rootGhost))
            {
                DestroyGhosts();
                return;
            }

            // The expected clone count excludes the root: a 3x4 grid needs 11 clones and a 3-layer
            // circle needs 12.
            int expectedCloneCount = GetActivePlantCount() - 1;
            if (!ReferenceEquals(_rootGhost, rootGhost)
                || _ghostWasCircular != _circleMode
                || (_circleMode && _ghostCircleLayers != _circleLayers)
                || Cells.Count != expectedCloneCount)
                RebuildGhosts(player);
            if (_rootGhost == null)
                return;

            float spacing = CalculateSpacing(rootGhost);
            Vector3 rootPosition = rootGhost.transform.position;
            Quaternion rootRotation = rootGhost.transform.rotation;

            // Draw the live grid spine using the current spacing and the root
            // placement position. The four line renderers are created lazily and
            // are owned and destroyed by this module.
            UpdateGridVisuals(rootGhost, rootPosition, rootRotation, spacing);

            for (int i = 0; i < Cells.Count; i++)
            {
                GridCell cell = Cells[i];
                if (cell == null || cell.Ghost == null)
                    continue;

                Vector3 forward = rootRotation * Vector3.forward;
                forward.y = 0.0f;
                if (forward.sqrMagnitude < 0.0001f)
                    forward = Vector3.forward;
                else
                    forward.Normalize();

                Vector3 right = rootRotation * Vector3.right;
                right.y = 0.0f;
                if (right.sqrMagnitude < 0.0001f)
                    right = Vector3.right;
                else
                    right.Normalize();

                // A cell's position is root + forward·row·spacing + right·column·spacing, then
                // dropped to the ground. With spacing 1.5, row 1 and column 2 put the clone 1.5
                // ahead and 3.0 to the right. Negative circle indices land behind and to the left.
                Vector3 desired = rootPosition + forward * (cell.Row * spacing)
                                               + right * (cell.Column * spacing);
                desired = GroundPosition(desired);

                cell.Position = desired;
                cell.Rotation = rootRotation;
                cell.Ghost.transform.SetPositionAndRotation(desired, rootRotation);

                // Clones mirror the root ghost's visibility, and a hidden root makes every cell
                // invalid.
                bool active = rootGhost.activeSelf;
                if (cell.Ghost.activeSelf != active)
                    cell.Ghost.SetActive(active);

                bool valid = active && IsWithinPlacementRange(player, desired) && EvaluateGridGhost(cell.Ghost);
                cell.Valid = valid;

                // Cells that will be skipped get the same invalid highlight call the game uses on
                // its own ghost.
                Piece ghostPiece = cell.Ghost.GetComponent<Piece>();
                if (ghostPiece != null)
                    ghostPiece.SetInvalidPlacementHeightlight(!valid);
            }
        }

        private static int GetSnapMask()
        {
            if (_snapMask != 0)
                return _snapMask;

            _snapMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");
            return _snapMask;
        }

        /// <summary>
        /// Squared distance in the ground plane, ignoring height, so slopes do not change snapping
        /// results.
        /// </summary>
        private static float HorizontalSqrDistance(Vector3 first, Vector3 second)
        {
            float dx = first.x - second.x;
            float dz = first.z - second.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Looks for a Plant first on the collider and then on its parents, and only after that for
        /// a Pickable, so a growing crop is reported as its Plant.
        /// </summary>
        private static Component GetGridTargetFromCollider(Collider collider)
        {
            if (collider == null)
                return null;

            Plant plant = collider.GetComponent<Plant>();
            if (plant == null)
                plant = collider.GetComponentInParent<Plant>();
            if (plant != null)
                return plant;

            Pickable pickable = collider.GetComponent<Pickable>();
            if (pickable == null)
                pickable = collider.GetComponentInParent<Pickable>();
            return pickable;
        }

        /// <summary>
        /// Flattens the target's axes. When right has no horizontal part, it is rebuilt as up ×
        /// forward. Returns false, leaving the world axes, when forward itself is vertical or no
        /// basis can be built.
        /// </summary>
        private static bool TryGetHorizontalBasis(Transform transform, out Vector3 forward, out Vector3 right)
        {
            forward = Vector3.forward;
            right = Vector3.right;
            if (transform == null)
                return false;

            forward = transform.rotation * Vector3.forward;
            forward.y = 0.0f;
            if (forward.sqrMagnitude < 0.0001f)
                return false;
            forward.Normalize();

            right = transform.rotation * Vector3.right;
            right.y = 0.0f;
            if (right.sqrMagnitude < 0.0001f)
                right = Vector3.Cross(Vector3.up, forward);
            if (right.sqrMagnitude < 0.0001f)
                return false;
            right.Normalize();
            return true;
        }

        /// <summary>
        /// Checks whether a grid of the current shape, rooted at rootPosition, would land on crops
        /// already standing. Degenerate input or a full collider buffer counts as occupied, so the
        /// caller rejects the candidate.
        /// </summary>
        private static bool IsSnapGridOccupied(Vector3 rootPosition, Quaternion rotation, float spacing, bool checkVegetation)
        {
            if (spacing <= 0.0f)
                return true;

            Vector3 forward = rotation * Vector3.forward;
            forward.y = 0.0f;
            if (forward.sqrMagnitude < 0.0001f)
                return true;
            forward.Normalize();

            Vector3 right = rotation * Vector3.right;
            right.y = 0.0f;
            if (right.sqrMagnitude < 0.0001f)
                return true;
            right.Normalize();

            float occupiedRadius = spacing * SnapOccupiedDistanceMultiplier;
            float occupiedRadiusSqr = occupiedRadius * occupiedRadius;
            // The extents span the whole shape: rows-1 by columns-1 cells for a rectangle, and the
            // full diameter 2·(layers-1) for a circle. The rectangle's query centre is its middle;
            // the circle's is the root.
            float rowExtentVector = (_circleMode ? 2 * (_circleLayers - 1) : _rows - 1) * spacing;
            float columnExtentVector = (_circleMode ? 2 * (_circleLayers - 1) : _columns - 1) * spacing;
            Vector3 occupancyCenter = _circleMode
                ? rootPosition
                : rootPosition + forward * (rowExtentVector * 0.5f) + right * (columnExtentVector * 0.5f);
            // The search radius is half the diagonal plus a margin. A 2x2 grid at spacing 2 with
            // vegetation checks gives sqrt(1+1) + max(0.7, 5.0) ≈ 6.41.
            float searchRadius = Mathf.Sqrt(rowExtentVector * rowExtentVector * 0.25f
                                           + columnExtentVector * columnExtentVector * 0.25f)
                                 + (checkVegetation ? Mathf.Max(occupiedRadius, spacing * SnapSearchRadiusMultiplier) : occupiedRadius);
            int count = Physics.OverlapSphereNonAlloc(occupancyCenter, searchRadius, SnapOccupancyColliders, GetSnapMask());
            if (count >= SnapOccupancyColliders.Length)
                return true;

            for (int i = 0; i < count; i++)
            {
                Component target = GetGridTargetFromCollider(SnapOccupancyColliders[i]);
                if (target == null)
                    continue;

                // With vegetation checks, a crop blocks the grid if it is closer to any active
                // cell than the larger of the two spacings minus 0.05. For example, spacing 1.5
                // against a crop whose spacing is 2.0 blocks cells nearer than 1.95.
                if (checkVegetation && (target is Plant || target is Pickable))
                {
                    float vegetationRadius = Mathf.Max(spacing, CalculateSpacing(target.gameObject));
                    vegetationRadius = Mathf.Max(0.0f, vegetationRadius - 0.05f);
                    float vegetationRadiusSqr = vegetationRadius * vegetationRadius;

                    for (int gridRow = FirstGridRow(); gridRow <= LastGridRow(); gridRow++)
                    {
                        for (int gridColumn = FirstGridColumn(); gridColumn <= LastGridColumn(); gridColumn++)
                        {
                            if (!IsActiveGridCell(gridRow, gridColumn))
                                continue;

                            Vector3 expected = rootPosition + forward * (gridRow * spacing)
                                                            + right * (gridColumn * spacing);
                            if (HorizontalSqrDistance(expected, target.transform.position) < vegetationRadiusSqr)
                                return true;
                        }
                    }
                }

                // Otherwise the crop is rounded to its nearest grid index. It blocks only if that
                // cell is active and the crop sits within 0.35 spacing of the exact grid point.
                Vector3 delta = target.transform.position - rootPosition;
                delta.y = 0.0f;
                int row = Mathf.RoundToInt(Vector3.Dot(delta, forward) / spacing);
                int column = Mathf.RoundToInt(Vector3.Dot(delta, right) / spacing);
                if (!IsActiveGridCell(row, column))
                    continue;

                Vector3 exact = rootPosition + forward * (row * spacing)
                                              + right * (column * spacing);
                if (HorizontalSqrDistance(exact, target.transform.position) <= occupiedRadiusSqr)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Finds an existing healthy crop near the cursor and offers the four cells one spacing
        /// away along that crop's own axes, each tried at four 90-degree rotations. The closest
        /// free candidate wins; ties within 0.0001 squared distance go to the rotation nearest the
        /// cursor's. When nothing qualifies, the outputs keep the unsnapped pose.
        /// </summary>
        private static bool TryFindSnapPlacement(Player player, Vector3 unsnappedPosition, Quaternion unsnappedRotation,
            out Vector3 snappedPosition, out Quaternion snappedRotation)
        {
            snappedPosition = unsnappedPosition;
            snappedRotation = unsnappedRotation;

            // Snapping stays off while extras are being placed, and for anyone but the local
            // player holding a cultivator.
            if (player == null
                || !ReferenceEquals(player, Player.m_localPlayer)
                || _snappingEnabled == null
                || !_snappingEnabled.Value
                || _bulkPlacementRunning
                || _placingExtras
                || !HoldingCultivator(player))
                return false;

            GameObject rootGhost = GetPlacementGhost(player);
            if (!IsGridTarget(rootGhost) || player.m_buildPieces == null)
                return false;

            GameObject selectedPrefab = player.m_buildPieces.GetSelectedPrefab();
            if (!IsGridTarget(selectedPrefab))
                return false;

            // Same-prefab matching compares prefab names, so the selected piece must resolve to a
            // non-empty name.
            string selectedPrefabName = Utils.GetPrefabName(selectedPrefab);
            if (string.IsNullOrEmpty(selectedPrefabName))
                return false;

            // Measure from the current ghost, not the prefab collider.
            float spacing = CalculateSpacing(rootGhost);
            if (spacing <= 0.0f)
                return false;

            bool vegetationSelection = selectedPrefab.GetComponent<Plant>() != null
                                       || selectedPrefab.GetComponent<Pickable>() != null;

            // Search generously to locate any matching crop cluster the cursor is near.
            // Each candidate is then gated by its own snap distance below.
            float searchRadius = spacing * SnapSearchRadiusMultiplier;
            // With a minimum of 6.0, a crop at spacing 1.0 still searches 6.0 around the cursor
            // instead of 2.5.
            if (vegetationSelection)
                searchRadius = Mathf.Max(searchRadius, 6.0f);

            int count = Physics.OverlapSphereNonAlloc(unsnappedPosition, searchRadius, SnapColliders, GetSnapMask());
            if (count <= 0)
                return false;

            float maxSnapDistance = spacing * SnapDistanceMultiplier;
            bool found = false;
            Vector3 bestPosition = unsnappedPosition;
            Quaternion bestRotation = unsnappedRotation;
            float bestDistanceSqr = float.PositiveInfinity;
            float bestRotationDelta = float.PositiveInfinity;

            for (int i = 0; i < count; i++)
            {
                Collider collider = SnapColliders[i];
                Component target = GetGridTargetFromCollider(collider);
                // The player's own root ghost is never used as a snap reference.
                if (target == null || ReferenceEquals(target.gameObject, rootGhost))
                    continue;

                // Skip plants that are not currently healthy.
                Plant plant = target as Plant;
                // Only Plant targets are filtered by status; Pickables pass regardless.
                if (plant != null && plant.GetStatus() != Plant.Status.Healthy)
                    continue;

                // A target qualifies by having the identical prefab name, or by being any
                // vegetation when the selection is vegetation.
                string targetPrefabName = Utils.GetPrefabName(target.gameObject);
                bool targetIsVegetation = target is Plant || target is Pickable;
                if (!string.Equals(selectedPrefabName, targetPrefabName, StringComparison.Ordinal)
                    && !(vegetationSelection && targetIsVegetation))
                    continue;

                Vector3 forward, right;
                if (!TryGetHorizontalBasis(target.transform, out forward, out right))
                    continue;
                // The reference rotation faces the target's flattened forward, so snapped crops
                // align with the neighbour's axes.
                Quaternion referenceRotation = Quaternion.LookRotation(forward, Vector3.up);

                // Vegetation pairs use the larger of both spacings, and the snap
                // distance scales with that pair spacing.
                float pairSpacing = vegetationSelection && targetIsVegetation
                    ? Mathf.Max(spacing, CalculateSpacing(target.gameObject))
                    : spacing;
                float pairMaxDistance = vegetationSelection && targetIsVegetation
                    ? pairSpacing * SnapDistanceMultiplier
                    : maxSnapDistance;

                // Test all four cardinalities from this target. This lets growing a
                // row, growing a column, or inverting it from a native 90-degree
                // reference land exactly on the next grid membership.
                for (int side = 0; side < 4; side++)
                {
                    Vector3 direction;
                    switch (side)
                    {
                        case 0: direction = forward; break;
                        case 1: direction = -forward; break;
                        case 2: direction = right; break;
                        default: direction = -right; break;
                    }

                    // For example, a target at the origin facing +z with pair spacing 1.5 offers
                    // (0,0,1.5), (0,0,-1.5), (1.5,0,0) and (-1.5,0,0). A cursor at (0.2, y, 1.3)
                    // is about 0.28 from the first, inside the 0.9 limit, so that candidate
                    // qualifies.
                    Vector3 candidateCenter = target.transform.position + direction * pairSpacing;
                    candidateCenter = GroundPosition(candidateCenter);

                    float candidateDistanceSqr = HorizontalSqrDistance(unsnappedPosition, candidateCenter);
                    if (candidateDistanceSqr > pairMaxDistance * pairMaxDistance)
                        continue;
                    // Candidates already farther away than the current best are pruned before the
                    // costlier occupancy test.
                    if (found && candidateDistanceSqr > bestDistanceSqr)
                        continue;

                    // Try up to four 90-degree orientations at this square. This lets
                    // adjacency override a merely nearby rotation.
                    for (int rotationOffset = 0; rotationOffset < 4; rotationOffset++)
                    {
                        Quaternion candidateRotation = referenceRotation * Quaternion.Euler(0.0f, rotationOffset * 90.0f, 0.0f);
                        // Occupancy is tested for the whole grid shape at each rotation, with the
                        // selection's own spacing. A candidate survives only if no active cell of
                        // the rotated grid lands on an existing crop.
                        if (IsSnapGridOccupied(candidateCenter, candidateRotation, spacing, vegetationSelection))
                            continue;

                        float rotationDelta = Quaternion.Angle(unsnappedRotation, candidateRotation);
                        bool better = !found
                                      || candidateDistanceSqr < bestDistanceSqr - 0.0001f
                                      || (Mathf.Abs(candidateDistanceSqr - bestDistanceSqr) <= 0.0001f
                                          && rotationDelta < bestRotationDelta);
                        if (!better)
                            continue;

                        bestDistanceSqr = candidateDistanceSqr;
                        bestRotationDelta = rotationDelta;
                        bestPosition = candidateCenter;
                        bestRotation = candidateRotation;
                        found = true;
                    }
                }
            }

            if (!found)
                return false;

            snappedPosition = bestPosition;
            snappedRotation = bestRotation;
            return true;
        }

        /// <summary>
        /// Called from inside the game's ghost update through the transpiled call, with references
        /// to its position, rotation and heightmap locals. The values are replaced only when a snap
        /// was found and a heightmap exists at the snapped spot, so the game never receives a
        /// snapped position without terrain data.
        /// </summary>
        private static void ApplySnappingToPlacement(Player player, ref Vector3 position, ref Quaternion rotation,
            ref Heightmap heightmap)
        {
            // Cleared first so the snap line disappears on frames without a snap.
            _snapAppliedThisFrame = false;
            Vector3 snappedPosition;
            Quaternion snappedRotation;
            if (!TryFindSnapPlacement(player, position, rotation, out snappedPosition, out snappedRotation))
                return;

            Heightmap snappedHeightmap = Heightmap.FindHeightmap(snappedPosition);
            if (snappedHeightmap == null)
                return;

            _lastUnsnappedPosition = position;
            _lastSnappedPosition = snappedPosition;
            _snapAppliedThisFrame = true;
            position = snappedPosition;
            rotation = snappedRotation;
            heightmap = snappedHeightmap;
        }

        /// <summary>
        /// Reads the piece table from the item database's Cultivator prefab. Returns null when the
        /// database or any link in that chain is missing.
        /// </summary>
        private static PieceTable GetCultivatorPieceTable()
        {
            if (ObjectDB.instance == null)
                return null;

            GameObject item = ObjectDB.instance.GetItemPrefab("Cultivator");
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return null;
            return drop.m_itemData.m_shared.m_buildPieces;
        }

        /// <summary>
        /// Matches the harvested prefab name against the plant's grown prefabs, using an ordinal,
        /// case-sensitive comparison.
        /// </summary>
        private static bool PlantGrowsPrefab(Plant plant, string harvestedPrefabName)
        {
            if (plant == null || plant.m_grownPrefabs == null || string.IsNullOrEmpty(harvestedPrefabName))
                return false;
            for (int i = 0; i < plant.m_grownPrefabs.Length; i++)
            {
                GameObject grown = plant.m_grownPrefabs[i];
                if (grown != null && string.Equals(Utils.GetPrefabName(grown), harvestedPrefabName, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first piece in table order whose plant grows the harvested crop, or null
        /// when none does.
        /// </summary>
        private static Piece FindAutoReplantPiece(Player player, string harvestedPrefabName)
        {
            PieceTable table = GetCultivatorPieceTable();
            if (table == null || table.m_pieces == null || string.IsNullOrEmpty(harvestedPrefabName))
                return null;

            // Preserve the player's currently selected planting type first. Fall back
            // to any crop in the cultivator list whose growth product is the harvested
            // plant.
            GameObject selected = table.GetSelectedPrefab();
            if (selected != null)
            {
                Plant plant = selected.GetComponent<Plant>();
                Piece piece = selected.GetComponent<Piece>();
                if (piece != null && PlantGrowsPrefab(plant, harvestedPrefabName))
                    return piece;
            }

            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                GameObject go = table.m_pieces[i];
                if (go == null)
                    continue;
                Plant plant = go.GetComponent<Plant>();
                if (!PlantGrowsPrefab(plant, harvestedPrefabName))
                    continue;
                Piece piece = go.GetComponent<Piece>();
                if (piece != null)
                    return piece;
            }
            return null;
        }

        /// <summary>
        /// Replants at the harvested pickable's captured position and rotation after the pick. It
        /// requires the local player, Auto Replant on, access at that spot, and either free
        /// placement or enough materials for one piece. Placement errors are logged instead of
        /// propagating into the harvest.
        /// </summary>
        private static void TryAutoReplant(AutoReplantState state)
        {
            if (state == null || state.Player == null || !ReferenceEquals(state.Player, Player.m_localPlayer)
                || state.Piece == null || _autoReplantEnabled == null || !_autoReplantEnabled.Value)
                return;

            if (!PrivateArea.CheckAccess(state.Position, 0.0f, true))
                return;

            bool free = IsFreePlacement(state.Player, state.Piece);
            if (!free && !HaveRequirementsForOne(state.Player, state.Piece))
                return;

            // Use Valheim's canonical placement mutation.
            try
            {
                state.Player.PlacePiece(state.Piece, state.Position, state.Rotation, false, free);
                // Placement and payment are separate calls, so resources for one piece are
                // consumed only after PlacePiece returned without throwing.
                if (!free && state.Piece.m_resources != null)
                    state.Player.ConsumeResources(state.Piece.m_resources, 0, -1, 1);
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Auto Replant could not place " + state.Piece.m_name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Calls the private requirement check with value 0 of RequirementMode, the mode the inline
        /// note names. Returns false on missing handles, a non-bool result or any exception.
        /// </summary>
        private static bool HaveRequirementsForOne(Player player, Piece piece)
        {
            if (player == null || piece == null || _requirementModeType == null || _haveRequirementsMethod == null)
                return false;

            try
            {
                object mode = Enum.ToObject(_requirementModeType, 0); // CanBuild
                object result = _haveRequirementsMethod.Invoke(player, new object[] { piece, mode });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                LogReflectionFailure("requirement check", ex);
                return false;
            }
        }

        /// <summary>
        /// Placement is free when the no-cost field, the no-cost cheat or the piece's free-build
        /// global key is set. The GetGlobalKey overload is resolved on each call from the key's
        /// runtime type. Errors log once and count as not free, so the piece must then be paid for.
        /// </summary>
        private static bool IsFreePlacement(Player player, Piece piece)
        {
            if (player == null)
                return false;

            try
            {
                if (_noPlacementCostField != null && (bool)_noPlacementCostField.GetValue(player))
                    return true;
                if (_noCostCheatMethod != null)
                {
                    object result = _noCostCheatMethod.Invoke(player, null);
                    if (result is bool && (bool)result)
                        return true;
                }

                // Mirror Valheim's Global Key recipe bypass for free-build keys.
                if (piece != null && _freeBuildKeyMethod != null && ZoneSystem.instance != null)
                {
                    object key = _freeBuildKeyMethod.Invoke(piece, null);
                    if (key != null)
                    {
                        MethodInfo getGlobalKey = AccessTools.Method(typeof(ZoneSystem), "GetGlobalKey", new Type[] { key.GetType() });
                        if (getGlobalKey != null)
                        {
                            object result = getGlobalKey.Invoke(ZoneSystem.instance, new object[] { key });
                            if (result is bool && (bool)result)
                                return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogReflectionFailure("free-build check", ex);
            }

            return false;
        }

        /// <summary>
        /// Copies only the cells marked valid by the most recent UpdatePreview, so callers refresh
        /// the preview first. The root cell never appears, because it has no entry in Cells.
        /// </summary>
        private static List<QueuedPlacement> CaptureValidPlacements()
        {
            // Preserve the grid shown by the last preview frame, including circular depth.
            List<QueuedPlacement> placements = new List<QueuedPlacement>();
            for (int i = 0; i < Cells.Count; i++)
            {
                GridCell cell = Cells[i];
                if (cell == null || !cell.Valid)
                    continue;
                placements.Add(new QueuedPlacement { Position = cell.Position, Rotation = cell.Rotation });
            }
            return placements;
        }

        /// <summary>
        /// Places the captured extras for the local player, charging cost, stamina and durability
        /// for each one. Cells out of reach or failing the access check are skipped, while running
        /// out of materials stops the run. Once the run ends, the finally block clears both flags
        /// and rebuilds the preview.
        /// </summary>
        private static IEnumerator PlaceExtrasAfterVanilla(Player player, Piece piece, List<QueuedPlacement> placements)
        {
            // Run after vanilla's placement returns. This avoids recursively
            // invoking TryPlacePiece while it is still executing.
            yield return null;

            _placingExtras = true;
            int placed = 0;
            try
            {
                // Free status is decided once for the whole run.
                bool free = IsFreePlacement(player, piece);
                for (int i = 0; i < placements.Count; i++)
                {
                    // Unity's overloaded null check also catches a player or piece destroyed while
                    // the coroutine was waiting.
                    if (player == null || piece == null)
                        break;

                    QueuedPlacement queued = placements[i];
                    if (!IsWithinPlacementRange(player, queued.Position)
                        || !PrivateArea.CheckAccess(queued.Position, 0.0f, true))
                        continue;

                    // Respect survival/build-resource logic. Free-build and no-cost
                    // placements deliberately remain free without charging anything.
                    if (!free && !HaveRequirementsForOne(player, piece))
                        break;

                    player.PlacePiece(piece, queued.Position, queued.Rotation, false, free);

                    if (!free && piece.m_resources != null)
                        player.ConsumeResources(piece.m_resources, 0, -1, 1);

                    // Each extra costs the build stamina and, for items that use durability, the
                    // place durability scaled by the game's durability rate.
                    player.UseStamina(player.GetBuildStamina());
                    ItemDrop.ItemData rightItem = player.GetRightItem();
                    if (rightItem != null && rightItem.m_shared != null && rightItem.m_shared.m_useDurability)
                        rightItem.m_durability -= player.GetPlaceDurability(rightItem) * Game.m_durabilityRate;

                    placed++;
                    // Yields after every second placement, so the 80 extras of a 6-layer circle
                    // spread over about 40 frames.
                    if ((placed & 1) == 0)
                        yield return null; // Bounded batches keep large circles responsive.
                }
            }
            finally
            {
                _placingExtras = false;
                _bulkPlacementRunning = false;
                RebuildGhosts(player);
                UpdatePreview(player);
            }
        }

        /// <summary>
        /// Keeps rectangle sizes within MinimumGridSize..MaximumGridSize, e.g. 11 becomes 10 and 0
        /// becomes 1.
        /// </summary>
        private static int ClampGrid(int value)
        {
            return Mathf.Clamp(value, MinimumGridSize, MaximumGridSize);
        }

        /// <summary>
        /// Flips the config value when the main key is pressed and reports the new state. Returns
        /// false when the key is unbound or not pressed, or while extras are queued.
        /// </summary>
        private static bool TryToggleAutoReplant(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer)
                || _bulkPlacementRunning || _autoReplantToggleKey == null || _autoReplantEnabled == null)
                return false;

            KeyCode key = _autoReplantToggleKey.Value.MainKey;
            if (key == KeyCode.None || !ZInput.GetKeyDown(key, false))
                return false;

            _autoReplantEnabled.Value = !_autoReplantEnabled.Value;
            player.Message(MessageHud.MessageType.TopLeft,
                "Auto Replant: " + (_autoReplantEnabled.Value ? "On" : "Off"));
            return true;
        }

        /// <summary>
        /// Same pattern as the Auto Replant toggle, applied to snapping.
        /// </summary>
        private static bool TryToggleSnapping(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer)
                || _bulkPlacementRunning || _snapToggleKey == null || _snappingEnabled == null)
                return false;

            KeyCode key = _snapToggleKey.Value.MainKey;
            if (key == KeyCode.None || !ZInput.GetKeyDown(key, false))
                return false;

            _snappingEnabled.Value = !_snappingEnabled.Value;
            player.Message(MessageHud.MessageType.TopLeft,
                "Plant Grid Snapping: " + (_snappingEnabled.Value ? "On" : "Off"));
            return true;
        }

        /// <summary>
        /// The modifier plus C flips between rectangle and circle. It is ignored while the config
        /// window blocks gameplay input or extras are being placed. Clones are rebuilt at once, so
        /// the new shape shows on the same frame.
        /// </summary>
        private static bool TryToggleGridShape(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer)
                || _bulkPlacementRunning || _placingExtras
                || EncounterQoL.Configuration.ConfigManagerWindow.IsGameplayInputBlocked
                || !IsPlantPlacement(player, GetPlacementGhost(player)))
                return false;

            KeyCode modifier = _modifierKey != null ? _modifierKey.Value.MainKey : KeyCode.None;
            if (modifier == KeyCode.None || !ZInput.GetKey(modifier, false)
                || !ZInput.GetKeyDown(KeyCode.C, false))
                return false;

            _circleMode = !_circleMode;
            RebuildGhosts(player);
            UpdatePreview(player);
            player.Message(MessageHud.MessageType.Center,
                _circleMode
                    ? "Plant Circle: layer " + _circleLayers + " (" + GetActivePlantCount() + " plants)"
                    : "Plant Grid: " + _rows + "x" + _columns);
            return true;
        }

        /// <summary>
        /// Circle mode changes layers with any arrow key and needs no modifier; pressing a grow and
        /// a shrink key together cancels out. Rectangle mode needs the modifier held and applies
        /// each configured key independently, clamping to 1..10. Returns false without rebuilding
        /// when nothing changed, for example when increasing columns already at 10.
        /// </summary>
        private static bool TryResizeGrid(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || _bulkPlacementRunning)
                return false;

            GameObject ghost = GetPlacementGhost(player);
            if (!IsPlantPlacement(player, ghost))
                return false;
            if (EncounterQoL.Configuration.ConfigManagerWindow.IsGameplayInputBlocked)
                return false;

            if (_circleMode)
            {
                bool grow = ZInput.GetKeyDown(KeyCode.UpArrow, false)
                            || ZInput.GetKeyDown(KeyCode.RightArrow, false);
                bool shrink = ZInput.GetKeyDown(KeyCode.DownArrow, false)
                              || ZInput.GetKeyDown(KeyCode.LeftArrow, false);
                int previous = _circleLayers;
                if (grow != shrink)
                    _circleLayers = Mathf.Clamp(_circleLayers + (grow ? 1 : -1), MinimumGridSize, MaximumCircleLayers);
                if (_circleLayers == previous)
                    return false;

                RebuildGhosts(player);
                UpdatePreview(player);
                player.Message(MessageHud.MessageType.Center,
                    "Plant Circle: layer " + _circleLayers + " (" + GetActivePlantCount() + " plants)");
                return true;
            }

            KeyCode rectangularModifier = _modifierKey != null ? _modifierKey.Value.MainKey : KeyCode.None;
            if (rectangularModifier == KeyCode.None || !ZInput.GetKey(rectangularModifier, false))
                return false;

            int oldRows = _rows;
            int oldColumns = _columns;
            if (_increaseColumnsKey != null && ZInput.GetKeyDown(_increaseColumnsKey.Value.MainKey, false))
                _columns = ClampGrid(_columns + 1);
            if (_decreaseColumnsKey != null && ZInput.GetKeyDown(_decreaseColumnsKey.Value.MainKey, false))
                _columns = ClampGrid(_columns - 1);
            if (_increaseRowsKey != null && ZInput.GetKeyDown(_increaseRowsKey.Value.MainKey, false))
                _rows = ClampGrid(_rows + 1);
            if (_decreaseRowsKey != null && ZInput.GetKeyDown(_decreaseRowsKey.Value.MainKey, false))
                _rows = ClampGrid(_rows - 1);

            if (oldRows == _rows && oldColumns == _columns)
                return false;

            RebuildGhosts(player);
            UpdatePreview(player);
            player.Message(MessageHud.MessageType.Center, "Plant Grid: " + _rows + "x" + _columns);
            return true;
        }

        /// <summary>
        /// Per-clone preview state. Position, Rotation and Valid are rewritten on each
        /// UpdatePreview and read by CaptureValidPlacements.
        /// </summary>
        private sealed class GridCell
        {
            internal int Row;
            internal int Column;
            internal GameObject Ghost;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal bool Valid;
        }

        /// <summary>
        /// A snapshot of one cell's pose, so later preview changes cannot alter a queued run.
        /// </summary>
        private sealed class QueuedPlacement
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        /// <summary>
        /// Carries the replant target from the Interact prefix to its postfix through Harmony's
        /// __state.
        /// </summary>
        private sealed class AutoReplantState
        {
            internal Player Player;
            internal Piece Piece;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        [HarmonyPatch(typeof(Pickable), "Interact", new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
        private static class PickableInteractAutoReplantPatch
        {
            // Captures the pickable's pose and the matching cultivator piece before Interact runs.
            // Pickables already marked picked, and interactions by anyone other than the local
            // player, get no state.
            private static void Prefix(Pickable __instance, Humanoid __0, ref AutoReplantState __state)
            {
                __state = null;
                if (__instance == null || _autoReplantEnabled == null || !_autoReplantEnabled.Value || __instance.m_pickedLocal)
                    return;

                Player player = __0 as Player;
                if (player == null || !ReferenceEquals(player, Player.m_localPlayer))
                    return;

                string harvestedPrefab = Utils.GetPrefabName(__instance.gameObject);
                Piece replantPiece = FindAutoReplantPiece(player, harvestedPrefab);
                if (replantPiece == null)
                    return;

                __state = new AutoReplantState
                {
                    Player = player,
                    Piece = replantPiece,
                    Position = __instance.transform.position,
                    Rotation = __instance.transform.rotation
                };
            }

            // Replants only when Interact actually switched the pickable to picked, so a pick that
            // did not happen triggers nothing.
            private static void Postfix(Pickable __instance, AutoReplantState __state)
            {
                if (__state == null || __instance == null || !__instance.m_pickedLocal)
                    return;
                TryAutoReplant(__state);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            /// <summary>
            /// Toggles are checked every frame. A frame that toggles the shape skips resizing, so
            /// one key press cannot change both shape and size.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                TryToggleAutoReplant(__instance);
                TryToggleSnapping(__instance);
                if (!TryToggleGridShape(__instance))
                    TryResizeGrid(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        private static class SetupPlacementGhostPatch
        {
            /// <summary>
            /// Rebuilds clones for the new ghost straight away, unless a placement run is in
            /// progress.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (_bulkPlacementRunning || _placingExtras)
                    return;
                RebuildGhosts(__instance);
                UpdatePreview(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost", new Type[] { typeof(bool) })]
        private static class UpdatePlacementGhostPatch
        {
            // Inserts a call to ApplySnappingToPlacement right after the placement rotation is
            // stored, so the game's later ghost code uses the snapped position, rotation and
            // heightmap. Each lookup failure logs and returns the method unmodified, which leaves
            // snapping inactive.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);

                int rayTestIndex = -1;
                for (int i = 0; i < code.Count; i++)
                {
                    MethodInfo method = code[i].operand as MethodInfo;
                    // Only the first PieceRayTest call is used.
                    if (method != null && method.DeclaringType == typeof(Player) && method.Name == "PieceRayTest")
                    {
                        rayTestIndex = i;
                        break;
                    }
                }

                if (rayTestIndex < 0)
                {
                    _log?.LogWarning("Plant Grid snapping could not find Player.PieceRayTest in UpdatePlacementGhost.");
                    return code;
                }

                // Collect the local addresses passed to PieceRayTest from the
                // instructions immediately before the call.
                List<object> localRefs = new List<object>();
                // Scans up to twelve instructions before the call for local addresses, in argument
                // order. At least five are required for the indices used below.
                for (int i = Math.Max(0, rayTestIndex - 12); i < rayTestIndex; i++)
                {
                    OpCode op = code[i].opcode;
                    if (op == OpCodes.Ldloca || op == OpCodes.Ldloca_S)
                        localRefs.Add(code[i].operand);
                }

                if (localRefs.Count < 5)
                {
                    _log?.LogWarning("Plant Grid snapping could not resolve PieceRayTest local variables.");
                    return code;
                }

                // The placement rotation is stored immediately after the first
                // Quaternion.Euler call following the ray test.
                int rotationStatementIndex = -1;
                object rotationLocalRef = null;
                // Only the first Quaternion.Euler after the ray test is considered. If its result
                // is not stored straight into a local, the search stops.
                for (int i = rayTestIndex + 1; i < code.Count - 1; i++)
                {
                    MethodInfo method = code[i].operand as MethodInfo;
                    if (method == null || method.DeclaringType != typeof(Quaternion) || method.Name != "Euler")
                        continue;

                    OpCode next = code[i + 1].opcode;
                    if (next != OpCodes.Stloc && next != OpCodes.Stloc_S)
                        break;

                    rotationStatementIndex = i + 1;
                    rotationLocalRef = code[i + 1].operand;
                    break;
                }

                if (rotationStatementIndex < 0 || rotationLocalRef == null)
                {
                    _log?.LogWarning("Plant Grid snapping could not resolve the placement rotation local.");
                    return code;
                }

                MethodInfo snapMethod = AccessTools.Method(typeof(PlantGridModule), "ApplySnappingToPlacement");
                if (snapMethod == null)
                {
                    _log?.LogWarning("Plant Grid snapping helper could not be resolved.");
                    return code;
                }

                // Ldarg_0 loads the Player instance as the helper's first argument. The other
                // loads pass the locals by reference, so the helper can overwrite them.
                List<CodeInstruction> inserted = new List<CodeInstruction>
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldloca_S, localRefs[0]),   // rootPlace
                    new CodeInstruction(OpCodes.Ldloca_S, rotationLocalRef),// rotation
                    new CodeInstruction(OpCodes.Ldloca_S, localRefs[3]),   // heightmap
                    new CodeInstruction(OpCodes.Call, snapMethod)
                };

                // Inserted after the store, so the rotation local already holds the game's value
                // when the helper reads it.
                code.InsertRange(rotationStatementIndex + 1, inserted);
                return code;
            }

            // Runs after the game has moved its ghost, so the clones follow on the same frame.
            private static void Postfix(Player __instance)
            {
                UpdatePreview(__instance);
            }
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo", new Type[] { typeof(Piece) })]
        private static class HudSetupPieceInfoPatch
        {
            // The prefix and postfix bracket the HUD setup, so the requirement multiplier is live
            // only during it.
            private static void Prefix(Piece __0) { BeginPlantHudSetup(__0); }
            private static void Postfix(Hud __instance, Piece __0) { FinishPlantHudSetup(__instance, __0); }
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement",
            new Type[] { typeof(Transform), typeof(Piece.Requirement), typeof(Player), typeof(bool), typeof(int), typeof(int) })]
        private static class InventoryGuiSetupRequirementPatch
        {
            // While a plant HUD is being built for the local player, multiplies the last int
            // argument by the plant count, with a floor of 1; for example, 1 with a 3x3 grid
            // becomes 9. Calls with the bool argument set are left unchanged.
            private static void Prefix(Player __2, bool __3, ref int __5)
            {
                if (__3 || !_plantHudSetupActive || __2 == null || !ReferenceEquals(__2, Player.m_localPlayer))
                    return;
                __5 = Math.Max(1, __5) * _hudRequirementGridMultiplier;
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) })]
        private static class TryPlacePiecePatch
        {
            // Decides how a cultivator placement proceeds. A valid root lets the game place it,
            // and the postfix adds the extras. An invalid root with valid extras skips the game,
            // reports false and places only the extras. With no valid extras, the game runs its
            // own failure path.
            private static bool Prefix(Player __instance, Piece __0, ref bool __result)
            {
                if (_placingExtras || _bulkPlacementRunning || __instance == null
                    || !ReferenceEquals(__instance, Player.m_localPlayer) || __0 == null
                    || !HoldingCultivator(__instance))
                    return true;

                GameObject ghost = GetPlacementGhost(__instance);
                if (!IsGridTarget(ghost))
                    return true;

                // Refreshes cell validity right before it is evaluated and captured.
                UpdatePreview(__instance);
                if (EvaluateGridGhost(ghost))
                    return true; // Vanilla places the root; the Postfix adds the extras.

                // The root cell is invalid: skip vanilla and place only the valid extras.
                List<QueuedPlacement> placements = CaptureValidPlacements();
                if (placements.Count == 0)
                    return true; // Let vanilla show its normal invalid-placement fail path.

                // Set before the coroutine starts, so the preview and input hooks already stand
                // aside on the next frames.
                _bulkPlacementRunning = true;
                __result = false;
                __instance.StartCoroutine(PlaceExtrasAfterVanilla(__instance, __0, placements));
                return false;
            }

            // After the game successfully places the root, refreshes the preview and queues the
            // valid extras. It does nothing while a run is already active.
            private static void Postfix(Player __instance, Piece __0, bool __result)
            {
                if (_placingExtras || _bulkPlacementRunning || !__result || __instance == null
                    || !ReferenceEquals(__instance, Player.m_localPlayer) || __0 == null
                    || !HoldingCultivator(__instance))
                    return;
                GameObject activeGhost = GetPlacementGhost(__instance);
                if (!IsGridTarget(activeGhost))
                    return;
                UpdatePreview(__instance);

                List<QueuedPlacement> placements = CaptureValidPlacements();
                if (placements.Count == 0)
                    return;

                _bulkPlacementRunning = true;
                __instance.StartCoroutine(PlaceExtrasAfterVanilla(__instance, __0, placements));
            }
        }
    }
}

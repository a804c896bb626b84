/*
 * Holds three Harmony patch classes. The first is a Player.Update postfix that, for the local
 * player while a placement ghost exists and a cultivator is held, toggles auto replant and
 * snapping and resizes the plant grid one step per frame when the modifier key is down. It then
 * rebuilds the ghost grid and placement ghost. The second is a requirement UI postfix that appends
 * the placement count or total cost to each requirement amount while extra ghosts exist. The
 * third, the visual bridge, builds a persistent holder with three LineRenderers for the row,
 * column and snap directions on ZNetScene.Awake. Initialize does nothing while that set is intact,
 * and Shutdown tears it down.
 */
using System.Linq;
using HarmonyLib;

namespace MelreTo;

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class EncounterPlantEasilyInput
{
    private static void Postfix(Player __instance)
    {
        // Player.Update runs for every player object, so input is handled only for the local one.
        if (__instance == null || __instance != Player.m_localPlayer)
            return;

        if (ModContext.config == null || !PlacementState.PlacementGhost || !ModUtils.HoldingCultivator)
            return;

        // IsDown is true only on the frame the shortcut is pressed, so holding the key toggles
        // once.
        if (ModContext.config.AutoReplantToggleKey.IsDown())
        {
            ModContext.config.ReplantOnHarvest = !ModContext.config.ReplantOnHarvest;
            __instance.Message(MessageHud.MessageType.TopLeft, "Auto Replant: " + (ModContext.config.ReplantOnHarvest ? "On" : "Off"));
        }

        if (ModContext.config.SnapToggleKey.IsDown())
        {
            ModContext.config.SnapActive = !ModContext.config.SnapActive;
            __instance.Message(MessageHud.MessageType.TopLeft, "Plant Grid Snapping: " + (ModContext.config.SnapActive ? "On" : "Off"));
            // The placement ghost is set up again so the snapping change takes effect on the ghost
            // immediately.
            __instance.SetupPlacementGhost();
        }

        // Only the shortcut's MainKey is used as the modifier. A None main key turns grid resizing
        // off completely.
        UnityEngine.KeyCode modifier = ModContext.config.ModifierKey.MainKey;
        if (modifier == UnityEngine.KeyCode.None || !ZInput.GetKey(modifier))
            return;

        bool changed = false;

        // This else-if chain applies at most one resize per frame, checked as columns up, columns
        // down, rows up, rows down. For example, with Columns at 10 the increase key gives
        // ClampGrid(11) = 10, yet changed is still set, so the ghost is rebuilt and "10 x 2" is
        // shown.
        if (ZInput.GetKeyDown(ModContext.config.IncreaseColumnsKey.MainKey))
        {
            ModContext.config.Columns = ClampGrid(ModContext.config.Columns + 1);
            changed = true;
        }
        else if (ZInput.GetKeyDown(ModContext.config.DecreaseColumnsKey.MainKey))
        {
            ModContext.config.Columns = ClampGrid(ModContext.config.Columns - 1);
            changed = true;
        }
        else if (ZInput.GetKeyDown(ModContext.config.IncreaseRowsKey.MainKey))
        {
            ModContext.config.Rows = ClampGrid(ModContext.config.Rows + 1);
            changed = true;
        }
        else if (ZInput.GetKeyDown(ModContext.config.DecreaseRowsKey.MainKey))
        {
            ModContext.config.Rows = ClampGrid(ModContext.config.Rows - 1);
            changed = true;
        }

        if (!changed)
            return;

        // This runs only after a resize key was hit: the ghost grid is resized first, then the
        // placement ghost is set up again and the new columns x rows is reported.
        GhostGrid.ResizeGrid();
        __instance.SetupPlacementGhost();
        __instance.Message(MessageHud.MessageType.TopLeft, "Plant Grid: " + ModContext.config.Columns + " x " + ModContext.config.Rows);
    }

    /// <summary>
    /// Clamps to the config bounds: 0 becomes 1, 11 becomes 10, and 5 stays 5.
    /// </summary>
    private static int ClampGrid(int value)
    {
        if (value < EncounterPlantEasilyConfig.MinimumGridSize)
            return EncounterPlantEasilyConfig.MinimumGridSize;

        if (value > EncounterPlantEasilyConfig.MaximumGridSize)
            return EncounterPlantEasilyConfig.MaximumGridSize;

        return value;
    }
}

[HarmonyPatch]
internal static class EncounterPlantEasilyUiPatches
{
    /// <summary>
    /// Priority.Last makes this postfix run after other SetupRequirement postfixes, so it appends
    /// to whatever amount text they leave.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void SetupRequirementPostfix(UnityEngine.Transform elementRoot, Piece.Requirement req)
    {
        if (ModContext.config == null || !ModContext.config.ShowCost)
            return;

        // With no extra ghosts, the amount text is left unchanged.
        if (GhostGrid.ExtraGhosts.Count < 1)
            return;

        if (elementRoot == null || req == null)
            return;

        UnityEngine.Transform amountTransform = elementRoot.Find("res_amount");
        if (amountTransform == null)
            return;

        TMPro.TMP_Text text = amountTransform.GetComponent<TMPro.TMP_Text>();
        if (text == null)
            return;

        // The count is rows times columns capped at MaxConcurrentPlacements. For example, 3 x 4
        // gives 12, and 10 x 10 gives 100, which equals the cap.
        int placementCount = UnityEngine.Mathf.Min(ModContext.config.Rows * ModContext.config.Columns, ModContext.config.MaxConcurrentPlacements);
        string countText;
        // When the style is not the enum's default value, the total cost is shown: a requirement
        // of 5 with 12 placements gives "(60)". Otherwise a multiplier is shown, "12x" on the left
        // side or "x12" on the right.
        if (ModContext.config.CostDisplayStyle != default(CostDisplayStyle))
        {
            countText = "(" + (req.m_amount * placementCount) + ")";
        }
        else
        {
            countText = ModContext.config.CostDisplayLocation == CostDisplayLocation.LeftSide
                ? placementCount + "x"
                : "x" + placementCount;
        }

        // The count text is added to the existing amount text on the chosen side, so with the
        // total style "5" becomes "5(60)" on the right.
        text.text = ModContext.config.CostDisplayLocation == CostDisplayLocation.LeftSide
            ? countText + text.text
            : text.text + countText;
    }
}

[HarmonyPatch]
internal static class EncounterPlantEasilyVisualBridge
{
    /// <summary>
    /// The flag alone is not trusted; Initialize also checks that the holder object and all three
    /// renderers still exist.
    /// </summary>
    private static bool _initialized;

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    [HarmonyPostfix]
    private static void ZNetSceneAwakePostfix()
    {
        Initialize();
    }

    internal static void Initialize()
    {
        // Initialize skips only when all three conditions hold. Unity's null check treats a
        // destroyed holder as null, so a destroyed holder causes a rebuild.
        if (_initialized && GhostGrid.DirectionRenderer != null && GhostGrid.LineRenderers.Count == 3)
            return;

        // Searches every loaded Material, not only those in the scene, for the first one named
        // Default-Line. If none is found, it returns before Shutdown, so any existing renderers
        // stay in place.
        UnityEngine.Material lineMaterial = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Material>().FirstOrDefault(candidate => candidate != null && candidate.name == "Default-Line");
        if (lineMaterial == null)
        {
            ModContext.Logger?.LogWarning("Plant Easily could not find Valheim's Default-Line material. Grid direction lines were not initialized.");
            return;
        }

        // Shutdown destroys any earlier holder and clears the list first, so the list ends with
        // exactly the three renderers the check above expects.
        Shutdown();
        GhostGrid.DirectionRenderer = new UnityEngine.GameObject("EncounterQoL Plant Grid Directions");
        // Keeps the holder and its child lines alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(GhostGrid.DirectionRenderer);

        // Index 0 is the row line, 1 the column line and 2 the snap line, the order
        // ApplyDefaultColors relies on.
        for (int index = 0; index < 3; index++)
        {
            UnityEngine.GameObject lineObject = new UnityEngine.GameObject("Direction " + index);
            lineObject.transform.SetParent(GhostGrid.DirectionRenderer.transform);
            UnityEngine.LineRenderer renderer = lineObject.AddComponent<UnityEngine.LineRenderer>();
            renderer.material = lineMaterial;
            renderer.widthMultiplier = 0.025f;
            renderer.positionCount = 2;
            GhostGrid.LineRenderers.Add(renderer);
        }

        ApplyDefaultColors();
        // The holder starts hidden, so the lines stay invisible until something activates it.
        GhostGrid.DirectionRenderer.SetActive(false);
        _initialized = true;
    }

    /// <summary>
    /// Gives each of the first three renderers its start/end color pair from the config. With fewer
    /// than three renderers it does nothing.
    /// </summary>
    private static void ApplyDefaultColors()
    {
        if (GhostGrid.LineRenderers.Count < 3)
            return;

        SetGradient(GhostGrid.LineRenderers[0], ModContext.config.RowStartColor, ModContext.config.RowEndColor);
        SetGradient(GhostGrid.LineRenderers[1], ModContext.config.ColumnStartColor, ModContext.config.ColumnEndColor);
        SetGradient(GhostGrid.LineRenderers[2], ModContext.config.SnapStartColor, ModContext.config.SnapEndColor);
    }

    /// <summary>
    /// Builds a two-key gradient running from the start color at 0 to the end color at 1 along the
    /// line, with alpha taken from each color. Unity's built-in colors used here have alpha 1, so
    /// the lines are opaque.
    /// </summary>
    private static void SetGradient(UnityEngine.LineRenderer renderer, UnityEngine.Color start, UnityEngine.Color end)
    {
        if (renderer == null)
            return;

        UnityEngine.Gradient gradient = new UnityEngine.Gradient();
        gradient.SetKeys(
            new UnityEngine.GradientColorKey[] { new UnityEngine.GradientColorKey(start, 0.0f), new UnityEngine.GradientColorKey(end, 1.0f) },
            new UnityEngine.GradientAlphaKey[] { new UnityEngine.GradientAlphaKey(start.a, 0.0f), new UnityEngine.GradientAlphaKey(end.a, 1.0f) });
        renderer.colorGradient = gradient;
    }

    /// <summary>
    /// Clears the field and the list right away even though Unity destroys the object later in the
    /// frame. The child line objects go with their parent, and the next Initialize call does a full
    /// rebuild.
    /// </summary>
    internal static void Shutdown()
    {
        if (GhostGrid.DirectionRenderer != null)
        {
            UnityEngine.Object.Destroy(GhostGrid.DirectionRenderer);
            GhostGrid.DirectionRenderer = null;
        }

        GhostGrid.LineRenderers.Clear();
        _initialized = false;
    }
}

/*
 * Sets up the plugin's settings: nine entries bound in a BepInEx config file under the "Farming"
 * section, and every other option as a fixed value in code. The two toggle flags, SnapActive and
 * ReplantOnHarvest, can be both read and written through to their bound entries. The key shortcuts
 * are read only. Rows and Columns are plain in-memory properties that start at 2 and are not
 * stored in the file. TryGetScatterRadius and TryGetScatterAngle combine EnableScatter with the
 * matching value to decide whether scatter applies.
 */
using BepInEx.Configuration;

namespace MelreTo;

internal sealed class EncounterPlantEasilyConfig
{
    /// <summary>
    /// Each entry is created once in the constructor, and the getters below read Value on every
    /// access instead of caching, so they return whatever the entry holds at that moment.
    /// </summary>
    private readonly ConfigEntry<KeyboardShortcut> _snapToggleKey;
    private readonly ConfigEntry<KeyboardShortcut> _autoReplantToggleKey;
    private readonly ConfigEntry<bool> _snapActive;
    private readonly ConfigEntry<bool> _replantOnHarvest;
    private readonly ConfigEntry<KeyboardShortcut> _modifierKey;
    private readonly ConfigEntry<KeyboardShortcut> _increaseColumnsKey;
    private readonly ConfigEntry<KeyboardShortcut> _decreaseColumnsKey;
    private readonly ConfigEntry<KeyboardShortcut> _increaseRowsKey;
    private readonly ConfigEntry<KeyboardShortcut> _decreaseRowsKey;

    /// <summary>
    /// These are inclusive bounds that ClampGrid in the input patch applies to Rows and Columns. A
    /// 10 x 10 grid gives 100 cells, the same as MaxConcurrentPlacements.
    /// </summary>
    internal const int MinimumGridSize = 1;
    internal const int MaximumGridSize = 10;

    /// <summary>
    /// These setters do no clamping, so callers must clamp the values themselves. Because they are
    /// not bound to the file, the 2 x 2 grid comes back whenever a new config object is built.
    /// </summary>
    internal int Rows { get; set; } = 2;
    internal int Columns { get; set; } = 2;

    /// <summary>
    /// Each Bind call takes a section, a key, a default and a description. BepInEx returns the
    /// value already stored for that key if there is one, so the defaults here apply only to keys
    /// missing from the file.
    /// </summary>
    internal EncounterPlantEasilyConfig(ConfigFile config)
    {
        _snapToggleKey = config.Bind(
            "Farming",
            "Plant Grid Snapping Toggle Key",
            new KeyboardShortcut(UnityEngine.KeyCode.F10),
            "Toggle intelligent plant-grid snapping on or off.");

        _autoReplantToggleKey = config.Bind(
            "Farming",
            "Auto Replant Toggle Key",
            new KeyboardShortcut(UnityEngine.KeyCode.F6),
            "Toggle automatic crop replanting on or off.");

        _snapActive = config.Bind(
            "Farming",
            "Plant Grid Snapping",
            true,
            "Whether intelligent plant-grid snapping is currently active. F10 toggles this setting.");

        _replantOnHarvest = config.Bind(
            "Farming",
            "Auto Replant",
            true,
            "Whether harvested crops are automatically replanted when requirements are available. F6 toggles this setting.");

        _modifierKey = config.Bind(
            "Farming",
            "Plant Grid Modifier Key",
            new KeyboardShortcut(UnityEngine.KeyCode.RightControl),
            "Hold this key while using the plant grid resize keys.");

        _increaseColumnsKey = config.Bind(
            "Farming",
            "Plant Grid Increase Columns Key",
            new KeyboardShortcut(UnityEngine.KeyCode.RightArrow),
            "Increase plant grid columns by one.");

        _decreaseColumnsKey = config.Bind(
            "Farming",
            "Plant Grid Decrease Columns Key",
            new KeyboardShortcut(UnityEngine.KeyCode.LeftArrow),
            "Decrease plant grid columns by one.");

        _increaseRowsKey = config.Bind(
            "Farming",
            "Plant Grid Increase Rows Key",
            new KeyboardShortcut(UnityEngine.KeyCode.UpArrow),
            "Increase plant grid rows by one.");

        _decreaseRowsKey = config.Bind(
            "Farming",
            "Plant Grid Decrease Rows Key",
            new KeyboardShortcut(UnityEngine.KeyCode.DownArrow),
            "Decrease plant grid rows by one.");
    }

    internal KeyboardShortcut SnapToggleKey => _snapToggleKey.Value;
    internal KeyboardShortcut AutoReplantToggleKey => _autoReplantToggleKey.Value;
    internal KeyboardShortcut ModifierKey => _modifierKey.Value;
    internal KeyboardShortcut IncreaseColumnsKey => _increaseColumnsKey.Value;
    internal KeyboardShortcut DecreaseColumnsKey => _decreaseColumnsKey.Value;
    internal KeyboardShortcut IncreaseRowsKey => _increaseRowsKey.Value;
    internal KeyboardShortcut DecreaseRowsKey => _decreaseRowsKey.Value;

    /// <summary>
    /// From here on, most settings are expression-bodied constants, so each read returns the same
    /// value and the user cannot change them.
    /// </summary>
    internal bool ModActive => true;
    /// <summary>
    /// The setter writes into the bound entry, so a toggle changes the config value itself rather
    /// than a separate in-memory copy.
    /// </summary>
    internal bool SnapActive
    {
        get => _snapActive.Value;
        set => _snapActive.Value = value;
    }
    internal int MaxConcurrentPlacements => 100;
    internal bool RandomizeRotation => true;
    internal bool EnableScatter => true;
    /// <summary>
    /// Because this radius is 0, TryGetScatterRadius returns false even though EnableScatter is
    /// true.
    /// </summary>
    internal float PositionScatterRadius => 0.0f;
    internal float RotationScatterAngle => 0.0f;
    internal bool GloballyAlignGridDirections => true;
    internal bool MinimizeGridSpacing => false;
    internal GridSnappingStyle GridSnappingStyle => GridSnappingStyle.Intelligent;
    internal bool ForceAltPlacement => false;
    internal bool PreferCardinalSnapping => false;
    internal float ExtraCropSpacing => 0.0f;
    internal float ExtraSaplingSpacing => 0.0f;
    internal bool PreventPartialPlanting => false;
    internal bool PreventInvalidPlanting => true;
    internal bool UseStamina => true;
    internal bool UseDurability => true;
    internal int GhostUpdateBatchSize => 20;
    internal int BulkPlantingBatchSize => 2;
    internal bool PreventOverlappingPlacements => true;

    /// <summary>
    /// The preview, cost, hint and color values below are read by the UI and visual patches, for
    /// example ShowCost and the six line colors.
    /// </summary>
    internal float DefaultGridSpacing => 1.0f;

    // Grid preview rendering
    internal bool ShowGhostsDuringPlacement => true;
    internal bool ShowGridDirections => true;
    internal bool ShowSnapDirection => true;

    // Cost display
    internal bool ShowCost => true;
    internal CostDisplayStyle CostDisplayStyle => CostDisplayStyle.TotalCount;
    internal CostDisplayLocation CostDisplayLocation => CostDisplayLocation.RightSide;

    // Hints
    internal bool ShowHUDKeyHints => true;
    internal bool ShowHoverKeyHints => true;

    // Ghost colors
    internal bool HighlightRootPlacementGhost => true;
    /// <summary>
    /// The row, column and snap colors are used in start/end pairs as the two ends of a gradient on
    /// the three direction lines.
    /// </summary>
    internal UnityEngine.Color RootGhostHighlightColor => UnityEngine.Color.green;
    internal UnityEngine.Color RowStartColor => UnityEngine.Color.blue;
    internal UnityEngine.Color RowEndColor => UnityEngine.Color.cyan;
    internal UnityEngine.Color ColumnStartColor => UnityEngine.Color.green;
    internal UnityEngine.Color ColumnEndColor => UnityEngine.Color.yellow;
    internal UnityEngine.Color SnapStartColor => UnityEngine.Color.red;
    internal UnityEngine.Color SnapEndColor => UnityEngine.Color.magenta;

    // Harvest
    internal bool EnableBulkHarvest => false;
    internal HarvestStyle HarvestStyle => HarvestStyle.AllResources;
    internal float HarvestRadius => 3.0f;

    // Replant
    internal bool ReplantOnHarvest
    {
        get => _replantOnHarvest.Value;
        set => _replantOnHarvest.Value = value;
    }

    internal bool ShowHoverReplantHint => true;

    /// <summary>
    /// The radius is always written to the out parameter, but the method reports true only when
    /// scatter is enabled and the radius is strictly positive. With the current 0.0 it returns
    /// false.
    /// </summary>
    internal bool TryGetScatterRadius(out float radius)
    {
        radius = PositionScatterRadius;
        return EnableScatter && radius > 0.0f;
    }

    /// <summary>
    /// This follows the same rule as TryGetScatterRadius: true only when EnableScatter is set and
    /// the angle is above 0, which the current 0.0 does not meet.
    /// </summary>
    internal bool TryGetScatterAngle(out float angle)
    {
        angle = RotationScatterAngle;
        return EnableScatter && angle > 0.0f;
    }
}

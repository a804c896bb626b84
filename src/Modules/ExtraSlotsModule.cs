using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Only the config file, the log and the Harmony handle are instance state. Layout state is
    /// static because every patch method below is static and must read and write the same counts,
    /// flags and player reference.
    /// </summary>
    internal sealed class ExtraSlotsModule : Core.IQoLModule
    {
        // Additional regular rows are optional and capped at four.
        private const int MaxConfigurableExtraRows = 4;
        /// <summary>
        /// Unique key on the player that stores the applied extra-row count.
        /// ApplyLoadedInventoryLayout reads it back so the special block origin matches the
        /// coordinates the items were saved with.
        /// </summary>
        private const string ExtraRowsCharacterKey = "EncounterQoL.ExtraSlots.RegularRows.V1";
        /// <summary>
        /// Requested extra-row count; its SettingChanged handler tries to migrate the live
        /// inventory and writes the applied value back when that fails.
        /// </summary>
        private static ConfigEntry<int> _extraRowsSetting;
        /// <summary>
        /// Player whose inventory the setting handlers migrate. While it is null, a setting change
        /// only updates the applied count, because there are no items to move.
        /// </summary>
        private static Player _layoutPlayer;
        /// <summary>
        /// Set while ExtraRowsSettingChanged writes the previous value back into the config entry;
        /// that write raises SettingChanged again and the flag makes the nested call return at
        /// once.
        /// </summary>
        private static bool _handlingRowSetting;
        /// <summary>
        /// Quick cells start at special index 0. OriginalQuickCount cells stay reserved even when
        /// fewer are enabled, so Misc always begins at index 6 and saved coordinates of later
        /// groups do not move.
        /// </summary>
        internal const int QuickStart = 0;
        private const int OriginalQuickCount = 6;
        private const string QuickCountCharacterKey = "EncounterQoL.ExtraSlots.QuickCount.V1";
        private static ConfigEntry<int> _quickCountSetting;
        private static bool _handlingQuickCountSetting;
        /// <summary>
        /// Misc uses special indices 6-7, Ammo 8-10 and Food 11-13; each group keeps its original
        /// width in the layout and its configured count only decides how many of those cells are
        /// active.
        /// </summary>
        internal const int MiscStart = 6;
        internal const int OriginalMiscCount = 2;
        internal const int AmmoStart = 8;
        internal const int OriginalAmmoCount = 3;
        internal const int FoodStart = 11;
        internal const int OriginalFoodCount = 3;
        private const string MiscCountCharacterKey = "EncounterQoL.ExtraSlots.MiscCount.V1";
        private const string AmmoCountCharacterKey = "EncounterQoL.ExtraSlots.AmmoCount.V1";
        private const string FoodCountCharacterKey = "EncounterQoL.ExtraSlots.FoodCount.V1";
        private static ConfigEntry<int> _miscCountSetting;
        private static ConfigEntry<int> _ammoCountSetting;
        private static ConfigEntry<int> _foodCountSetting;
        private static bool _handlingMiscCountSetting;
        private static bool _handlingAmmoCountSetting;
        private static bool _handlingFoodCountSetting;
        /// <summary>
        /// Counts in effect for the current character. They start at the original layout and are
        /// overwritten from config at construction, then reset in PlayerSetLocalPlayerPostfix and
        /// PlayerLoadPrefix before the saved values are read.
        /// </summary>
        private static int _appliedExtraRows = 1;
        private static int _appliedQuickCount = 6;
        private static int _appliedMiscCount = 2;
        private static int _appliedAmmoCount = 3;
        private static int _appliedFoodCount = 3;
        /// <summary>
        /// Extra utility cells are indices 14-17 and the six equipment cells 18-23. With an
        /// inventory width of 8 the 24 cells fill three rows: indices 0-7, 8-15 and 16-23.
        /// </summary>
        internal const int ExtraUtilityStart = 14;
        internal const int ExtraUtilityCount = 4;
        internal const int HelmetSlot = 18;
        internal const int ChestSlot = 19;
        internal const int LegsSlot = 20;
        internal const int ShoulderSlot = 21;
        internal const int UtilitySlot = 22;
        internal const int TrinketSlot = 23;
        internal const int SpecialSlotCount = 24;
        /// <summary>
        /// Temporary item type put on a utility item's shared data while the original EquipItem
        /// runs for an extra utility cell; HumanoidEquipItemPostfix sets the type back to Utility.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType ExtraUtilityTempType = (ItemDrop.ItemData.ItemType)727;
        /// <summary>
        /// Prefab names treated as Misc items in IsMiscItem, compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> MiscPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AncientSeed", "WitheredBone", "BellFragment", "DvergrKeyFragment", "Coins"
        };
        /// <summary>
        /// Shared item names checked by IsMiscItem when the drop prefab name does not match; also
        /// compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> MiscSharedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "$item_ancientseed", "$item_witheredbone", "$item_bellfragment",
            "$item_dvergrkeyfragment", "$item_coins"
        };
        private readonly ManualLogSource _log;
        private readonly ConfigFile _config;
        private Harmony _harmony;
        /// <summary>
        /// Static copy of the log so static handlers can write to it; every use checks it for null
        /// first.
        /// </summary>
        private static ManualLogSource _staticLog;
        /// <summary>
        /// Keys written into an item's custom data by PlayerCreateTombStonePrefix: ReequipKey marks
        /// an equipped item and HandKey records "R" or "L" for the hand that held it.
        /// </summary>
        private const string ReequipKey = "EncounterQoL.ExtraSlots.Reequip";
        private const string HandKey = "EncounterQoL.ExtraSlots.Hand";
        /// <summary>
        /// Set by TombStoneOnTakeAllSuccessPostfix and consumed in
        /// PlayerUpdateTombstoneReequipPostfix, which waits while the frame counter is above zero.
        /// </summary>
        private static bool _pendingTombstoneReequip;
        private static int _pendingTombstoneReequipFrames;
        /// <summary>
        /// Hotkey entries indexed by position inside each group, sized to the original counts (6,
        /// 3, 3), so ProcessHotkeys can index them with any active count.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut>[] QuickKeys;
        internal static ConfigEntry<KeyboardShortcut>[] AmmoKeys;
        internal static ConfigEntry<KeyboardShortcut>[] FoodKeys;
        /// <summary>
        /// Item currently passed to Inventory.AddItem(item) on the player inventory. FindEmptySlot
        /// and FindFreeStackItem do not receive the item, so their prefixes read it here to route
        /// by item type; the AddItem postfix restores the previous value so nested adds unwind
        /// correctly.
        /// </summary>
        private static ItemDrop.ItemData _placementItem;
        /// <summary>
        /// Set while this module rewrites grid positions; NormalizeInventory and the
        /// OnInventoryChanged postfix return early while it is set.
        /// </summary>
        private static bool _movingItems;
        /// <summary>
        /// Set while EnsureInventoryHeight calls SetHeight, so that call cannot re-enter and the
        /// OnInventoryChanged postfix skips normalizing.
        /// </summary>
        private static bool _ensuringInventory;
        /// <summary>
        /// Set for the whole of PlayerLoadPostfix; NotifyInventoryChanged does nothing while it is
        /// set.
        /// </summary>
        private static bool _restoringLoadedInventory;
        /// <summary>
        /// Status effects of equipped extra utility items, filled only between the prefix and
        /// postfix of UpdateEquipmentStatusEffects; SEManRemoveStatusEffectPrefix blocks their
        /// removal while the set has entries.
        /// </summary>
        private static readonly HashSet<StatusEffect> ProtectedEquipmentEffects = new HashSet<StatusEffect>();
        /// <summary>
        /// True while Inventory.MoveAll moves items from an open non-tombstone container into the
        /// player inventory.
        /// </summary>
        private static bool _chestTakeAllInProgress;
        /// <summary>
        /// True while the inventory GUI handles a click that drags an item from or onto an
        /// equipment cell; HumanoidEquipItemPrefix refuses other equips during that time.
        /// </summary>
        private static bool _dedicatedEquipmentMoveInProgress;

        /// <summary>
        /// Frame number of the last ProcessHotkeys run; -1 lets the first frame through.
        /// </summary>
        private static int _lastHotkeyFrame = -1;

        /// <summary>
        /// These accessors expose the applied counts, not the config values, so callers see the
        /// layout that the items were actually moved to.
        /// </summary>
        internal static int AddedRegularRows { get { return _appliedExtraRows; } }
        internal static int QuickCount { get { return _appliedQuickCount; } }
        internal static int MiscCount { get { return _appliedMiscCount; } }
        internal static int AmmoCount { get { return _appliedAmmoCount; } }
        internal static int FoodCount { get { return _appliedFoodCount; } }

        /// <summary>
        /// True for a reserved special index whose group has been reduced. For example, QuickCount
        /// 4 makes indices 4 and 5 inactive, and FoodCount 1 makes 12 and 13 inactive, because the
        /// Food range ends at ExtraUtilityStart, which is FoodStart plus OriginalFoodCount.
        /// </summary>
        internal static bool IsInactiveConfigurableSlot(int index)
        {
            return index >= QuickCount && index < QuickStart + OriginalQuickCount
                || index >= MiscStart + MiscCount && index < MiscStart + OriginalMiscCount
                || index >= AmmoStart + AmmoCount && index < AmmoStart + OriginalAmmoCount
                || index >= FoodStart + FoodCount && index < ExtraUtilityStart;
        }

        /// <summary>
        /// Binds the layout entries and subscribes their change handlers. Each applied count starts
        /// at the bound config value; the range on each entry keeps values within 0 and the
        /// original count.
        /// </summary>
        internal ExtraSlotsModule(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _log = log;
            _staticLog = log;
            _extraRowsSetting = _config.Bind("Extra Slots - Layout", "Additional Inventory Rows", 1,
                new ConfigDescription("Extra regular inventory rows (0 to 4). Default is the existing one extra row. If reducing rows would leave items without a valid slot, the change is refused.",
                    new AcceptableValueRange<int>(0, MaxConfigurableExtraRows)));
            _extraRowsSetting.SettingChanged += ExtraRowsSettingChanged;
            _appliedExtraRows = _extraRowsSetting.Value;
            _quickCountSetting = _config.Bind("Extra Slots - Layout", "Quick Slot Count", 6,
                new ConfigDescription("Number of usable Quick Slots (0 to 6). Default is 6. Removing occupied Quick Slots moves items to free regular/remaining Quick cells, or refuses the reduction if full. The six original slot positions are reserved so other saved slot groups never shift.",
                    new AcceptableValueRange<int>(0, OriginalQuickCount)));
            _quickCountSetting.SettingChanged += QuickCountSettingChanged;
            _appliedQuickCount = _quickCountSetting.Value;
            _miscCountSetting = _config.Bind("Extra Slots - Layout", "Misc Slot Count", 2,
                new ConfigDescription("Usable Misc Slots (0 to 2); original default 2. Existing items are relocated safely, or the reduction is refused if there is no free destination.",
                    new AcceptableValueRange<int>(0, OriginalMiscCount)));
            _miscCountSetting.SettingChanged += MiscCountSettingChanged;
            _appliedMiscCount = _miscCountSetting.Value;
            _ammoCountSetting = _config.Bind("Extra Slots - Layout", "Ammo Slot Count", 3,
                new ConfigDescription("Usable Ammo Slots (0 to 3); original default 3. Disabled slots preserve their original coordinates and hotkeys. Full-inventory reductions are refused.",
                    new AcceptableValueRange<int>(0, OriginalAmmoCount)));
            _ammoCountSetting.SettingChanged += AmmoCountSettingChanged;
            _appliedAmmoCount = _ammoCountSetting.Value;
            _foodCountSetting = _config.Bind("Extra Slots - Layout", "Food Slot Count", 3,
                new ConfigDescription("Usable Food Slots (0 to 3); original default 3. Occupied removed slots are safely relocated or the reduction is refused. Hotkeys are preserved.",
                    new AcceptableValueRange<int>(0, OriginalFoodCount)));
            _foodCountSetting.SettingChanged += FoodCountSettingChanged;
            _appliedFoodCount = _foodCountSetting.Value;
            // Hotkeys are bound last; the layout entries do not depend on them.
            BindHotkeys();
        }

        public string Name { get { return "Extra Slots"; } }

        /// <summary>
        /// Quick Slot defaults are LeftAlt plus the top-row digit keys; KeyCode.Alpha1 + i relies
        /// on the digit keys having consecutive enum values, giving Alpha1 to Alpha6. Ammo defaults
        /// to keypad 4-6 and Food to keypad 1-3.
        /// </summary>
        private void BindHotkeys()
        {
            QuickKeys = new ConfigEntry<KeyboardShortcut>[6];
            for (int i = 0; i < 6; i++)
                QuickKeys[i] = _config.Bind("Extra Slots - Hotkeys", "Quick Slot " + (i + 1),
                    new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt), "Hotkey for Quick Slot " + (i + 1) + ".");
            AmmoKeys = new ConfigEntry<KeyboardShortcut>[3];
            AmmoKeys[0] = _config.Bind("Extra Slots - Hotkeys", "Ammo Slot 1", new KeyboardShortcut(KeyCode.Keypad4), "Select Ammo Slot 1.");
            AmmoKeys[1] = _config.Bind("Extra Slots - Hotkeys", "Ammo Slot 2", new KeyboardShortcut(KeyCode.Keypad5), "Select Ammo Slot 2.");
            AmmoKeys[2] = _config.Bind("Extra Slots - Hotkeys", "Ammo Slot 3", new KeyboardShortcut(KeyCode.Keypad6), "Select Ammo Slot 3.");
            FoodKeys = new ConfigEntry<KeyboardShortcut>[3];
            FoodKeys[0] = _config.Bind("Extra Slots - Hotkeys", "Food Slot 1", new KeyboardShortcut(KeyCode.Keypad1), "Use Food Slot 1.");
            FoodKeys[1] = _config.Bind("Extra Slots - Hotkeys", "Food Slot 2", new KeyboardShortcut(KeyCode.Keypad2), "Use Food Slot 2.");
            FoodKeys[2] = _config.Bind("Extra Slots - Hotkeys", "Food Slot 3", new KeyboardShortcut(KeyCode.Keypad3), "Use Food Slot 3.");
        }
        /// <summary>
        /// Creates the Harmony instance and patches each game method by name and parameter types. A
        /// target that cannot be found is logged and skipped, so the other patches still apply.
        /// </summary>
        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.extraslots");
            Patch(typeof(Player), "SetLocalPlayer", Type.EmptyTypes, null, "PlayerSetLocalPlayerPostfix");
            // The Load prefix grows the grid before saved items are restored and the postfix then
            // rebuilds the saved layout.
            Patch(typeof(Player), "Load", new Type[] { typeof(ZPackage) }, "PlayerLoadPrefix", "PlayerLoadPostfix");
            Patch(typeof(Player), "SetInventorySize", new Type[] { typeof(int) }, null, "PlayerSetInventorySizePostfix");
            Patch(typeof(Humanoid), "DropInvalidItems", Type.EmptyTypes, "HumanoidDropInvalidItemsPrefix", null);
            Patch(typeof(Player), "OnInventoryChanged", Type.EmptyTypes, null, "PlayerOnInventoryChangedPostfix");
            // The single-argument AddItem is wrapped so its prefix can record the item being
            // placed for the FindEmptySlot and FindFreeStackItem prefixes that run inside it.
            Patch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) }, "InventoryAddItemPrefix", "InventoryAddItemPostfix");
            // MoveAll is wrapped to mark a chest take-all, during which
            // InventoryPositionalAddItemPrefix refuses positional adds into the player inventory.
            Patch(typeof(Inventory), "MoveAll", new Type[] { typeof(Inventory) }, "InventoryMoveAllPrefix", "InventoryMoveAllPostfix");
            Patch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }, "InventoryPositionalAddItemPrefix", null);
            Patch(typeof(Inventory), "FindFreeStackItem", new Type[] { typeof(string), typeof(int), typeof(float) }, "InventoryFindFreeStackItemPrefix", null);
            Patch(typeof(Inventory), "FindEmptySlot", new Type[] { typeof(bool) }, "InventoryFindEmptySlotPrefix", null);
            Patch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) }, "InventoryCanAddItemPrefix", null);
            // DropItem and OnSelectedItem cover drag and drop in the inventory window: the first
            // checks what a special cell accepts and the second flags drags that touch equipment
            // cells.
            Patch(typeof(InventoryGrid), "DropItem", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(Vector2i) }, "InventoryGridDropItemPrefix", "InventoryGridDropItemPostfix");
            Patch(typeof(InventoryGui), "OnSelectedItem", new Type[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) }, "InventoryGuiOnSelectedItemPrefix", "InventoryGuiOnSelectedItemPostfix");
            Patch(typeof(InventoryGui), "UpdateInventory", new Type[] { typeof(Player) }, null, "InventoryGuiUpdateInventoryPostfix");
            Patch(typeof(InventoryGui), "Update", Type.EmptyTypes, null, "InventoryGuiUpdatePostfix");
            Patch(typeof(Hud), "Awake", Type.EmptyTypes, null, "HudAwakePostfix");
            Patch(typeof(Hud), "Update", Type.EmptyTypes, null, "HudUpdatePostfix");
            Patch(typeof(Player), "UseHotbarItem", new Type[] { typeof(int) }, "PlayerUseHotbarItemPrefix", null);
            // The equip, status-effect, weight, eitr, durability, armor, modifier and set-count
            // patches below add the equipped extra utility items into the totals the game computes
            // for equipped gear.
            Patch(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) }, "HumanoidEquipItemPrefix", "HumanoidEquipItemPostfix");
            Patch(typeof(Humanoid), "IsItemEquiped", new Type[] { typeof(ItemDrop.ItemData) }, null, "HumanoidIsItemEquipedPostfix");
            Patch(typeof(Humanoid), "UnequipAllItems", Type.EmptyTypes, null, "HumanoidUnequipAllItemsPostfix");
            Patch(typeof(Humanoid), "UpdateEquipmentStatusEffects", Type.EmptyTypes, "HumanoidUpdateEquipmentStatusEffectsPrefix", "HumanoidUpdateEquipmentStatusEffectsPostfix");
            Patch(typeof(SEMan), "RemoveStatusEffect", new Type[] { typeof(int), typeof(bool) }, "SEManRemoveStatusEffectPrefix", null);
            Patch(typeof(Humanoid), "GetEquipmentWeight", Type.EmptyTypes, null, "HumanoidGetEquipmentWeightPostfix");
            Patch(typeof(Player), "GetEquipmentEitrRegenModifier", Type.EmptyTypes, null, "PlayerGetEquipmentEitrRegenModifierPostfix");
            Patch(typeof(Humanoid), "UpdateEquipment", new Type[] { typeof(float) }, null, "HumanoidUpdateEquipmentPostfix");
            // A null argument list makes Patch look this method up by name only.
            Patch(typeof(Player), "ApplyArmorDamageMods", null, null, "PlayerApplyArmorDamageModsPostfix");
            Patch(typeof(Player), "UpdateModifiers", Type.EmptyTypes, null, "PlayerUpdateModifiersPostfix");
            Patch(typeof(Humanoid), "GetSetCount", new Type[] { typeof(string) }, null, "HumanoidGetSetCountPostfix");
            Patch(typeof(Player), "CreateTombStone", Type.EmptyTypes, "PlayerCreateTombStonePrefix", null);
            Patch(typeof(Container), "Awake", Type.EmptyTypes, "ContainerAwakePrefix", null);
            Patch(typeof(TombStone), "OnTakeAllSuccess", Type.EmptyTypes, null, "TombStoneOnTakeAllSuccessPostfix");
            Patch(typeof(Player), "Update", Type.EmptyTypes, null, "PlayerUpdateTombstoneReequipPostfix");
            // StackAll is patched separately because its overload is chosen by the type of its
            // first parameter rather than by a full signature.
            PatchStackAll();
            _log.LogInfo("Extra Slots initialized: extra rows=" + AddedRegularRows + ", quick=" + QuickCount + ", ammo=" + AmmoCount + ", food=" + FoodCount + ", misc=" + MiscCount + "; original 24 special positions reserved.");
        }
        /// <summary>
        /// Resolves the game method and the named prefix and postfix on this class. A helper name
        /// that is not found here leaves that half unpatched without a warning; only a missing game
        /// method is logged.
        /// </summary>
        private void Patch(Type type, string methodName, Type[] arguments, string prefix, string postfix)
        {
            MethodInfo original;
            try
            {
                // With no argument list AccessTools.Method matches by name only; an exception from
                // the lookup is treated the same as a missing method.
                original = arguments == null
                    ? AccessTools.Method(type, methodName)
                    : AccessTools.Method(type, methodName, arguments);
            }
            catch
            {
                original = null;
            }
            if (original == null)
            {
                _log.LogWarning("Extra Slots could not find " + type.Name + "." + methodName + ".");
                return;
            }
            HarmonyMethod prefixMethod = null;
            HarmonyMethod postfixMethod = null;
            if (!string.IsNullOrEmpty(prefix))
            {
                var method = AccessTools.Method(typeof(ExtraSlotsModule), prefix);
                if (method != null)
                {
                    prefixMethod = new HarmonyMethod(method);
                }
            }
            if (!string.IsNullOrEmpty(postfix))
            {
                var method = AccessTools.Method(typeof(ExtraSlotsModule), postfix);
                if (method != null)
                {
                    postfixMethod = new HarmonyMethod(method);
                }
            }
            _harmony.Patch(original, prefix: prefixMethod, postfix: postfixMethod);
        }

        /// <summary>
        /// Finds the first declared StackAll whose first parameter is an Inventory, whatever its
        /// remaining parameters are. The prefix reads that argument from __args by position.
        /// </summary>
        private void PatchStackAll()
        {
            // Select the StackAll overload whose first parameter is an Inventory.
            MethodInfo stack = AccessTools.GetDeclaredMethods(typeof(Inventory))
                .FirstOrDefault(method => method.Name == "StackAll"
                    && method.GetParameters().Length >= 1
                    && method.GetParameters()[0].ParameterType == typeof(Inventory));
            if (stack == null)
            {
                _log.LogWarning("Extra Slots could not find Inventory.StackAll.");
                return;
            }
            _harmony.Patch(stack,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ExtraSlotsModule), "InventoryStackAllPrefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ExtraSlotsModule), "InventoryStackAllPostfix")));
        }

        /// <summary>
        /// Reads the row count the game stores under the "invrows" key, with a floor of 1. A null
        /// player, a missing key or an unparsable value gives 4.
        /// </summary>
        internal static int GetNativeRows(Player player)
        {
            string raw;
            int rows;
            if (player != null && player.TryGetUniqueKeyValue("invrows", out raw) && int.TryParse(raw, out rows))
                return Math.Max(1, rows);
            return 4;
        }

        /// <summary>
        /// Regular rows shown in the grid, for example 4 native rows plus 1 added row gives 5.
        /// Special cells start on the row with this index.
        /// </summary>
        internal static int GetVisibleRows(Player player)
        {
            return Math.Max(1, GetNativeRows(player) + AddedRegularRows);
        }

        /// <summary>
        /// Ceiling division of 24 cells by the width: width 8 gives (24 + 7) / 8 = 3 rows, width 5
        /// gives 28 / 5 = 5 rows, and a width of 0 or less is treated as 1, giving 24 rows.
        /// </summary>
        internal static int GetSpecialRows(int width)
        {
            width = Math.Max(1, width);
            return (SpecialSlotCount + width - 1) / width;
        }

        /// <summary>
        /// Total height needed for the current layout, for example 5 visible rows plus 3 special
        /// rows at width 8 gives 8.
        /// </summary>
        internal static int GetFullRows(Player player, int width)
        {
            return GetVisibleRows(player) + GetSpecialRows(width);
        }

        /// <summary>
        /// Maps a special index to its grid cell, assuming width 8 when no inventory is given. With
        /// 5 visible rows and width 8, ChestSlot 19 maps to (19 % 8, 5 + 19 / 8) = (3, 7).
        /// </summary>
        internal static Vector2i GetSpecialPosition(Player player, Inventory inventory, int index)
        {
            int width = inventory != null ? Math.Max(1, inventory.GetWidth()) : 8;
            int originY = GetVisibleRows(player);
            return new Vector2i(index % width, originY + index / width);
        }

        /// <summary>
        /// Inverse of GetSpecialPosition. Cells in the regular rows or outside the width return
        /// false, as does any cell past index 23 in a partly used last row. For example, with 5
        /// visible rows and width 8, (3, 7) gives row 2 and index 2 * 8 + 3 = 19.
        /// </summary>
        internal static bool TryGetSpecialIndex(Player player, Inventory inventory, Vector2i position, out int index)
        {
            index = -1;
            if (inventory == null)
                return false;
            int width = Math.Max(1, inventory.GetWidth());
            int originY = GetVisibleRows(player);
            if (position.x < 0 || position.x >= width || position.y < originY)
                return false;
            int row = position.y - originY;
            index = row * width + position.x;
            return index >= 0 && index < SpecialSlotCount;
        }

        /// <summary>
        /// Uses the item's stored grid position in the player's own inventory.
        /// </summary>
        internal static bool TryGetSpecialIndex(Player player, ItemDrop.ItemData item, out int index)
        {
            index = -1;
            if (player == null || item == null)
                return false;
            return TryGetSpecialIndex(player, player.GetInventory(), item.m_gridPos, out index);
        }

        /// <summary>
        /// Without a layout player the request is stored directly, since no items need moving. With
        /// one, TryMigrateExtraRows either commits the move, including the new applied value, or
        /// returns false, after which the entry is reset to the applied count.
        /// </summary>
        private static void ExtraRowsSettingChanged(object sender, EventArgs args)
        {
            if (_handlingRowSetting || _extraRowsSetting == null)
                return;
            int requested = _extraRowsSetting.Value;
            var player = _layoutPlayer;
            if (player == null || player.GetInventory() == null)
            {
                _appliedExtraRows = requested;
                return;
            }
            if (TryMigrateExtraRows(player, requested))
            {
                if (_staticLog != null)
                    _staticLog.LogInfo("Extra inventory rows applied: " + requested + ".");
                return;
            }
            // Writing the old value raises SettingChanged again; _handlingRowSetting makes that
            // nested call return before it tries another migration.
            try
            {
                _handlingRowSetting = true;
                _extraRowsSetting.Value = _appliedExtraRows;
            }
            finally
            {
                _handlingRowSetting = false;
            }
            if (_staticLog != null)
                _staticLog.LogWarning("Additional Inventory Rows change refused: no safe slot layout was available for every item.");
        }

        /// <summary>
        /// Same flow as ExtraRowsSettingChanged, using TryApplyQuickCount and its own guard flag.
        /// </summary>
        private static void QuickCountSettingChanged(object sender, EventArgs args)
        {
            if (_handlingQuickCountSetting || _quickCountSetting == null)
                return;
            int requested = _quickCountSetting.Value;
            var player = _layoutPlayer;
            if (player == null || player.GetInventory() == null)
            {
                _appliedQuickCount = requested;
                return;
            }
            if (TryApplyQuickCount(player, requested))
            {
                if (_staticLog != null)
                    _staticLog.LogInfo("Quick Slot count applied: " + requested + ".");
                return;
            }
            try
            {
                _handlingQuickCountSetting = true;
                _quickCountSetting.Value = _appliedQuickCount;
            }
            finally
            {
                _handlingQuickCountSetting = false;
            }
            if (_staticLog != null)
                _staticLog.LogWarning("Quick Slot count reduction refused: no safe location for every removed Quick Slot item.");
        }

        /// <summary>
        /// Plans the new positions before changing anything. Every item must lie inside the grid
        /// and no two may share a cell. Items in Quick cells at or past the requested count are
        /// evicted and placed first in free regular cells, scanning from the top left, then in the
        /// still-active Quick cells. Any failure returns false with no item moved. Raising the
        /// count evicts nothing and only updates the applied value.
        /// </summary>
        private static bool TryApplyQuickCount(Player player, int requested)
        {
            if (player == null || requested < 0 || requested > OriginalQuickCount)
                return false;
            var inventory = player.GetInventory();
            if (inventory == null)
                return false;
            int width = inventory.GetWidth();
            int visibleRows = GetVisibleRows(player);
            if (width <= 0 || visibleRows <= 0)
                return false;
            var items = inventory.GetAllItems();
            var next = new Dictionary<ItemDrop.ItemData, Vector2i>();
            var used = new HashSet<long>();
            var evicted = new List<ItemDrop.ItemData>();
            int specialRows = GetSpecialRows(width);
            int totalRows = visibleRows + specialRows;
            foreach (var item in items)
            {
                if (item == null)
                    continue;
                Vector2i position = item.m_gridPos;
                if (position.x < 0 || position.x >= width || position.y < 0 || position.y >= totalRows)
                    return false;
                // Only meaningful when the item is below the regular rows; for items in the
                // regular rows this value is negative, and the y check keeps them out of the
                // eviction test. For example, at width 8 with 5 visible rows, an item at (5, 5) is
                // Quick index 5 and is evicted when the requested count is 4.
                int special = (position.y - visibleRows) * width + position.x;
                if (position.y >= visibleRows && special >= requested && special < OriginalQuickCount)
                {
                    evicted.Add(item);
                    continue;
                }
                // Packs a cell into one long key, with y in the high 32 bits and x in the low 32
                // bits; (3, 7) becomes 7 * 2^32 + 3 = 30064771075. The Add fails on a second item
                // in the same cell, which rejects the plan.
                long key = ((long)position.y << 32) | (uint)position.x;
                if (!used.Add(key))
                    return false;
            }
            foreach (var item in evicted)
            {
                bool placed = false;
                // Adding the key both tests and reserves the cell, so two evicted items cannot be
                // planned into the same free cell; break leaves the row scan and placed ends the
                // outer loop.
                for (int y = 0; y < visibleRows && !placed; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        long key = ((long)y << 32) | (uint)x;
                        if (used.Add(key))
                        {
                            next.Add(item, new Vector2i(x, y));
                            placed = true;
                            break;
                        }
                    }
                }
                // Fallback when the regular rows are full: Quick cells below the requested count
                // that are not occupied or already planned, e.g. index 2 when an item is evicted
                // from index 5 and the count becomes 4.
                for (int index = 0; index < requested && !placed; index++)
                {
                    Vector2i p = new Vector2i(index % width, visibleRows + index / width);
                    long key = ((long)p.y << 32) | (uint)p.x;
                    if (used.Add(key))
                    {
                        next.Add(item, p);
                        placed = true;
                    }
                }
                if (!placed)
                    return false;
            }
            // Positions and the applied count change under _movingItems, so the inventory-changed
            // hooks do not normalize items halfway through the move. The count is saved on the
            // character so the next load uses the same Quick layout.
            try
            {
                _movingItems = true;
                foreach (var pair in next)
                    pair.Key.m_gridPos = pair.Value;
                _appliedQuickCount = requested;
                player.AddUniqueKeyValue(QuickCountCharacterKey, requested.ToString());
                NotifyInventoryChanged(inventory);
            }
            finally
            {
                _movingItems = false;
            }
            // Runs after the flag is cleared; the grid is rebuilt only when the inventory window
            // is open, and the UI hides or shows Quick cells to match the new count.
            RefreshInventoryGridAfterResize(player, inventory);
            ExtraSlotsUi.SetQuickCellsVisible(requested);
            return true;
        }

        /// <summary>
        /// Each group's handler passes its start index, original size, character key and a
        /// reference to its own applied count and guard flag to the shared handler.
        /// </summary>
        private static void MiscCountSettingChanged(object sender, EventArgs args)
        {
            HandleSpecialGroupSettingChanged(_miscCountSetting, MiscStart, OriginalMiscCount, MiscCountCharacterKey, "Misc", ref _appliedMiscCount, ref _handlingMiscCountSetting);
        }

        private static void AmmoCountSettingChanged(object sender, EventArgs args)
        {
            HandleSpecialGroupSettingChanged(_ammoCountSetting, AmmoStart, OriginalAmmoCount, AmmoCountCharacterKey, "Ammo", ref _appliedAmmoCount, ref _handlingAmmoCountSetting);
        }

        private static void FoodCountSettingChanged(object sender, EventArgs args)
        {
            HandleSpecialGroupSettingChanged(_foodCountSetting, FoodStart, OriginalFoodCount, FoodCountCharacterKey, "Food", ref _appliedFoodCount, ref _handlingFoodCountSetting);
        }

        /// <summary>
        /// Shared form of the row and Quick handlers. The ref parameters let one body update
        /// whichever group's applied count and guard flag are passed in, including the write-back
        /// of the old value when the plan fails.
        /// </summary>
        private static void HandleSpecialGroupSettingChanged(ConfigEntry<int> entry, int start, int originalCount, string characterKey, string label, ref int applied, ref bool handling)
        {
            if (handling || entry == null)
                return;
            int requested = entry.Value;
            var player = _layoutPlayer;
            if (player == null || player.GetInventory() == null)
            {
                applied = requested;
                return;
            }
            if (TryApplySpecialGroupCount(player, start, originalCount, requested, characterKey))
            {
                if (_staticLog != null)
                    _staticLog.LogInfo(label + " Slot count applied: " + requested + ".");
                return;
            }
            try
            {
                handling = true;
                entry.Value = applied;
            }
            finally
            {
                handling = false;
            }
            if (_staticLog != null)
                _staticLog.LogWarning(label + " Slot count reduction refused: no safe location for every removed slot item.");
        }

        /// <summary>
        /// Plans a count change for a group whose cells are start to start + originalCount - 1.
        /// Cells from start + requested up to that end are evicted; for Ammo with requested 1 these
        /// are indices 9 and 10. Evicted items go to free regular cells, then active Quick cells,
        /// then any free active cell of the same group. A final pass checks the whole mapping
        /// before anything is committed.
        /// </summary>
        private static bool TryApplySpecialGroupCount(Player player, int start, int originalCount, int requested, string characterKey)
        {
            if (player == null || requested < 0 || requested > originalCount)
                return false;
            var inventory = player.GetInventory();
            if (inventory == null)
                return false;
            int width = inventory.GetWidth();
            int visibleRows = GetVisibleRows(player);
            if (width <= 0 || visibleRows <= 0)
                return false;
            int totalRows = visibleRows + GetSpecialRows(width);
            var items = inventory.GetAllItems();
            var next = new Dictionary<ItemDrop.ItemData, Vector2i>();
            var used = new HashSet<long>();
            var evicted = new List<ItemDrop.ItemData>();
            foreach (var item in items)
            {
                if (item == null)
                    continue;
                Vector2i position = item.m_gridPos;
                if (position.x < 0 || position.x >= width || position.y < 0 || position.y >= totalRows)
                    return false;
                int special = (position.y - visibleRows) * width + position.x;
                if (position.y >= visibleRows && special >= start + requested && special < start + originalCount)
                {
                    evicted.Add(item);
                    continue;
                }
                long key = ((long)position.y << 32) | (uint)position.x;
                if (!used.Add(key))
                    return false;
            }
            foreach (var item in evicted)
            {
                bool placed = false;
                for (int y = 0; y < visibleRows && !placed; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        long key = ((long)y << 32) | (uint)x;
                        if (used.Add(key))
                        {
                            next.Add(item, new Vector2i(x, y));
                            placed = true;
                            break;
                        }
                    }
                }
                // Quick cells accept any item in SlotAccepts, so evicted Misc, Ammo or Food items
                // may land there; the applied QuickCount decides which Quick cells are active.
                for (int q = 0; q < QuickCount && !placed; q++)
                {
                    Vector2i p = new Vector2i(q % width, visibleRows + q / width);
                    long key = ((long)p.y << 32) | (uint)p.x;
                    if (used.Add(key))
                    {
                        next.Add(item, p);
                        placed = true;
                    }
                }
                // Last resort: the group's remaining active cells, from start up to start +
                // requested - 1.
                for (int index = 0; index < requested && !placed; index++)
                {
                    int specialIndex = start + index;
                    Vector2i p = new Vector2i(specialIndex % width, visibleRows + specialIndex / width);
                    long key = ((long)p.y << 32) | (uint)p.x;
                    if (used.Add(key))
                    {
                        next.Add(item, p);
                        placed = true;
                    }
                }
                if (!placed)
                    return false;
            }

            // Validate the whole mapping before touching UI/state.
            var validated = new HashSet<long>();
            // Rebuilds each item's final cell, whether moved or unchanged, and rejects the plan if
            // any cell is out of the grid or taken twice.
            foreach (var item in items)
            {
                if (item == null)
                    continue;
                Vector2i target;
                if (!next.TryGetValue(item, out target))
                    target = item.m_gridPos;
                if (target.x < 0 || target.x >= width || target.y < 0 || target.y >= totalRows || !validated.Add(((long)target.y << 32) | (uint)target.x))
                    return false;
            }
            try
            {
                _movingItems = true;
                foreach (var pair in next)
                    pair.Key.m_gridPos = pair.Value;
                // Sets the applied count before the inventory-changed notification, so listeners
                // see the reduced group.
                SetAppliedSpecialGroupCount(start, requested);
                player.AddUniqueKeyValue(characterKey, requested.ToString());
                NotifyInventoryChanged(inventory);
            }
            finally
            {
                _movingItems = false;
            }
            RefreshInventoryGridAfterResize(player, inventory);
            // Cell visibility for all configurable groups is refreshed from the applied counts.
            ExtraSlotsUi.SetConfiguredCellsVisible();
            return true;
        }

        /// <summary>
        /// The start index identifies the group; any other start value leaves every count
        /// unchanged.
        /// </summary>
        private static void SetAppliedSpecialGroupCount(int start, int count)
        {
            if (start == MiscStart) _appliedMiscCount = count;
            else if (start == AmmoStart) _appliedAmmoCount = count;
            else if (start == FoodStart) _appliedFoodCount = count;
        }

        /// <summary>
        /// Used while loading a character. The saved count, or the original count when the key is
        /// missing or out of range, becomes the applied count first, so special coordinates are
        /// read as they were saved. Migration then goes to the config value. On failure the entry
        /// is set back to the saved count; for example, saved Ammo 3, config 1, and no free regular
        /// or Quick cell for the two evicted stacks keeps 3.
        /// </summary>
        private static void ApplySavedSpecialGroupCount(Player player, int start, int originalCount, ConfigEntry<int> setting, string characterKey, string label, ref int applied, ref bool handling)
        {
            int count = originalCount;
            string raw;
            int saved;
            if (player.TryGetUniqueKeyValue(characterKey, out raw) && int.TryParse(raw, out saved) && saved >= 0 && saved <= originalCount)
                count = saved;
            applied = count;
            int requested = setting != null ? setting.Value : originalCount;
            if (TryApplySpecialGroupCount(player, start, originalCount, requested, characterKey))
                return;
            if (setting != null)
            {
                try
                {
                    handling = true;
                    setting.Value = count;
                }
                finally
                {
                    handling = false;
                }
            }
            if (_staticLog != null)
                _staticLog.LogWarning(label + " Slots remain at " + count + ": insufficient free space for safe migration.");
        }

        /// <summary>
        /// Moves between old and new extra-row counts. The whole special block shifts by the row
        /// difference, items in rows being removed are re-homed, and items below the old special
        /// block make the move fail. For example, with 4 native rows, width 8 and a change from 1
        /// to 0, special rows 5-7 move to 4-6, items in row 4 move to free cells in rows 0-3 or to
        /// Quick cells on row 4, and the height becomes 7.
        /// </summary>
        private static bool TryMigrateExtraRows(Player player, int requested)
        {
            if (player == null || requested < 0 || requested > MaxConfigurableExtraRows)
                return false;
            var inventory = player.GetInventory();
            if (inventory == null)
                return false;
            int oldExtra = _appliedExtraRows;
            int oldVisibleRows = GetNativeRows(player) + oldExtra;
            int newVisibleRows = GetNativeRows(player) + requested;
            int width = Math.Max(1, inventory.GetWidth());
            int delta = newVisibleRows - oldVisibleRows;
            if (delta == 0)
            {
                // With no row difference only bounds are checked and the height is set to the
                // exact size. On load this trims a grid that was enlarged to hold up to four extra
                // rows.
                int rowsOnly = newVisibleRows + GetSpecialRows(width);
                foreach (var item in inventory.GetAllItems())
                {
                    if (item == null)
                        continue;
                    if (item.m_gridPos.x < 0 || item.m_gridPos.x >= width || item.m_gridPos.y < 0 || item.m_gridPos.y >= rowsOnly)
                        return false;
                }
                if (inventory.GetHeight() != rowsOnly)
                {
                    inventory.SetHeight(rowsOnly);
                    NotifyInventoryChanged(inventory);
                }
                player.AddUniqueKeyValue(ExtraRowsCharacterKey, requested.ToString());
                RefreshInventoryGridAfterResize(player, inventory);
                return true;
            }

            var moved = new Dictionary<ItemDrop.ItemData, Vector2i>();
            var occupied = new HashSet<long>();
            var genericOverflow = new List<ItemDrop.ItemData>();
            var items = inventory.GetAllItems();
            int specialCount = GetSpecialRows(width);
            foreach (var item in items)
            {
                if (item == null)
                    continue;
                Vector2i position = item.m_gridPos;
                if (position.x < 0 || position.x >= width || position.y < 0)
                    return false;
                // Every item of the old special block moves by delta rows, e.g. delta -1 moves a
                // helmet at (2, 7) to (2, 6); its new cell is reserved so overflow items cannot be
                // planned on top of it.
                if (position.y >= oldVisibleRows && position.y < oldVisibleRows + specialCount)
                {
                    Vector2i dropped = new Vector2i(position.x, position.y + delta);
                    moved.Add(item, dropped);
                    if (!occupied.Add(((long)dropped.y << 32) | (uint)dropped.x))
                        return false;
                }
                else if (position.y >= newVisibleRows && position.y < oldVisibleRows)
                {
                    // Rows being removed hold ordinary main-bag storage items,
                    // not protected special slots.
                    genericOverflow.Add(item);
                }
                else if (position.y < oldVisibleRows + specialCount)
                {
                    // Items staying in the kept regular rows hold their cell; a duplicate cell
                    // rejects the whole plan.
                    if (!occupied.Add(((long)position.y << 32) | (uint)position.x))
                        return false;
                }
                else
                {
                    // The item lies below the old special block, where no cell of the new layout
                    // can hold it.
                    return false;
                }
            }

            // Overflow items get the first free cell of the new regular rows, scanning from the
            // top left, then an active Quick cell at the block's new position; Quick cells already
            // used by moved items were reserved in the loop above.
            foreach (var item in genericOverflow)
            {
                bool placed = false;
                for (int y = 0; y < newVisibleRows && !placed; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        long key = ((long)y << 32) | (uint)x;
                        if (occupied.Add(key))
                        {
                            moved.Add(item, new Vector2i(x, y));
                            placed = true;
                            break;
                        }
                    }
                }
                for (int index = 0; index < QuickCount && !placed; index++)
                {
                    Vector2i p = new Vector2i(index % width, newVisibleRows + index / width);
                    long key = ((long)p.y << 32) | (uint)p.x;
                    if (occupied.Add(key))
                    {
                        moved.Add(item, p);
                        placed = true;
                    }
                }
                if (!placed)
                    return false;
            }

            // Final bounds check against the new height before anything is written.
            int newHeight = newVisibleRows + specialCount;
            foreach (var item in items)
            {
                if (item == null)
                    continue;
                Vector2i target;
                if (!moved.TryGetValue(item, out target))
                    target = item.m_gridPos;
                if (target.x < 0 || target.x >= width || target.y < 0 || target.y >= newHeight)
                    return false;
            }

            try
            {
                _movingItems = true;
                foreach (var pair in moved)
                    pair.Key.m_gridPos = pair.Value;
                _appliedExtraRows = requested;
                // Positions, applied count, height and the saved key change together under
                // _movingItems, so no normalize pass sees a half-moved layout.
                inventory.SetHeight(newHeight);
                player.AddUniqueKeyValue(ExtraRowsCharacterKey, requested.ToString());
                NotifyInventoryChanged(inventory);
            }
            finally
            {
                _movingItems = false;
            }

            RefreshInventoryGridAfterResize(player, inventory);
            return true;
        }

        /// <summary>
        /// Calls Inventory.Changed unless a loaded inventory is being restored. A
        /// NullReferenceException raised inside UpdateKnownRecipesList is swallowed only when
        /// DiagnoseInvalidRecipePieces finds and logs an invalid piece; the filter runs before the
        /// stack unwinds, and any other exception propagates to the caller.
        /// </summary>
        private static void NotifyInventoryChanged(Inventory inventory)
        {
            if (_restoringLoadedInventory || inventory == null)
                return;
            try
            {
                inventory.Changed();
            }
            catch (NullReferenceException exception) when
                (exception.StackTrace != null
                 && exception.StackTrace.IndexOf(
                     "UpdateKnownRecipesList",
                     StringComparison.Ordinal) >= 0
                 && DiagnoseInvalidRecipePieces(inventory))
            {
                if (_staticLog != null)
                {
                    _staticLog.LogWarning("[ExtraSlotsDiag] Invalid build prefab interrupted recipe refresh. Inventory layout processing continued.");
                }
            }
        }

        /// <summary>
        /// Gathers the piece tables of the inventory's items and counts null tables, null prefabs
        /// and prefabs lacking a Piece component, logging each with its table and index. It returns
        /// true only when at least one is found; an error inside the check returns false, so the
        /// original exception is rethrown.
        /// </summary>
        private static bool DiagnoseInvalidRecipePieces(Inventory inventory)
        {
            try
            {
                var tables = new List<PieceTable>();
                inventory.GetAllPieceTables(tables);
                int invalid = 0;
                foreach (var table in tables)
                {
                    if (table == null || table.m_pieces == null)
                    {
                        if (_staticLog != null)
                        {
                            _staticLog.LogWarning("[ExtraSlotsDiag] Invalid piece table.");
                        }
                        invalid++;
                        continue;
                    }
                    for (int i = 0; i < table.m_pieces.Count; i++)
                    {
                        var prefab = table.m_pieces[i];
                        // Unity's overloaded null comparison also treats a destroyed object as
                        // null, so destroyed prefabs are counted here too.
                        if (prefab == null)
                        {
                            if (_staticLog != null)
                            {
                                _staticLog.LogWarning("[ExtraSlotsDiag] Null/destroyed prefab: table=" +
                                    table.name + ", index=" + i);
                            }
                            invalid++;
                        }
                        else if (prefab.GetComponent<Piece>() == null)
                        {
                            if (_staticLog != null)
                            {
                                _staticLog.LogWarning("[ExtraSlotsDiag] Missing Piece component: prefab=" +
                                    prefab.name + ", table=" + table.name + ", index=" + i);
                            }
                            invalid++;
                        }
                    }
                }

                if (invalid == 0 && _staticLog != null)
                {
                    _staticLog.LogWarning("[ExtraSlotsDiag] Recipe refresh failed, but no invalid prefab was identified.");
                }
                return invalid > 0;
            }
            catch (Exception exception)
            {
                if (_staticLog != null)
                {
                    _staticLog.LogWarning("[ExtraSlotsDiag] Diagnostic failed: " + exception.Message);
                }
                return false;
            }
        }

        private static void RefreshInventoryGridAfterResize(Player player, Inventory inventory)
        {
            // Vanilla grids cache the row count when the bag window is opened.
            // The new regular row and later static slots would otherwise remain
            // hidden or clipped until the window is closed and reopened.
            if (player != Player.m_localPlayer || !InventoryGui.IsVisible())
                return;
            // Requires the GUI instance, its player grid and the grid root before rebuilding;
            // otherwise the grid is left for the next UpdateInventory call.
            var inventoryGui = InventoryGui.instance;
            if (inventoryGui == null || inventoryGui.m_playerGrid == null || inventoryGui.m_playerGrid.m_gridRoot == null)
                return;
            // Rebuilds the player grid at the new height, then re-applies this module's layout to
            // the special cells.
            inventoryGui.m_playerGrid.UpdateInventory(inventory, player, null);
            ExtraSlotsUi.UpdateInventoryLayout(inventoryGui, player);
        }

        private static bool SamePosition(Vector2i a, Vector2i b)
        {
            return a.x == b.x && a.y == b.y;
        }

        private static bool IsPlayerInventory(Inventory inventory)
        {
            var player = Player.m_localPlayer;
            return player != null
                && inventory != null
                && player.GetInventory() == inventory;
        }

        internal static void EnsureInventoryHeight(Player player)
        {
            EnsureInventoryHeight(player, 0);
        }

        /// <summary>
        /// Grows the height and never shrinks it. The required height is the larger of the full
        /// layout and native rows plus minimumExtraRows plus the special rows; for 4 native rows, 1
        /// applied row, width 8 and a minimum of 4 that is max(8, 11) = 11. _ensuringInventory
        /// blocks re-entry while SetHeight runs.
        /// </summary>
        private static void EnsureInventoryHeight(Player player, int minimumExtraRows)
        {
            if (player == null || _ensuringInventory)
                return;

            var inventory = player.GetInventory();
            if (inventory == null)
                return;

            int width = inventory.GetWidth();
            int requiredRows = Math.Max(
                GetFullRows(player, width),
                GetNativeRows(player) + minimumExtraRows + GetSpecialRows(width));
            if (inventory.GetHeight() >= requiredRows)
                return;

            try
            {
                _ensuringInventory = true;
                inventory.SetHeight(requiredRows);
            }
            finally
            {
                _ensuringInventory = false;
            }
        }

        /// <summary>
        /// Decides what a special cell takes. Active Quick cells accept any item; active Misc, Ammo
        /// and Food cells accept their category; extra utility cells accept Utility items; each
        /// equipment cell accepts only its matching type. Inactive group cells and indices outside
        /// 0-23 fall to the default and accept nothing.
        /// </summary>
        internal static bool SlotAccepts(int index, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;

            if (index >= QuickStart && index < QuickStart + QuickCount)
                return true;

            if (index >= MiscStart && index < MiscStart + MiscCount)
                return IsMiscItem(item);

            if (index >= AmmoStart && index < AmmoStart + AmmoCount)
                return IsAmmoItem(item);

            if (index >= FoodStart && index < FoodStart + FoodCount)
                return IsFoodItem(item);

            if (index >= ExtraUtilityStart && index < ExtraUtilityStart + ExtraUtilityCount)
            {
                return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
            }

            switch (index)
            {
                case HelmetSlot:
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet;
                case ChestSlot:
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest;
                case LegsSlot:
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs;
                case ShoulderSlot:
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
                case UtilitySlot:
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
                case TrinketSlot:
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Food means a Consumable with a positive value in at least one of food, stamina or eitr;
        /// a Consumable whose three values are all zero is not food.
        /// </summary>
        internal static bool IsFoodItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
        }

        /// <summary>
        /// Both equipable and non-equipable ammo types count as ammo.
        /// </summary>
        internal static bool IsAmmoItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;
            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Ammo
                || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        /// <summary>
        /// Quest items are accepted first whatever their type. After that the Misc, Trophy and Fish
        /// types match, then the drop prefab name, then the shared name.
        /// </summary>
        internal static bool IsMiscItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;
            if (item.m_shared.m_questItem)
                return true;
            var type = item.m_shared.m_itemType;
            if (type == ItemDrop.ItemData.ItemType.Misc
                || type == ItemDrop.ItemData.ItemType.Trophy
                || type == ItemDrop.ItemData.ItemType.Fish)
                return true;

            // Without a drop prefab the name is empty, which is not in the set, so the check falls
            // through to the shared name.
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
            if (MiscPrefabNames.Contains(prefabName))
                return true;
            string shared = item.m_shared.m_name ?? string.Empty;
            return MiscSharedNames.Contains(shared);
        }

        /// <summary>
        /// Returns the special cells an item should use, in order of preference. Equipment types
        /// map to their single cell. Ammo is tested before Food and Food before Misc, so an item
        /// matching more than one category gets the first; group ranges cover only the active
        /// cells. Other items get an empty array.
        /// </summary>
        private static int[] GetPreferredDedicatedSlots(Player player, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return Array.Empty<int>();
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return new[] { HelmetSlot };
                case ItemDrop.ItemData.ItemType.Chest: return new[] { ChestSlot };
                case ItemDrop.ItemData.ItemType.Legs: return new[] { LegsSlot };
                case ItemDrop.ItemData.ItemType.Shoulder: return new[] { ShoulderSlot };
                case ItemDrop.ItemData.ItemType.Trinket: return new[] { TrinketSlot };
                case ItemDrop.ItemData.ItemType.Utility:
                    // An equipped utility item that is not the main utility item prefers the extra
                    // cells and keeps the main cell last; any other utility item prefers the main
                    // cell.
                    if (player != null && item.m_equipped && player.m_utilityItem != item)
                        return new[] { ExtraUtilityStart, ExtraUtilityStart + 1, ExtraUtilityStart + 2, ExtraUtilityStart + 3, UtilitySlot };
                    return new[] { UtilitySlot, ExtraUtilityStart, ExtraUtilityStart + 1, ExtraUtilityStart + 2, ExtraUtilityStart + 3 };
            }
            if (IsAmmoItem(item))
                return Enumerable.Range(AmmoStart, AmmoCount).ToArray();
            if (IsFoodItem(item))
                return Enumerable.Range(FoodStart, FoodCount).ToArray();
            if (IsMiscItem(item))
                return Enumerable.Range(MiscStart, MiscCount).ToArray();
            return Array.Empty<int>();
        }

        /// <summary>
        /// Generic storage means every regular row, including the hotbar row 0, plus the active
        /// Quick cells; the other special cells are reserved.
        /// </summary>
        private static bool IsGenericPosition(Player player, Inventory inventory, Vector2i position)
        {
            // Normal backpack storage is the whole original grid plus the extra
            // storage rows, together with the active Quick cells. Other
            // special-group cells are reserved.
            int visibleRows = GetVisibleRows(player);
            if (position.x >= 0
                && position.x < inventory.GetWidth()
                && position.y >= 0
                && position.y < visibleRows)
            {
                return true;
            }
            int special;
            return TryGetSpecialIndex(player, inventory, position, out special)
                && special >= 0
                && special < QuickCount;
        }

        /// <summary>
        /// Scans the regular rows, top-down when topFirst is true and bottom-up otherwise, each row
        /// left to right, and then the active Quick cells in index order. The output is (-1, -1)
        /// when nothing is free.
        /// </summary>
        private static bool TryFindGenericFree(Player player, Inventory inventory, bool topFirst, out Vector2i position)
        {
            position = new Vector2i(-1, -1);
            if (player == null || inventory == null)
                return false;
            int width = inventory.GetWidth();
            int visibleRows = GetVisibleRows(player);
            // Normal backpack storage is the entire original primary grid plus
            // any configured additional storage rows.
            if (topFirst)
            {
                for (int y = 0; y < visibleRows; y++)
                    for (int x = 0; x < width; x++)
                        if (inventory.GetItemAt(x, y) == null)
                        {
                            position = new Vector2i(x, y);
                            return true;
                        }
            }
            else
            {
                for (int y = visibleRows - 1; y >= 0; y--)
                    for (int x = 0; x < width; x++)
                        if (inventory.GetItemAt(x, y) == null)
                        {
                            position = new Vector2i(x, y);
                            return true;
                        }
            }

            // Active Quick cells are usable as generic storage; other
            // special-group cells stay reserved.
            for (int index = 0; index < QuickCount; index++)
            {
                Vector2i pos = GetSpecialPosition(player, inventory, index);
                if (inventory.GetItemAt(pos.x, pos.y) == null)
                {
                    position = pos;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Types that are placed into the hotbar row first when picked up.
        /// </summary>
        private static bool IsAutoHotbarItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;
            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || type == ItemDrop.ItemData.ItemType.Bow
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.Torch
                || type == ItemDrop.ItemData.ItemType.Tool
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        /// <summary>
        /// Checks only the first eight cells of row 0, or fewer when the inventory is narrower.
        /// </summary>
        private static bool TryFindHotbarFree(Inventory inventory, out Vector2i position)
        {
            position = new Vector2i(-1, -1);
            if (inventory == null)
                return false;
            int width = Math.Min(8, inventory.GetWidth());
            for (int x = 0; x < width; x++)
                if (inventory.GetItemAt(x, 0) == null)
                {
                    position = new Vector2i(x, 0);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Like TryFindGenericFree but starting at row 1, so row 0 and every special cell,
        /// including Quick, are left out of automatic placement.
        /// </summary>
        private static bool TryFindMainBagFree(Player player, Inventory inventory, bool topFirst, out Vector2i position)
        {
            position = new Vector2i(-1, -1);
            if (player == null || inventory == null)
                return false;
            int width = inventory.GetWidth();
            int visibleRows = GetVisibleRows(player);
            // Automatic placement starts below the vanilla hotbar.
            if (topFirst)
            {
                for (int y = 1; y < visibleRows; y++)
                    for (int x = 0; x < width; x++)
                        if (inventory.GetItemAt(x, y) == null)
                        {
                            position = new Vector2i(x, y);
                            return true;
                        }
            }
            else
            {
                for (int y = visibleRows - 1; y >= 1; y--)
                    for (int x = 0; x < width; x++)
                        if (inventory.GetItemAt(x, y) == null)
                        {
                            position = new Vector2i(x, y);
                            return true;
                        }
            }
            return false;
        }

        /// <summary>
        /// Room left on a stack that matches name, quality and world level exactly. For example,
        /// with a maximum stack of 50 and 35 held the result is 15; an overfull stack gives 0
        /// rather than a negative value.
        /// </summary>
        private static int GetPickupStackFreeSpace(ItemDrop.ItemData candidate, string name, int quality, float worldLevel)
        {
            if (candidate == null || candidate.m_shared == null
                || candidate.m_shared.m_name != name
                || candidate.m_quality != quality
                || candidate.m_worldLevel != worldLevel)
            {
                return 0;
            }
            int maxStackSize = Math.Max(1, candidate.m_shared.m_maxStackSize);
            return Math.Max(0, maxStackSize - candidate.m_stack);
        }

        /// <summary>
        /// Chooses the stack that receives a pickup: dedicated Ammo or Food cells first for those
        /// items, then active Quick cells, then main-bag rows 1 and below. Stacks in row 0 and Misc
        /// cells are not searched, so new items are not merged into them.
        /// </summary>
        private static ItemDrop.ItemData FindPickupStack(Player player, Inventory inventory, ItemDrop.ItemData placementItem, string name, int quality, float worldLevel)
        {
            if (player == null || inventory == null || placementItem == null || placementItem.m_shared == null)
                return null;

            int[] preferred = Array.Empty<int>();
            if (IsAmmoItem(placementItem))
            {
                preferred = Enumerable.Range(AmmoStart, AmmoCount).ToArray();
            }
            else if (IsFoodItem(placementItem))
            {
                preferred = Enumerable.Range(FoodStart, FoodCount).ToArray();
            }

            foreach (int index in preferred)
            {
                Vector2i position = GetSpecialPosition(player, inventory, index);
                var candidate = inventory.GetItemAt(position.x, position.y);
                if (GetPickupStackFreeSpace(candidate, name, quality, worldLevel) > 0)
                    return candidate;
            }

            // Active Quick cells are searched for free stack space.
            for (int index = 0; index < QuickCount; index++)
            {
                Vector2i position = GetSpecialPosition(player, inventory, index);
                var candidate = inventory.GetItemAt(position.x, position.y);
                if (GetPickupStackFreeSpace(candidate, name, quality, worldLevel) > 0)
                    return candidate;
            }

            int width = inventory.GetWidth();
            int visibleRows = GetVisibleRows(player);
            for (int y = 1; y < visibleRows; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var candidate = inventory.GetItemAt(x, y);
                    if (GetPickupStackFreeSpace(candidate, name, quality, worldLevel) > 0)
                        return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Sums the free stack room over the same cells FindPickupStack searches, so the CanAddItem
        /// prefix and the actual placement agree. For example, one Food stack with 5 free and one
        /// main-bag stack with 10 free gives 15.
        /// </summary>
        private static int GetPickupFreeStackSpace(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (player == null || inventory == null || item == null || item.m_shared == null)
                return 0;
            int free = 0;
            string name = item.m_shared.m_name;
            int quality = item.m_quality;
            float worldLevel = item.m_worldLevel;

            int[] dedicatedSearch = Array.Empty<int>();
            if (IsAmmoItem(item))
            {
                dedicatedSearch = Enumerable.Range(AmmoStart, AmmoCount).ToArray();
            }
            else if (IsFoodItem(item))
            {
                dedicatedSearch = Enumerable.Range(FoodStart, FoodCount).ToArray();
            }
            foreach (int index in dedicatedSearch)
            {
                Vector2i position = GetSpecialPosition(player, inventory, index);
                free += GetPickupStackFreeSpace(inventory.GetItemAt(position.x, position.y), name, quality, worldLevel);
            }

            // Active Quick cells.
            for (int index = 0; index < QuickCount; index++)
            {
                Vector2i position = GetSpecialPosition(player, inventory, index);
                free += GetPickupStackFreeSpace(inventory.GetItemAt(position.x, position.y), name, quality, worldLevel);
            }

            // Main-bag rows below the hotbar; each cell is counted once.
            int width = inventory.GetWidth();
            int visibleRows = GetVisibleRows(player);
            for (int y = 1; y < visibleRows; y++)
                for (int x = 0; x < width; x++)
                    free += GetPickupStackFreeSpace(inventory.GetItemAt(x, y), name, quality, worldLevel);
            return free;
        }

        /// <summary>
        /// Counts empty cells in rows 1 and below of the regular grid; row 0 and special cells are
        /// not counted.
        /// </summary>
        private static int CountMainBagFreeSlots(Player player, Inventory inventory)
        {
            if (player == null || inventory == null)
                return 0;
            int count = 0;
            int width = inventory.GetWidth();
            int visibleRows = GetVisibleRows(player);
            for (int y = 1; y < visibleRows; y++)
                for (int x = 0; x < width; x++)
                    if (inventory.GetItemAt(x, y) == null)
                        count++;
            return count;
        }

        /// <summary>
        /// Counts empty generic cells: every regular row, including row 0, plus the active Quick
        /// cells.
        /// </summary>
        private static int CountGenericFreeSlots(Player player, Inventory inventory)
        {
            if (player == null || inventory == null)
                return 0;
            int count = 0;
            int width = inventory.GetWidth();
            int visibleRows = GetVisibleRows(player);
            for (int y = 0; y < visibleRows; y++)
                for (int x = 0; x < width; x++)
                    if (inventory.GetItemAt(x, y) == null)
                        count++;
            for (int index = 0; index < QuickCount; index++)
            {
                Vector2i position = GetSpecialPosition(player, inventory, index);
                if (inventory.GetItemAt(position.x, position.y) == null)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts the empty cells among the item's preferred dedicated slots.
        /// </summary>
        private static int CountDedicatedFreeSlots(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            int count = 0;
            foreach (int index in GetPreferredDedicatedSlots(player, item))
            {
                Vector2i pos = GetSpecialPosition(player, inventory, index);
                if (inventory.GetItemAt(pos.x, pos.y) == null)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Puts an item into a special cell if that cell accepts it. An occupant swaps into the
        /// item's old cell when that cell is generic; otherwise it goes to the first generic free
        /// cell, and the move fails when none exists. It returns false when the item is already
        /// there, so callers only report a change when something moved.
        /// </summary>
        private static bool MoveToSlot(Player player, ItemDrop.ItemData item, int index)
        {
            if (player == null || item == null)
                return false;
            var inventory = player.GetInventory();
            if (inventory == null || !SlotAccepts(index, item))
                return false;
            Vector2i target = GetSpecialPosition(player, inventory, index);
            if (SamePosition(item.m_gridPos, target))
                return false;
            var occupant = inventory.GetItemAt(target.x, target.y);
            Vector2i source = item.m_gridPos;
            if (occupant != null && occupant != item)
            {
                if (IsGenericPosition(player, inventory, source))
                {
                    occupant.m_gridPos = source;
                }
                else
                {
                    Vector2i resting;
                    if (!TryFindGenericFree(player, inventory, true, out resting))
                        return false;
                    occupant.m_gridPos = resting;
                }
            }
            item.m_gridPos = target;
            return true;
        }

        /// <summary>
        /// Does nothing when the item already sits in a special cell that accepts it; otherwise it
        /// takes the first preferred cell that is empty.
        /// </summary>
        private static bool TryMoveToPreferredDedicated(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
                return false;
            var inventory = player.GetInventory();
            int currentSpecial;
            if (TryGetSpecialIndex(player, inventory, item.m_gridPos, out currentSpecial) && SlotAccepts(currentSpecial, item))
                return false;
            foreach (int index in GetPreferredDedicatedSlots(player, item))
            {
                Vector2i pos = GetSpecialPosition(player, inventory, index);
                var existing = inventory.GetItemAt(pos.x, pos.y);
                if (existing == null || existing == item)
                {
                    item.m_gridPos = pos;
                    return true;
                }
            }
            // Only empty dedicated cells are used; an occupied one is never
            // displaced here.
            return false;
        }

        /// <summary>
        /// Moves an item to the first generic free cell from the top, returning false and leaving
        /// it in place when the grid is full.
        /// </summary>
        private static bool RelocateToGeneric(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
                return false;
            var inventory = player.GetInventory();
            Vector2i target;
            if (!TryFindGenericFree(player, inventory, true, out target))
                return false;
            item.m_gridPos = target;
            return true;
        }

        /// <summary>
        /// Repairs the layout after changes. Items in special cells that no longer accept them go
        /// back to generic storage, and equipped gear is moved into its equipment cell. It does
        /// nothing while _movingItems is set, and sets the flag itself so its own moves do not
        /// trigger it again.
        /// </summary>
        internal static void NormalizeInventory(Player player)
        {
            if (player == null || _movingItems)
                return;

            var inventory = player.GetInventory();
            if (inventory == null)
                return;

            // The grid is grown first so every special cell exists before items are moved into it.
            EnsureInventoryHeight(player);

            bool changed = false;
            try
            {
                _movingItems = true;
                // Move items that their special slot does not accept back to
                // generic storage.
                var items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
                // Iterates a snapshot of the item list; an item that cannot be relocated stays
                // where it is and is retried on the next normalize.
                foreach (var item in items)
                {
                    int index;
                    if (TryGetSpecialIndex(player, inventory, item.m_gridPos, out index) && !SlotAccepts(index, item))
                    {
                        if (RelocateToGeneric(player, item))
                            changed = true;
                        continue;
                    }
                }
                // Equipped equipment must occupy its dedicated slot.
                foreach (var item in items)
                {
                    if (item == null || item.m_shared == null || !item.m_equipped)
                        continue;
                    // Weapons, ammo and other non-armor types return -1 and are not moved.
                    int equippedSlot = GetEquippedSlotIndex(player, item);
                    if (equippedSlot >= 0 && MoveToSlot(player, item, equippedSlot))
                        changed = true;
                }

                // Changed is raised only when some item actually moved, which avoids a needless
                // recipe and GUI refresh.
                if (changed)
                    NotifyInventoryChanged(inventory);
            }
            finally
            {
                _movingItems = false;
            }
        }

        /// <summary>
        /// Chooses the equipment cell for an equipped item. Armor types map to their fixed cell. A
        /// utility item uses the main cell when it is the player's main utility item, keeps its
        /// current extra cell when it already has one, otherwise takes the first empty extra cell,
        /// and falls back to the main cell when all four are taken.
        /// </summary>
        private static int GetEquippedSlotIndex(Player player, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return -1;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                    return HelmetSlot;
                case ItemDrop.ItemData.ItemType.Chest:
                    return ChestSlot;
                case ItemDrop.ItemData.ItemType.Legs:
                    return LegsSlot;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return ShoulderSlot;
                case ItemDrop.ItemData.ItemType.Trinket:
                    return TrinketSlot;
                case ItemDrop.ItemData.ItemType.Utility:
                    if (player != null && player.m_utilityItem == item)
                        return UtilitySlot;
                    int currentSpecial;
                    if (TryGetSpecialIndex(player, item, out currentSpecial)
                        && currentSpecial >= ExtraUtilityStart && currentSpecial < ExtraUtilityStart + ExtraUtilityCount)
                        return currentSpecial;
                    for (int i = 0; i < ExtraUtilityCount; i++)
                    {
                        int candidate = ExtraUtilityStart + i;
                        Vector2i p = GetSpecialPosition(player, player.GetInventory(), candidate);
                        if (player.GetInventory().GetItemAt(p.x, p.y) == null)
                            return candidate;
                    }
                    return UtilitySlot;
            }
            return -1;
        }

        /// <summary>
        /// Returns the item in the given special cell, or null when the cell is empty or there is
        /// no player or inventory.
        /// </summary>
        internal static ItemDrop.ItemData GetSpecialItem(Player player, int index)
        {
            if (player == null)
                return null;
            var inventory = player.GetInventory();
            if (inventory == null)
                return null;
            Vector2i pos = GetSpecialPosition(player, inventory, index);
            return inventory.GetItemAt(pos.x, pos.y);
        }

        /// <summary>
        /// Carries the items removed from the source list in the StackAll prefix to the postfix,
        /// which puts them back.
        /// </summary>
        private sealed class StackAllState
        {
            internal Inventory Source;
            internal List<ItemDrop.ItemData> Items;
        }
        /// <summary>
        /// Carries what the DropItem prefix saw to the postfix; a SourceSpecialIndex of -1 means
        /// the drag did not start in one of the player's special cells.
        /// </summary>
        private sealed class DropItemState
        {
            internal Vector2i SourcePosition;
            internal ItemDrop.ItemData TargetItem;
            internal int SourceSpecialIndex = -1;
        }

        /// <summary>
        /// Resets the group counts to the original layout and takes the extra rows from config
        /// until the saved values are read, then grows the grid to hold the maximum of four extra
        /// rows.
        /// </summary>
        private static void PlayerSetLocalPlayerPostfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;
            _layoutPlayer = __instance;
            _appliedQuickCount = 6;
            _appliedMiscCount = 2;
            _appliedAmmoCount = 3;
            _appliedFoodCount = 3;
            _appliedExtraRows = _extraRowsSetting != null ? _extraRowsSetting.Value : 1;
            EnsureInventoryHeight(__instance, MaxConfigurableExtraRows);
        }

        /// <summary>
        /// Only the local player is handled. Counts reset to their defaults so no previous
        /// character's layout leaks into this one.
        /// </summary>
        private static void PlayerLoadPrefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;
            _layoutPlayer = __instance;
            _appliedExtraRows = 1;
            _appliedQuickCount = 6;
            _appliedMiscCount = 2;
            _appliedAmmoCount = 3;
            _appliedFoodCount = 3;
            // Make room for every saved coordinate before the items load; the
            // layout is applied in PlayerLoadPostfix.
            EnsureInventoryHeight(__instance, MaxConfigurableExtraRows);
        }

        /// <summary>
        /// Restores the saved layout after the game has loaded the items; Changed notifications are
        /// suppressed for the whole restore and the flag is cleared even if the restore throws.
        /// </summary>
        private static void PlayerLoadPostfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;
            _restoringLoadedInventory = true;
            try
            {
                ApplyLoadedInventoryLayout(__instance);
            }
            finally
            {
                _restoringLoadedInventory = false;
            }
        }

        /// <summary>
        /// Rebuilds the layout in a fixed order: extra rows first, because Quick and group
        /// coordinates are measured from the first special row, then Quick, then Misc, Ammo and
        /// Food, and finally normalize and re-read equipment. A character without a saved row key
        /// is treated as having one extra row.
        /// </summary>
        private static void ApplyLoadedInventoryLayout(Player __instance)
        {
            // Read the saved row count directly from the character.
            int saved = 1;
            string raw;
            int value;
            if (__instance.TryGetUniqueKeyValue(ExtraRowsCharacterKey, out raw)
                && int.TryParse(raw, out value)
                && value >= 0 && value <= MaxConfigurableExtraRows)
            {
                saved = value;
            }
            // Applied rows are set to the saved count before migrating, so saved special
            // coordinates are read where they were written.
            _layoutPlayer = __instance;
            _appliedExtraRows = saved;
            EnsureInventoryHeight(__instance, MaxConfigurableExtraRows);
            int requested = _extraRowsSetting != null ? _extraRowsSetting.Value : 1;
            // Migration goes from the saved row count to the config value; on failure the config
            // entry follows the saved count and the layout stays as loaded.
            if (!TryMigrateExtraRows(__instance, requested))
            {
                try
                {
                    _handlingRowSetting = true;
                    _extraRowsSetting.Value = saved;
                }
                finally
                {
                    _handlingRowSetting = false;
                }
                if (_staticLog != null)
                    _staticLog.LogWarning("Extra rows remain at " + saved + ": items could not safely fit after resizing to " + requested + ".");
            }

            // Same pattern for Quick: the saved count, or 6 when missing or out of range, becomes
            // the applied count before migrating to the config value.
            int savedQuick = 6;
            string rawQuick;
            int parsedQuick;
            if (__instance.TryGetUniqueKeyValue(QuickCountCharacterKey, out rawQuick)
                && int.TryParse(rawQuick, out parsedQuick)
                && parsedQuick >= 0 && parsedQuick <= OriginalQuickCount)
            {
                savedQuick = parsedQuick;
            }
            _appliedQuickCount = savedQuick;
            int requestedQuick = _quickCountSetting != null ? _quickCountSetting.Value : OriginalQuickCount;
            if (!TryApplyQuickCount(__instance, requestedQuick))
            {
                try
                {
                    _handlingQuickCountSetting = true;
                    _quickCountSetting.Value = savedQuick;
                }
                finally
                {
                    _handlingQuickCountSetting = false;
                }
                if (_staticLog != null)
                    _staticLog.LogWarning("Quick Slots remain at " + savedQuick + ": insufficient free space for safe migration.");
            }
            // The three group counts are restored after rows and Quick, since their eviction
            // targets include the Quick cells.
            ApplySavedSpecialGroupCount(__instance, MiscStart, OriginalMiscCount, _miscCountSetting, MiscCountCharacterKey, "Misc", ref _appliedMiscCount, ref _handlingMiscCountSetting);
            ApplySavedSpecialGroupCount(__instance, AmmoStart, OriginalAmmoCount, _ammoCountSetting, AmmoCountCharacterKey, "Ammo", ref _appliedAmmoCount, ref _handlingAmmoCountSetting);
            ApplySavedSpecialGroupCount(__instance, FoodStart, OriginalFoodCount, _foodCountSetting, FoodCountCharacterKey, "Food", ref _appliedFoodCount, ref _handlingFoodCountSetting);

            // SetupEquipment runs last so the game rebuilds its equipment state from the final
            // cells.
            NormalizeInventory(__instance);
            __instance.SetupEquipment();
        }

        /// <summary>
        /// Grows the grid before the game drops items it considers invalid, so items saved in the
        /// added rows or special cells keep their coordinates; while loading, room for four extra
        /// rows is made.
        /// </summary>
        private static void HumanoidDropInvalidItemsPrefix(Humanoid __instance)
        {
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
                return;
            // Applying the expanded size here preserves the saved coordinates
            // for the added rows and the static slots beneath them.
            EnsureInventoryHeight(player, player.m_isLoading ? MaxConfigurableExtraRows : 0);
        }

        /// <summary>
        /// Any resize by the game is followed by growing the grid back to the full layout.
        /// </summary>
        private static void PlayerSetInventorySizePostfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;
            EnsureInventoryHeight(__instance);
        }

        /// <summary>
        /// Normalizes after inventory changes, except while loading or while this module is moving
        /// items or resizing, when the partial layout must not be repaired.
        /// </summary>
        private static void PlayerOnInventoryChangedPostfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || __instance.m_isLoading || _movingItems || _ensuringInventory)
                return;
            NormalizeInventory(__instance);
        }

        /// <summary>
        /// __state keeps the previous flag so the postfix restores it, which also covers nested
        /// MoveAll calls. Only a move from the container currently open in the GUI into the player
        /// inventory counts, and containers with a TombStone in their parents are excluded.
        /// </summary>
        private static void InventoryMoveAllPrefix(Inventory __instance, Inventory fromInventory, out bool __state)
        {
            __state = _chestTakeAllInProgress;
            if (!IsPlayerInventory(__instance) || fromInventory == null)
                return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_currentContainer == null || gui.m_currentContainer.GetInventory() != fromInventory || gui.m_currentContainer.GetComponentInParent<TombStone>() != null)
                return;
            // Mark a chest TakeAll (not a tombstone) into the player inventory.
            _chestTakeAllInProgress = true;
        }

        private static void InventoryMoveAllPostfix(bool __state)
        {
            _chestTakeAllInProgress = __state;
        }

        /// <summary>
        /// The prefix returns false with a false result, so the original AddItem(item, amount, x,
        /// y, ...) does not run for the player inventory during a chest take-all.
        /// </summary>
        private static bool InventoryPositionalAddItemPrefix(Inventory __instance, ref bool __result)
        {
            if (!_chestTakeAllInProgress || !IsPlayerInventory(__instance))
                return true;
            // During a chest TakeAll, refuse positional adds into the player
            // inventory.
            __result = false;
            return false;
        }

        /// <summary>
        /// The previous placement item is saved in __state and restored by the postfix, so a nested
        /// AddItem does not leave the outer call pointing at the wrong item.
        /// </summary>
        private static void InventoryAddItemPrefix(Inventory __instance, ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            __state = _placementItem;
            if (IsPlayerInventory(__instance))
                _placementItem = item;
        }

        private static void InventoryAddItemPostfix(ItemDrop.ItemData __state)
        {
            _placementItem = __state;
        }

        /// <summary>
        /// Replaces the stack search only for the player inventory and only while a placement item
        /// is known, so pickups merge in the order FindPickupStack defines.
        /// </summary>
        private static bool InventoryFindFreeStackItemPrefix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
        {
            if (!IsPlayerInventory(__instance) || _placementItem == null)
                return true;
            var player = Player.m_localPlayer;
            EnsureInventoryHeight(player);
            __result = FindPickupStack(player, __instance, _placementItem, name, quality, worldLevel);
            return false;
        }

        /// <summary>
        /// Replaces empty-slot search for the player inventory. A pickup weapon, tool or torch goes
        /// to the hotbar row first; other pickups go to rows 1 and below only. A result of (-1, -1)
        /// tells the caller that no cell is free, which keeps special cells out of automatic
        /// pickups.
        /// </summary>
        private static bool InventoryFindEmptySlotPrefix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            if (!IsPlayerInventory(__instance))
                return true;
            var player = Player.m_localPlayer;
            EnsureInventoryHeight(player);
            Vector2i position;
            // Only calls made inside AddItem(item) know the item; those use the pickup rules, and
            // all other calls use generic storage.
            if (_placementItem != null)
            {
                if (IsAutoHotbarItem(_placementItem) && TryFindHotbarFree(__instance, out position))
                {
                    __result = position;
                    return false;
                }
                if (TryFindMainBagFree(player, __instance, topFirst, out position))
                {
                    __result = position;
                    return false;
                }
                __result = new Vector2i(-1, -1);
                return false;
            }
            // Without a placement item, use generic storage only.
            if (TryFindGenericFree(player, __instance, topFirst, out position))
            {
                __result = position;
                return false;
            }
            __result = new Vector2i(-1, -1);
            return false;
        }

        /// <summary>
        /// Capacity is the free room on matching stacks plus the empty main-bag cells times the
        /// maximum stack size. With 10 free on stacks, 2 empty cells and a maximum of 50 this gives
        /// 10 + 100 = 110, so a stack of 100 fits. The product is computed as a long so a large
        /// maximum cannot overflow.
        /// </summary>
        private static bool InventoryCanAddItemPrefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!IsPlayerInventory(__instance) || item == null || item.m_shared == null)
                return true;
            var player = Player.m_localPlayer;
            EnsureInventoryHeight(player);
            // A non-positive stack argument means the whole item stack.
            if (stack <= 0)
                stack = item.m_stack;
            int freeStackSpace = GetPickupFreeStackSpace(player, __instance, item);
            int freeEmpty = CountMainBagFreeSlots(player, __instance);
            // Hotbar cells count only for weapon, tool and torch types, matching where
            // InventoryFindEmptySlotPrefix would place them.
            if (IsAutoHotbarItem(item))
            {
                int hotbarWidth = Math.Min(8, __instance.GetWidth());
                for (int x = 0; x < hotbarWidth; x++)
                    if (__instance.GetItemAt(x, 0) == null)
                        freeEmpty++;
            }
            int maxStackSize = Math.Max(1, item.m_shared.m_maxStackSize);
            long capacity = freeStackSpace + (long)freeEmpty * maxStackSize;
            __result = capacity >= stack;
            return false;
        }

        /// <summary>
        /// Equipment cells are the six armor and utility cells (18-23) and the four extra utility
        /// cells (14-17).
        /// </summary>
        private static bool IsEquipmentSpecialSlot(int index)
        {
            return index == HelmetSlot
                || index == ChestSlot
                || index == LegsSlot
                || index == ShoulderSlot
                || index == UtilitySlot
                || index == TrinketSlot
                || (index >= ExtraUtilityStart && index < ExtraUtilityStart + ExtraUtilityCount);
        }

        /// <summary>
        /// Flags a drag inside the player grid that starts on or ends at an equipment cell, so
        /// HumanoidEquipItemPrefix can refuse equips of items that are not in an equipment cell
        /// during that click. The flag is cleared at the start of every call, so a previous click
        /// cannot leave it set.
        /// </summary>
        private static void InventoryGuiOnSelectedItemPrefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod, out bool __state)
        {
            __state = false;
            _dedicatedEquipmentMoveInProgress = false;
            var player = Player.m_localPlayer;
            if (__instance == null || player == null || grid == null
                || grid != __instance.m_playerGrid || __instance.m_dragItem == null)
            {
                return;
            }

            var inventory = player.GetInventory();
            if (inventory == null || grid.GetInventory() != inventory || __instance.m_dragInventory != inventory)
                return;

            int sourceIndex;
            bool movingFromEquipmentSlot = TryGetSpecialIndex(player, inventory, __instance.m_dragItem.m_gridPos, out sourceIndex)
                && IsEquipmentSpecialSlot(sourceIndex);
            int targetIndex;
            bool movingToEquipmentSlot = TryGetSpecialIndex(player, inventory, pos, out targetIndex)
                && IsEquipmentSpecialSlot(targetIndex);
            if (!movingFromEquipmentSlot && !movingToEquipmentSlot)
                return;

            _dedicatedEquipmentMoveInProgress = true;
            __state = true;
        }

        /// <summary>
        /// Only a call that set the flag clears it.
        /// </summary>
        private static void InventoryGuiOnSelectedItemPostfix(bool __state)
        {
            if (__state)
                _dedicatedEquipmentMoveInProgress = false;
        }

        /// <summary>
        /// Records the source cell, the target occupant and the source special index for the
        /// postfix. It refuses a drop onto a special cell that rejects the item, and a swap that
        /// would put the target occupant into a source special cell that rejects it. It unequips
        /// gear dragged out of an equipment cell into a non-equipment cell.
        /// </summary>
        private static bool InventoryGridDropItemPrefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result, out DropItemState __state)
        {
            __state = null;

            var player = Player.m_localPlayer;
            if (player == null || item == null || InventoryGui.instance == null
                || __instance != InventoryGui.instance.m_playerGrid)
            {
                return true;
            }

            var inventory = player.GetInventory();
            if (inventory == null || __instance.GetInventory() != inventory)
                return true;

            var state = new DropItemState();
            state.SourcePosition = item.m_gridPos;
            state.TargetItem = inventory.GetItemAt(pos.x, pos.y);
            int sourceIndex;
            // Only drags inside the player inventory record a source index; items from containers
            // keep -1.
            if (fromInventory == inventory && TryGetSpecialIndex(player, inventory, item.m_gridPos, out sourceIndex))
                state.SourceSpecialIndex = sourceIndex;
            __state = state;

            int targetIndex;
            bool targetIsSpecial = TryGetSpecialIndex(player, inventory, pos, out targetIndex);
            if (targetIsSpecial && !SlotAccepts(targetIndex, item))
            {
                __result = false;
                return false;
            }

            if (fromInventory == inventory && state.SourceSpecialIndex >= 0)
            {
                if (state.TargetItem != null
                    && state.TargetItem != item
                    && !SlotAccepts(state.SourceSpecialIndex, state.TargetItem))
                {
                    __result = false;
                    return false;
                }

                if (IsEquipmentSpecialSlot(state.SourceSpecialIndex)
                    && item.m_equipped
                    && (!targetIsSpecial || !IsEquipmentSpecialSlot(targetIndex)))
                {
                    // Remove equipment from a dedicated slot before relocating
                    // it; clear the flag directly if unequipping left it set.
                    player.UnequipItem(item, triggerEquipEffects: true);
                    // If UnequipItem left the equipped flag set, it is cleared directly and the
                    // equipment state and inventory are refreshed.
                    if (item.m_equipped)
                    {
                        item.m_equipped = false;
                        player.SetupEquipment();
                        inventory.Changed();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// After a successful drop, any item now in an equipment cell that accepts it is equipped,
        /// both at the target and, after a swap, at the source cell.
        /// </summary>
        private static void InventoryGridDropItemPostfix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, bool __result, DropItemState __state)
        {
            if (!__result)
                return;

            var player = Player.m_localPlayer;
            if (player == null || InventoryGui.instance == null || __instance != InventoryGui.instance.m_playerGrid)
                return;

            var inventory = player.GetInventory();
            if (inventory == null || __instance.GetInventory() != inventory)
                return;

            int targetIndex;
            if (TryGetSpecialIndex(player, inventory, pos, out targetIndex) && IsEquipmentSpecialSlot(targetIndex))
            {
                var target = inventory.GetItemAt(pos.x, pos.y);
                if (target != null && SlotAccepts(targetIndex, target) && !player.IsItemEquiped(target))
                    player.EquipItem(target, triggerEquipEffects: true);
            }
            if (__state != null && __state.SourceSpecialIndex >= 0 && IsEquipmentSpecialSlot(__state.SourceSpecialIndex))
            {
                var sourceItem = inventory.GetItemAt(__state.SourcePosition.x, __state.SourcePosition.y);
                if (sourceItem != null && SlotAccepts(__state.SourceSpecialIndex, sourceItem) && !player.IsItemEquiped(sourceItem))
                    player.EquipItem(sourceItem, triggerEquipEffects: true);
            }
        }

        /// <summary>
        /// During a flagged equipment drag, an equip is refused unless the item already sits in an
        /// equipment cell. For an unequipped utility item it picks an extra cell: the item's
        /// current extra cell, or, when a main utility item is already worn, the first empty extra
        /// cell. The chosen index goes to the postfix through __state, and the item type is
        /// switched for the original call.
        /// </summary>
        private static bool HumanoidEquipItemPrefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, ref int __state)
        {
            __state = -1;
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || item == null || item.m_shared == null)
                return true;

            if (_dedicatedEquipmentMoveInProgress)
            {
                int requestedEquipmentSlot;
                bool directEquipmentMove = TryGetSpecialIndex(player, item, out requestedEquipmentSlot)
                    && IsEquipmentSpecialSlot(requestedEquipmentSlot);
                if (!directEquipmentMove)
                {
                    __result = false;
                    return false;
                }
            }

            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility)
                return true;
            if (__instance.IsItemEquiped(item))
                return true;

            int target;
            // __state stays -1 when the item is not in an extra cell and no main utility item is
            // worn, so the original method equips it as the main utility item.
            if (TryGetSpecialIndex(player, item, out target)
                && target >= ExtraUtilityStart && target < ExtraUtilityStart + ExtraUtilityCount)
            {
                __state = target;
            }
            else if (__instance.m_utilityItem != null)
            {
                for (int auxiliary = 0; auxiliary < ExtraUtilityCount; auxiliary++)
                {
                    int candidate = ExtraUtilityStart + auxiliary;
                    if (GetSpecialItem(player, candidate) == null)
                    {
                        __state = candidate;
                        break;
                    }
                }
            }
            if (__state < 0)
                return true;

            // The original EquipItem runs with the temporary type instead of Utility; the postfix
            // sets the type back to Utility.
            item.m_shared.m_itemType = ExtraUtilityTempType;
            return true;
        }

        /// <summary>
        /// Restores the utility type for extra-cell equips and, when the original call returned
        /// true, marks the item equipped, moves it into the chosen cell and rebuilds equipment.
        /// Other successful equips move the item into the cell GetEquippedSlotIndex chooses.
        /// </summary>
        private static void HumanoidEquipItemPostfix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, int __state, ref bool __result)
        {
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || item == null || item.m_shared == null)
                return;

            if (__state >= ExtraUtilityStart && __state < ExtraUtilityStart + ExtraUtilityCount)
            {
                item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
                if (__result)
                {
                    item.m_equipped = true;
                    MoveToSlot(player, item, __state);
                    __instance.SetupEquipment();
                    __result = true;
                }
                // Raised on both success and failure of an extra-cell equip so the grid redraws
                // the restored item.
                player.GetInventory().Changed();
                return;
            }

            if (!__result)
                return;
            int slot = GetEquippedSlotIndex(player, item);
            if (slot >= 0 && MoveToSlot(player, item, slot))
                player.GetInventory().Changed();
        }

        /// <summary>
        /// Reports an item as equipped when its flag is set and it sits in an extra utility cell,
        /// which the original check does not count.
        /// </summary>
        private static void HumanoidIsItemEquipedPostfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__result || item == null || !item.m_equipped)
                return;
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
                return;

            int index;
            if (TryGetSpecialIndex(player, item, out index)
                && index >= ExtraUtilityStart && index < ExtraUtilityStart + ExtraUtilityCount)
            {
                __result = true;
            }
        }

        /// <summary>
        /// The original UnequipAllItems does not clear extra utility items, so their flags are
        /// cleared here; the list is copied first because clearing flags changes what the
        /// enumerator yields.
        /// </summary>
        private static void HumanoidUnequipAllItemsPostfix(Humanoid __instance)
        {
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
                return;

            bool changed = false;
            foreach (var item in GetEquippedExtraUtilities(__instance).ToList())
            {
                item.m_equipped = false;
                changed = true;
            }
            if (changed)
                __instance.SetupEquipment();
        }

        /// <summary>
        /// Records the equip and set effects of equipped extra utility items before the original
        /// method removes effects it does not attribute to worn gear. The set is cleared first so
        /// other humanoids see it empty.
        /// </summary>
        private static void HumanoidUpdateEquipmentStatusEffectsPrefix(Humanoid __instance)
        {
            ProtectedEquipmentEffects.Clear();
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
                return;

            foreach (var item in GetEquippedExtraUtilities(__instance))
            {
                if (item.m_shared.m_equipStatusEffect != null)
                    ProtectedEquipmentEffects.Add(item.m_shared.m_equipStatusEffect);
                if (item.m_shared.m_setStatusEffect != null && __instance.HaveSetEffect(item))
                    ProtectedEquipmentEffects.Add(item.m_shared.m_setStatusEffect);
            }
        }

        /// <summary>
        /// Adds back any recorded effect the original pass did not keep and marks all of them as
        /// equipment effects, so later passes treat them as owned gear. The set is emptied
        /// afterwards, which ends the removal guard.
        /// </summary>
        private static void HumanoidUpdateEquipmentStatusEffectsPostfix(Humanoid __instance)
        {
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                ProtectedEquipmentEffects.Clear();
                return;
            }

            // Re-add effects of the extra utility items that the vanilla
            // cleanup removed, then record them as equipment effects.
            foreach (var effect in ProtectedEquipmentEffects)
            {
                if (effect == null || __instance.m_equipmentStatusEffects.Contains(effect))
                    continue;
                __instance.GetSEMan().AddStatusEffect(effect, resetTime: false);
            }
            __instance.m_equipmentStatusEffects.UnionWith(ProtectedEquipmentEffects);
            ProtectedEquipmentEffects.Clear();
        }

        /// <summary>
        /// Turns the removal of a recorded effect into a removal of name hash 0, so recorded
        /// effects stay active. This only applies to the local player's SEMan and only while the
        /// recording set has entries.
        /// </summary>
        private static void SEManRemoveStatusEffectPrefix(SEMan __instance, ref int nameHash)
        {
            var player = Player.m_localPlayer;
            if (player == null || __instance != player.GetSEMan() || ProtectedEquipmentEffects.Count == 0)
                return;
            foreach (var effect in ProtectedEquipmentEffects)
            {
                if (effect != null && effect.NameHash() == nameHash)
                {
                    nameHash = 0;
                    return;
                }
            }
        }

        /// <summary>
        /// Adds the weight of each equipped extra utility item; GetEquippedExtraUtilities yields
        /// nothing for humanoids other than the local player.
        /// </summary>
        private static void HumanoidGetEquipmentWeightPostfix(Humanoid __instance, ref float __result)
        {
            foreach (var item in GetEquippedExtraUtilities(__instance))
                __result += item.m_shared.m_weight;
        }

        private static void PlayerGetEquipmentEitrRegenModifierPostfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer)
                return;
            foreach (var item in GetEquippedExtraUtilities(__instance))
                __result += item.m_shared.m_eitrRegenModifier;
        }

        /// <summary>
        /// Drains durability on equipped extra utility items that use durability, in the same way
        /// as other worn gear.
        /// </summary>
        private static void HumanoidUpdateEquipmentPostfix(Humanoid __instance, float dt)
        {
            foreach (var item in GetEquippedExtraUtilities(__instance))
            {
                if (item.m_shared.m_useDurability)
                    __instance.DrainEquipedItemDurability(item, dt);
            }
        }

        /// <summary>
        /// Applies the damage modifiers of each equipped extra utility item on top of the armor
        /// modifiers.
        /// </summary>
        private static void PlayerApplyArmorDamageModsPostfix(Player __instance, ref HitData.DamageModifiers mods)
        {
            if (__instance != Player.m_localPlayer)
                return;
            foreach (var item in GetEquippedExtraUtilities(__instance))
                mods.Apply(item.m_shared.m_damageModifiers);
        }

        /// <summary>
        /// Adds each equipped extra utility item's modifier fields to the player's totals, using
        /// the game's reflected list of modifier fields. Fields whose value is not a float add
        /// nothing, and only indices present in both arrays are summed.
        /// </summary>
        private static void PlayerUpdateModifiersPostfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;
            var reflectedFields = Player.s_equipmentModifierSourceFields;
            var modifierValues = __instance.m_equipmentModifierValues;
            if (reflectedFields == null || modifierValues == null)
                return;

            int count = Math.Min(modifierValues.Length, reflectedFields.Length);
            for (int fieldIndex = 0; fieldIndex < count; fieldIndex++)
            {
                float bonus = 0f;
                foreach (var item in GetEquippedExtraUtilities(__instance))
                {
                    object sourceValue = reflectedFields[fieldIndex].GetValue(item.m_shared);
                    if (sourceValue is float)
                        bonus += (float)sourceValue;
                }
                modifierValues[fieldIndex] += bonus;
            }
        }

        /// <summary>
        /// Each equipped extra utility item with the same set name adds one to the set count.
        /// </summary>
        private static void HumanoidGetSetCountPostfix(Humanoid __instance, string setName, ref int __result)
        {
            foreach (var item in GetEquippedExtraUtilities(__instance))
            {
                if (item.m_shared.m_setName == setName)
                    __result++;
            }
        }

        /// <summary>
        /// Clears old re-equip tags on every item, then, unless the NoBones or NoTrinkets world key
        /// is set, tags equipped items and records which hand held an item so
        /// PlayerUpdateTombstoneReequipPostfix can re-equip them after the corpse is looted.
        /// </summary>
        private static void PlayerCreateTombStonePrefix(Player __instance)
        {
            if (__instance == null || __instance.GetInventory() == null)
                return;
            var inv = __instance.GetInventory();
            bool keepChestSlot = ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBones);
            bool keepTrinketSlot = ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoTrinkets);
            foreach (var item in inv.GetAllItems())
            {
                if (item == null)
                    continue;
                if (item.m_customData != null)
                {
                    item.m_customData.Remove(ReequipKey);
                    item.m_customData.Remove(HandKey);
                }
                // When either world key is set, items are not tagged for
                // re-equipping.
                if (keepChestSlot || keepTrinketSlot)
                    continue;
                if (item.m_customData == null)
                    item.m_customData = new System.Collections.Generic.Dictionary<string, string>();
                if (item.m_equipped)
                    item.m_customData[ReequipKey] = "1";
                // Remember which hand held the item.
                if (__instance.m_rightItem == item)
                    item.m_customData[HandKey] = "R";
                else if (__instance.m_leftItem == item)
                    item.m_customData[HandKey] = "L";
            }
        }

        /// <summary>
        /// Runs before the tombstone container sizes its inventory, raising its width and height to
        /// the player's width and full row count so saved special coordinates fit. The width
        /// defaults to 8 when there is no local player inventory.
        /// </summary>
        private static void ContainerAwakePrefix(Container __instance)
        {
            if (__instance == null || __instance.GetComponent<TombStone>() == null)
                return;
            // Container.Load sizes the tombstone from the chest prefab before
            // restoring saved grid coordinates. Increase only the tombstone
            // itself; ordinary chests and the live player inventories remain
            // untouched.
            var player = Player.m_localPlayer;
            int width = player != null && player.GetInventory() != null
                ? player.GetInventory().GetWidth()
                : 8;
            int height = GetFullRows(player, width);
            __instance.m_width = Math.Max(__instance.m_width, width);
            __instance.m_height = Math.Max(__instance.m_height, height);
        }

        /// <summary>
        /// Re-equip waits two frames before it runs.
        /// </summary>
        private static void TombStoneOnTakeAllSuccessPostfix()
        {
            _pendingTombstoneReequip = true;
            _pendingTombstoneReequipFrames = 2;
        }

        private static void PlayerUpdateTombstoneReequipPostfix(Player __instance)
        {
            if (!_pendingTombstoneReequip || __instance == null || __instance != Player.m_localPlayer)
                return;
            // Give Valheim a few frames to finish moving the corpse items into
            // the live inventory before re-equipping the items tagged with
            // ReequipKey.
            if (_pendingTombstoneReequipFrames > 0)
            {
                _pendingTombstoneReequipFrames--;
                return;
            }
            // Items are normalized before re-equipping so they are in valid cells, and again
            // afterwards so equipped items end up in their equipment cells.
            var inventory = __instance.GetInventory();
            if (inventory == null)
                return;
            EnsureInventoryHeight(__instance);
            var items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            bool tagged = false;
            bool anyRemain = false;
            NormalizeInventory(__instance);
            // Re-equip tagged items; keep the tag only when equipping failed.
            foreach (var item in items)
            {
                if (item != null && item.m_customData != null
                    && (item.m_customData.ContainsKey(ReequipKey) || item.m_customData.ContainsKey(HandKey)))
                {
                    tagged = true;
                    // The equipped flag is cleared first so EquipItem starts from an unequipped
                    // state; success is also accepted when the item reports as equipped after the
                    // call.
                    item.m_equipped = false;
                    if (__instance.EquipItem(item, triggerEquipEffects: true)
                        || __instance.IsItemEquiped(item))
                    {
                        item.m_customData.Remove(ReequipKey);
                        item.m_customData.Remove(HandKey);
                    }
                    else
                        anyRemain = true;
                }
            }
            // Tags are kept on items that failed to equip, and another attempt runs one frame
            // later; once no tagged item fails, the pending state is cleared.
            NormalizeInventory(__instance);
            __instance.SetupEquipment();
            if (tagged && anyRemain)
            {
                // Retry on a later frame.
                _pendingTombstoneReequipFrames = 1;
                return;
            }
            _pendingTombstoneReequip = false;
            _pendingTombstoneReequipFrames = 0;
        }

        /// <summary>
        /// Yields items in cells 14-17 that are flagged equipped and typed Utility, for the local
        /// player only. The cells are read each time it is enumerated, so callers that change flags
        /// copy the result first.
        /// </summary>
        private static IEnumerable<ItemDrop.ItemData> GetEquippedExtraUtilities(Humanoid humanoid)
        {
            var player = humanoid as Player;
            if (player == null || player != Player.m_localPlayer)
                yield break;
            for (int i = 0; i < ExtraUtilityCount; i++)
            {
                var item = GetSpecialItem(player, ExtraUtilityStart + i);
                if (item != null && item.m_equipped && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
                    yield return item;
            }
        }

        /// <summary>
        /// Temporarily removes player items in special cells or in row 0 from the inventory's item
        /// list, so StackAll cannot take stacks from the hotbar or special cells. The removed items
        /// are handed to the postfix through __state.
        /// </summary>
        private static void InventoryStackAllPrefix(object[] __args, ref StackAllState __state)
        {
            __state = null;
            if (__args == null || __args.Length == 0)
                return;
            var source = __args[0] as Inventory;
            var player = Player.m_localPlayer;
            if (source == null || player == null || source != player.GetInventory())
                return;

            var suppressed = new List<ItemDrop.ItemData>();
            foreach (var item in source.m_inventory.ToList())
            {
                int index;
                bool inProtectedRegion = TryGetSpecialIndex(player, source, item.m_gridPos, out index)
                    || item.m_gridPos.y == 0;
                if (inProtectedRegion)
                {
                    suppressed.Add(item);
                    source.m_inventory.Remove(item);
                }
            }
            if (suppressed.Count == 0)
                return;
            __state = new StackAllState { Source = source, Items = suppressed };
        }

        /// <summary>
        /// Puts back every removed item that is not already present and raises Changed so the grid
        /// redraws.
        /// </summary>
        private static void InventoryStackAllPostfix(StackAllState __state)
        {
            if (__state == null || __state.Source == null || __state.Items == null)
                return;
            foreach (var item in __state.Items)
            {
                if (!__state.Source.m_inventory.Contains(item))
                    __state.Source.m_inventory.Add(item);
            }
            __state.Source.Changed();
        }

        /// <summary>
        /// Blocks hotbar use while the config window holds gameplay input, and also while any
        /// active Quick hotkey is down, so a Quick key press does not also trigger a hotbar use.
        /// </summary>
        private static bool PlayerUseHotbarItemPrefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return true;
            if (ConfigManagerWindow.IsGameplayInputBlocked)
                return false;
            if (QuickKeys == null)
                return true;
            for (int i = 0; i < QuickCount; i++)
            {
                if (QuickKeys[i] != null && QuickKeys[i].Value.IsDown())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Runs at most once per frame and only when the player takes input. The first pressed key
        /// wins, checked in the order Quick, Ammo, Food: Quick and Food keys use the cell's item
        /// and Ammo keys equip it. Keys of inactive cells are not checked.
        /// </summary>
        private static void ProcessHotkeys()
        {
            if (_lastHotkeyFrame == Time.frameCount)
                return;
            _lastHotkeyFrame = Time.frameCount;
            var player = Player.m_localPlayer;
            if (player == null || !player.TakeInput())
                return;
            var inventory = player.GetInventory();
            if (inventory == null)
                return;

            for (int i = 0; i < QuickCount; i++)
            {
                if (QuickKeys[i].Value.IsDown())
                {
                    var item = GetSpecialItem(player, i);
                    if (item != null)
                        player.UseItem(inventory, item, false);
                    return;
                }
            }
            for (int i = 0; i < AmmoCount; i++)
            {
                if (AmmoKeys[i].Value.IsDown())
                {
                    var item = GetSpecialItem(player, AmmoStart + i);
                    if (item != null)
                        player.EquipItem(item);
                    return;
                }
            }
            for (int i = 0; i < FoodCount; i++)
            {
                if (FoodKeys[i].Value.IsDown())
                {
                    var item = GetSpecialItem(player, FoodStart + i);
                    if (item != null)
                        player.UseItem(inventory, item, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Re-applies the custom layout each time the game redraws the player inventory.
        /// </summary>
        private static void InventoryGuiUpdateInventoryPostfix(InventoryGui __instance, Player player)
        {
            if (__instance == null || player == null || player != Player.m_localPlayer)
                return;
            ExtraSlotsUi.UpdateInventoryLayout(__instance, player);
        }

        private static void InventoryGuiUpdatePostfix(InventoryGui __instance)
        {
            if (__instance == null || Player.m_localPlayer == null)
                return;
            ExtraSlotsUi.UpdateInventoryLayout(__instance, Player.m_localPlayer);
        }

        /// <summary>
        /// HUD elements for the special cells are created once the HUD exists; HudUpdatePostfix
        /// then reads hotkeys and refreshes them every frame.
        /// </summary>
        private static void HudAwakePostfix(Hud __instance)
        {
            ExtraSlotsUi.CreateHud(__instance);
        }

        private static void HudUpdatePostfix(Hud __instance)
        {
            ProcessHotkeys();
            ExtraSlotsUi.UpdateHud(__instance, Player.m_localPlayer);
        }

        /// <summary>
        /// Counts generic storage for the local player's inventory only. For width 8, 5 visible
        /// rows and 6 Quick cells, the total is 8 * 5 + 6 = 46; used counts items in the regular
        /// rows plus items in active Quick cells.
        /// </summary>
        internal static bool TryGetGenericSlotCounts(Inventory inventory, out int used, out int total)
        {
            used = 0;
            total = 0;
            var player = Player.m_localPlayer;
            if (player == null || inventory == null || inventory != player.GetInventory())
                return false;

            int width = inventory.GetWidth();
            int visibleRows = GetVisibleRows(player);
            total = width * visibleRows + QuickCount;
            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_gridPos.y < visibleRows)
                {
                    used++;
                }
                else
                {
                    // Active Quick cells count as generic storage; all other
                    // special groups are never counted as ordinary backpack
                    // storage.
                    int special;
                    if (TryGetSpecialIndex(player, inventory, item.m_gridPos, out special)
                        && special >= 0 && special < QuickCount)
                        used++;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes every patch made by this module's Harmony id, destroys the HUD elements and
        /// clears shared static state so a later Initialize starts clean.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
            ExtraSlotsUi.DestroyHud();
            ProtectedEquipmentEffects.Clear();
            _placementItem = null;
        }
    }
}

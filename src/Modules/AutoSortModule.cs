/*
 * Sorts the player's backpack or the open storage container when the configured shortcut keys are
 * pressed, checked from a postfix on the player's per-frame update. Both sorts share one pipeline:
 * items become SortEntry records ordered by CompareEntries, stacks of the same type are merged
 * first, and then items are placed on target grid cells in that order. The backpack and containers
 * this client owns are rearranged at once by writing grid positions. Containers owned by another
 * client are sorted in steps: each frame sends at most one move request through MultiUserChest,
 * and the next request waits until the previous result has arrived.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class AutoSortModule : IQoLModule
    {
        /// <summary>
        /// Declaration order is the primary sort key. CompareEntries compares the enum values, so
        /// Weapons come first and Miscellaneous last, and reordering the members reorders the
        /// sorted output.
        /// </summary>
        private enum SortCategory
        {
            Weapons,
            Shields,
            Tools,
            Armor,
            Ammo,
            FoodConsumables,
            Materials,
            TrophiesValuables,
            Miscellaneous
        }

        /// <summary>
        /// Snapshot of an item's sort keys, taken when MakeEntry runs. Later stack changes on the
        /// item are not reflected in it.
        /// </summary>
        private sealed class SortEntry
        {
            internal ItemDrop.ItemData Item;
            internal SortCategory Category;
            internal string Name;
            internal int Quality;
            internal int Stack;
        }

        /// <summary>
        /// Lets the static Harmony patch reach the live module. It is set in Initialize and cleared
        /// in Shutdown only if it still refers to this instance.
        /// </summary>
        private static AutoSortModule _instance;
        private readonly ConfigFile _config;
        private ConfigEntry<KeyboardShortcut> _autoSortKey;
        private ConfigEntry<KeyboardShortcut> _autoSortChestKey;
        private Harmony _harmony;

        /// <summary>
        /// State of an ongoing sort of a container owned by another client. ProcessRemoteSort
        /// advances it one step per frame and CancelRemoteSort resets it.
        /// </summary>
        private Container _remoteContainer;
        /// <summary>
        /// True after a move request was sent and before its outcome has been compared against
        /// _remoteBeforeSignature.
        /// </summary>
        private bool _remoteWaiting;
        private string _remoteBeforeSignature;
        /// <summary>
        /// Counts consecutive steps after which the container contents were unchanged. Two in a row
        /// end the sort.
        /// </summary>
        private int _remoteStagnantChecks;
        /// <summary>
        /// Number of move requests sent in this sort. It is capped at 512 and also picks between
        /// the "sorted" and "already sorted" messages.
        /// </summary>
        private int _remoteSteps;

        internal AutoSortModule(ConfigFile config)
        {
            _config = config;
        }

        public string Name
        {
            get { return "Auto Sort"; }
        }

        public void Initialize()
        {
            _autoSortKey = _config.Bind(
                "Inventory",
                "Auto Sort Key",
                new KeyboardShortcut(KeyCode.PageUp, KeyCode.LeftShift),
                "Sort the regular backpack while leaving the vanilla hotbar, equipped items, and all dedicated Extra Slots untouched. Default: Shift+PageUp.");

            _autoSortChestKey = _config.Bind(
                "Inventory",
                "Auto Sort Chest Key",
                new KeyboardShortcut(KeyCode.PageDown, KeyCode.LeftShift),
                "Sort the currently open storage container. Default: Shift+PageDown.");

            _instance = this;
            _harmony = new Harmony("com.taltavia.encounterqol.autosort");
            // All key handling and remote-sort progress run from this Update postfix.
            _harmony.PatchAll(typeof(PlayerUpdatePatch));
        }

        public void Shutdown()
        {
            CancelRemoteSort();

            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            if (ReferenceEquals(_instance, this))
                _instance = null;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            private static void Postfix(Player __instance)
            {
                AutoSortModule module = _instance;
                // The postfix runs for every Player instance, but only the local player drives
                // sorting.
                if (module == null || __instance == null || !ReferenceEquals(__instance, Player.m_localPlayer))
                    return;

                // A pending container sort advances every frame, before the keys are read, even
                // when no key is pressed.
                module.ProcessRemoteSort(__instance);

                // The backpack key wins when both shortcuts are down in the same frame.
                if (module._autoSortKey != null && module._autoSortKey.Value.IsDown())
                {
                    module.TrySortPlayer(__instance);
                }
                else if (module._autoSortChestKey != null && module._autoSortChestKey.Value.IsDown())
                {
                    module.TrySortContainer(__instance);
                }
            }
        }

        private static void ShowMessage(Player player, string message)
        {
            if (player == null)
                return;

            player.Message(MessageHud.MessageType.Center, message);
        }

        private static bool IsDraggingItem()
        {
            InventoryGui inventoryGui = InventoryGui.instance;
            return inventoryGui != null && inventoryGui.m_dragItem != null;
        }

        private static bool IsWeaponSkill(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Axes:
                case Skills.SkillType.Bows:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Swords:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Crossbows:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsToolSkill(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Pickaxes:
                case Skills.SkillType.Fishing:
                case Skills.SkillType.Farming:
                case Skills.SkillType.Crafting:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsKnownValuable(ItemDrop.ItemData item)
        {
            return item != null
                && item.m_dropPrefab != null
                && string.Equals(item.m_dropPrefab.name, "Coins", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. A Torch, or anything using the
        /// Pickaxes, Fishing, Farming or Crafting skill, is a Tool. Any item with food, stamina,
        /// eitr or burn-time values, or marked as a drink, counts as food even if its type is
        /// Material. Weapons are chosen only for items that matched nothing earlier. For example,
        /// an item with the Axes skill and type Tool lands in Tools, not Weapons.
        /// </summary>
        private static SortCategory GetCategory(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return SortCategory.Miscellaneous;

            ItemDrop.ItemData.SharedData shared = item.m_shared;
            ItemDrop.ItemData.ItemType type = shared.m_itemType;

            if (type == ItemDrop.ItemData.ItemType.Shield)
                return SortCategory.Shields;

            if (type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Torch || IsToolSkill(shared.m_skillType))
                return SortCategory.Tools;

            if (type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.Hands
                || type == ItemDrop.ItemData.ItemType.Shoulder)
                return SortCategory.Armor;

            if (type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                return SortCategory.Ammo;

            if (shared.m_food > 0f
                || shared.m_foodStamina > 0f
                || shared.m_foodEitr > 0f
                || shared.m_foodBurnTime > 0f
                || shared.m_isDrink
                || type == ItemDrop.ItemData.ItemType.Fish
                || type == ItemDrop.ItemData.ItemType.Consumable)
                return SortCategory.FoodConsumables;

            if (type == ItemDrop.ItemData.ItemType.Material)
                return SortCategory.Materials;

            // Coins are identified by their drop prefab name and grouped with trophies.
            if (type == ItemDrop.ItemData.ItemType.Trophy || IsKnownValuable(item))
                return SortCategory.TrophiesValuables;

            if (IsWeaponSkill(shared.m_skillType))
                return SortCategory.Weapons;

            return SortCategory.Miscellaneous;
        }

        private static string GetSortName(ItemDrop.ItemData item)
        {
            return item == null || item.m_shared == null || item.m_shared.m_name == null ? string.Empty : item.m_shared.m_name;
        }

        private static SortEntry MakeEntry(ItemDrop.ItemData item)
        {
            return new SortEntry
            {
                Item = item,
                Category = GetCategory(item),
                Name = GetSortName(item),
                Quality = item != null ? item.m_quality : 0,
                Stack = item != null ? item.m_stack : 0
            };
        }

        /// <summary>
        /// Orders by category, then name ignoring case, then higher quality first, then larger
        /// stack first, then by current row and column as a last tiebreak. Example: two Wood stacks
        /// of 30 and 50, both quality 1, sort as 50 then 30.
        /// </summary>
        private static int CompareEntries(SortEntry a, SortEntry b)
        {
            int compare = a.Category.CompareTo(b.Category);
            if (compare != 0)
                return compare;

            compare = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            if (compare != 0)
                return compare;

            compare = b.Quality.CompareTo(a.Quality);
            if (compare != 0)
                return compare;

            compare = b.Stack.CompareTo(a.Stack);
            if (compare != 0)
                return compare;

            Vector2i aPos = a.Item.m_gridPos;
            Vector2i bPos = b.Item.m_gridPos;
            compare = aPos.y.CompareTo(bPos.y);
            return compare != 0 ? compare : aPos.x.CompareTo(bPos.x);
        }

        /// <summary>
        /// Recomputes the item's current keys and compares them with an entry snapshot. An item
        /// matches only if its category, name, quality and exact stack count all equal the entry's,
        /// so a stack that changed size after the snapshot no longer matches.
        /// </summary>
        private static bool SameSortKey(ItemDrop.ItemData item, SortEntry key)
        {
            return item != null
                && key != null
                && GetCategory(item) == key.Category
                && StringComparer.OrdinalIgnoreCase.Equals(GetSortName(item), key.Name)
                && item.m_quality == key.Quality
                && item.m_stack == key.Stack;
        }

        /// <summary>
        /// The target must be a different item of the same type, stackable (limit above 1) and
        /// below its limit. The limit is taken from StackSizesModule for the target, not the
        /// source.
        /// </summary>
        private static bool CanConsolidate(ItemDrop.ItemData target, ItemDrop.ItemData source)
        {
            if (target == null || source == null || target.m_shared == null || source.m_shared == null || ReferenceEquals(target, source))
                return false;

            if (StackSizesModule.GetStackLimit(target) <= 1)
                return false;

            return target.IsSameType(source) && target.m_stack < StackSizesModule.GetStackLimit(target);
        }

        private static List<ItemDrop.ItemData> GetPlayerMovableItems(Player player, Inventory inventory)
        {
            List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
            if (player == null || inventory == null)
                return result;

            int visibleRows = ExtraSlotsModule.GetVisibleRows(player);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || FavoriteItemsModule.IsFavorite(item))
                    continue;

                Vector2i pos = item.m_gridPos;
                // Row 0, negative rows and rows at or past the visible count are excluded, so only
                // rows 1 to visibleRows-1 are sorted.
                if (pos.y == 0 || pos.y < 0 || pos.y >= visibleRows)
                    continue;

                if (player.IsItemEquiped(item))
                    continue;

                result.Add(item);
            }

            return result;
        }

        private static List<ItemDrop.ItemData> GetContainerItems(Inventory inventory)
        {
            return inventory == null ? new List<ItemDrop.ItemData>() : new List<ItemDrop.ItemData>(inventory.GetAllItems());
        }

        /// <summary>
        /// Merges partial stacks in sorted order. Each entry in turn acts as the target and pulls
        /// from later entries of the same type until it reaches its limit. Because larger stacks
        /// sort first, the fullest stack fills first. Example with a limit of 50 and stacks of 40,
        /// 30 and 20: the 40 takes 10 from the 30 and reaches 50. The 30, now 20, then takes all 20
        /// from the last stack, giving 40.
        /// </summary>
        private static bool ConsolidateLocal(Inventory inventory, List<ItemDrop.ItemData> eligible)
        {
            if (inventory == null || eligible == null || eligible.Count < 2)
                return false;

            List<SortEntry> entries = new List<SortEntry>();
            foreach (ItemDrop.ItemData item in eligible)
            {
                if (item != null && inventory.ContainsItem(item))
                    entries.Add(MakeEntry(item));
            }

            entries.Sort(CompareEntries);
            bool changed = false;

            for (int i = 0; i < entries.Count; i++)
            {
                ItemDrop.ItemData target = entries[i].Item;
                // The entry list is a snapshot, so items no longer in the inventory after earlier
                // merges are skipped.
                if (target == null || !inventory.ContainsItem(target))
                    continue;

                for (int j = i + 1; j < entries.Count; j++)
                {
                    ItemDrop.ItemData source = entries[j].Item;
                    if (source == null || !inventory.ContainsItem(source) || !CanConsolidate(target, source))
                        continue;

                    // Example: limit 50, target at 45, source of 12 moves 5.
                    int amount = Math.Min(StackSizesModule.GetStackLimit(target) - target.m_stack, source.m_stack);
                    if (amount <= 0)
                        continue;

                    Vector2i targetPos = target.m_gridPos;
                    if (inventory.MoveItemToThis(inventory, source, amount, targetPos.x, targetPos.y))
                        changed = true;

                    // Stops pulling once the target is full. The remaining sources get their own
                    // turn as targets later in the outer loop.
                    if (target.m_stack >= StackSizesModule.GetStackLimit(target))
                        break;
                }
            }

            return changed;
        }

        /// <summary>
        /// Cells in the sortable rows that must not receive moved items: occupied row 0 cells, plus
        /// the cells of equipped and favorite items.
        /// </summary>
        private static HashSet<Vector2i> GetProtectedPlayerPositions(Player player, Inventory inventory)
        {
            HashSet<Vector2i> positions = new HashSet<Vector2i>();
            if (player == null || inventory == null)
                return positions;

            int visibleRows = ExtraSlotsModule.GetVisibleRows(player);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null)
                    continue;

                Vector2i pos = item.m_gridPos;
                if (pos.y < 0 || pos.y >= visibleRows)
                    continue;

                if (pos.y == 0 || player.IsItemEquiped(item) || FavoriteItemsModule.IsFavorite(item))
                    positions.Add(pos);
            }

            return positions;
        }

        /// <summary>
        /// Lists destination cells from the last visible row up to row 1, left to right within each
        /// row, skipping protected cells. Example: width 8 and 4 visible rows give (0,3) to (7,3),
        /// then row 2, then row 1. The first sorted item therefore lands at the start of the
        /// highest-numbered row.
        /// </summary>
        private static List<Vector2i> GetPlayerTargets(Player player, Inventory inventory)
        {
            List<Vector2i> targets = new List<Vector2i>();
            if (player == null || inventory == null)
                return targets;

            int width = Math.Max(1, inventory.GetWidth());
            int visibleRows = ExtraSlotsModule.GetVisibleRows(player);
            HashSet<Vector2i> protectedPositions = GetProtectedPlayerPositions(player, inventory);

            for (int y = visibleRows - 1; y >= 1; y--)
            {
                for (int x = 0; x < width; x++)
                {
                    Vector2i pos = new Vector2i(x, y);
                    if (!protectedPositions.Contains(pos))
                        targets.Add(pos);
                }
            }

            return targets;
        }

        /// <summary>
        /// Lists every cell of the container, top row first and left to right. Math.Max keeps at
        /// least one cell even when width or height reports zero.
        /// </summary>
        private static List<Vector2i> GetContainerTargets(Inventory inventory)
        {
            List<Vector2i> targets = new List<Vector2i>();
            if (inventory == null)
                return targets;

            int width = Math.Max(1, inventory.GetWidth());
            int height = Math.Max(1, inventory.GetHeight());

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                    targets.Add(new Vector2i(x, y));
            }

            return targets;
        }

        /// <summary>
        /// Assigns the i-th sorted item to the i-th target cell by writing its grid position
        /// directly. Returns false without moving anything when there are more items than targets.
        /// Calls inventory.Changed once, and only when some position actually changed.
        /// </summary>
        private static bool ApplyLocalPositions(Inventory inventory, List<ItemDrop.ItemData> items, List<Vector2i> targets)
        {
            if (inventory == null || items == null || targets == null || items.Count > targets.Count)
                return false;

            List<SortEntry> entries = new List<SortEntry>();
            foreach (ItemDrop.ItemData item in items)
            {
                if (item != null && inventory.ContainsItem(item))
                    entries.Add(MakeEntry(item));
            }

            entries.Sort(CompareEntries);
            bool changed = false;

            for (int i = 0; i < entries.Count; i++)
            {
                ItemDrop.ItemData item = entries[i].Item;
                Vector2i target = targets[i];

                if (item.m_gridPos.x != target.x || item.m_gridPos.y != target.y)
                {
                    item.m_gridPos = target;
                    changed = true;
                }
            }

            if (changed)
                inventory.Changed(false, false);

            return changed;
        }

        private static bool SortPlayerInventory(Player player)
        {
            if (player == null)
                return false;

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return false;

            bool changed = ConsolidateLocal(inventory, GetPlayerMovableItems(player, inventory));
            // Movable items are collected again so the list reflects the inventory after merging.
            changed |= ApplyLocalPositions(inventory, GetPlayerMovableItems(player, inventory), GetPlayerTargets(player, inventory));
            return changed;
        }

        private static bool SortOwnedContainer(Container container)
        {
            if (container == null)
                return false;

            Inventory inventory = container.GetInventory();
            if (inventory == null)
                return false;

            bool changed = ConsolidateLocal(inventory, GetContainerItems(inventory));
            changed |= ApplyLocalPositions(inventory, GetContainerItems(inventory), GetContainerTargets(inventory));
            return changed;
        }

        /// <summary>
        /// A non-empty list in MultiUserChest's pending-change map for this inventory means an
        /// earlier move request has not been resolved yet.
        /// </summary>
        private static bool HasPendingRemoteMove(Inventory inventory)
        {
            if (inventory == null)
                return false;

            List<MultiUserChest.IRequest> pending;
            return MultiUserChest.InventoryPreview.PackageChanges.TryGetValue(inventory, out pending)
                && pending != null
                && pending.Count > 0;
        }

        /// <summary>
        /// Builds a text fingerprint of the contents, ordered by row, column, name, quality and
        /// stack, so the same contents always give the same string whatever the list order. Each
        /// item adds "x,y:name:quality:stack|". ProcessRemoteSort compares the fingerprints taken
        /// before and after a move to see whether it took effect.
        /// </summary>
        private static string GetInventorySignature(Inventory inventory)
        {
            if (inventory == null)
                return string.Empty;

            List<ItemDrop.ItemData> items = GetContainerItems(inventory);
            items.Sort(delegate (ItemDrop.ItemData a, ItemDrop.ItemData b)
            {
                int compare = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
                if (compare != 0)
                    return compare;
                compare = a.m_gridPos.x.CompareTo(b.m_gridPos.x);
                if (compare != 0)
                    return compare;
                compare = StringComparer.Ordinal.Compare(GetSortName(a), GetSortName(b));
                if (compare != 0)
                    return compare;
                compare = a.m_quality.CompareTo(b.m_quality);
                return compare != 0 ? compare : a.m_stack.CompareTo(b.m_stack);
            });

            StringBuilder sb = new StringBuilder();
            foreach (ItemDrop.ItemData item in items)
            {
                sb.Append(item.m_gridPos.x)
                    .Append(',')
                    .Append(item.m_gridPos.y)
                    .Append(':')
                    .Append(GetSortName(item))
                    .Append(':')
                    .Append(item.m_quality)
                    .Append(':')
                    .Append(item.m_stack)
                    .Append('|');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uses the same merge order as ConsolidateLocal but sends only the first possible merge
        /// and returns true. The outcome has to arrive before the next request can be planned from
        /// the updated contents.
        /// </summary>
        private static bool TrySendRemoteConsolidation(Container container, Inventory inventory)
        {
            List<ItemDrop.ItemData> items = GetContainerItems(inventory);
            List<SortEntry> entries = new List<SortEntry>();

            foreach (ItemDrop.ItemData item in items)
                entries.Add(MakeEntry(item));

            entries.Sort(CompareEntries);

            for (int i = 0; i < entries.Count; i++)
            {
                ItemDrop.ItemData target = entries[i].Item;

                for (int j = i + 1; j < entries.Count; j++)
                {
                    ItemDrop.ItemData source = entries[j].Item;
                    if (!CanConsolidate(target, source))
                        continue;

                    int amount = Math.Min(StackSizesModule.GetStackLimit(target) - target.m_stack, source.m_stack);
                    if (amount <= 0)
                        continue;

                    MultiUserChest.ContainerHandler.MoveItemInChest(container, source, target.m_gridPos, amount);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the desired order against the container cells from the first cell. A cell already
        /// holding an unclaimed item with the wanted keys is claimed and skipped. Otherwise the
        /// first unclaimed item with those keys is moved there as a whole stack, and only that one
        /// request is sent. Claiming keeps one item from satisfying two cells. Returns false when
        /// every cell already matches, which ends the sort, and also when no item with the wanted
        /// keys is found.
        /// </summary>
        private static bool TrySendRemotePositionMove(Container container, Inventory inventory)
        {
            List<ItemDrop.ItemData> available = GetContainerItems(inventory);
            List<SortEntry> desired = new List<SortEntry>();
            foreach (ItemDrop.ItemData item in available)
                desired.Add(MakeEntry(item));

            desired.Sort(CompareEntries);
            List<Vector2i> targets = GetContainerTargets(inventory);
            HashSet<ItemDrop.ItemData> claimed = new HashSet<ItemDrop.ItemData>();

            for (int i = 0; i < desired.Count; i++)
            {
                Vector2i target = targets[i];
                SortEntry wanted = desired[i];
                ItemDrop.ItemData atTarget = inventory.GetItemAt(target.x, target.y);

                if (atTarget != null && !claimed.Contains(atTarget) && SameSortKey(atTarget, wanted))
                {
                    claimed.Add(atTarget);
                    continue;
                }

                ItemDrop.ItemData source = null;
                foreach (ItemDrop.ItemData candidate in available)
                {
                    if (candidate == null || claimed.Contains(candidate) || !SameSortKey(candidate, wanted))
                        continue;

                    source = candidate;
                    break;
                }

                if (source == null)
                    return false;

                if (source.m_gridPos.x == target.x && source.m_gridPos.y == target.y)
                {
                    claimed.Add(source);
                    continue;
                }

                MultiUserChest.ContainerHandler.MoveItemInChest(
                    container,
                    source,
                    target,
                    source.m_stack);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Merging comes first; positions are adjusted only once no merge remains.
        /// </summary>
        private static bool TrySendRemoteStep(Container container, Inventory inventory)
        {
            if (container == null || inventory == null)
                return false;

            return TrySendRemoteConsolidation(container, inventory) || TrySendRemotePositionMove(container, inventory);
        }

        private void CancelRemoteSort()
        {
            _remoteContainer = null;
            _remoteWaiting = false;
            _remoteBeforeSignature = null;
            _remoteStagnantChecks = 0;
            _remoteSteps = 0;
        }

        private void BeginRemoteSort(Player player, Container container)
        {
            CancelRemoteSort();
            _remoteContainer = container;
            ShowMessage(player, "Sorting shared container...");
        }

        /// <summary>
        /// Called every frame. Each call either cancels, waits or sends at most one move. The sort
        /// is dropped if the container UI closes or switches, an item is being dragged, or the
        /// inventory is gone. If this client has meanwhile become the owner, the rest is done
        /// locally in one pass.
        /// </summary>
        private void ProcessRemoteSort(Player player)
        {
            Container container = _remoteContainer;
            if (container == null || player == null)
                return;

            InventoryGui inventoryGui = InventoryGui.instance;
            if (inventoryGui == null || !ReferenceEquals(inventoryGui.m_currentContainer, container))
            {
                CancelRemoteSort();
                return;
            }

            if (inventoryGui.m_dragItem != null)
            {
                ShowMessage(player, "Container sort cancelled: place the held item first.");
                CancelRemoteSort();
                return;
            }

            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                CancelRemoteSort();
                return;
            }

            if (container.IsOwner())
            {
                bool changed = SortOwnedContainer(container);
                ShowMessage(player, changed ? "Container sorted." : "Container already sorted.");
                CancelRemoteSort();
                return;
            }

            if (container.m_nview == null || !container.m_nview.IsValid() || !container.m_nview.HasOwner())
            {
                ShowMessage(player, "Container sort could not continue.");
                CancelRemoteSort();
                return;
            }

            // While a sent move is still pending, the method waits without counting anything. The
            // signature is read only after the result has arrived.
            if (HasPendingRemoteMove(inventory))
                return;

            string signature = GetInventorySignature(inventory);
            // Compares the contents after the last move with the snapshot taken just before it was
            // sent. An unchanged result counts as stagnant, and any change resets the count. Two
            // stagnant results in a row, the move and one retry, stop the sort.
            if (_remoteWaiting)
            {
                if (string.Equals(signature, _remoteBeforeSignature, StringComparison.Ordinal))
                    _remoteStagnantChecks++;
                else
                    _remoteStagnantChecks = 0;

                _remoteWaiting = false;

                if (_remoteStagnantChecks >= 2)
                {
                    ShowMessage(player, "Container sort stopped because a move was rejected.");
                    CancelRemoteSort();
                    return;
                }
            }

            // Upper bound on requests per sort, stopping steps that keep changing the contents
            // without reaching the target order.
            if (_remoteSteps >= 512)
            {
                ShowMessage(player, "Container sort stopped after too many moves.");
                CancelRemoteSort();
                return;
            }

            if (TrySendRemoteStep(container, inventory))
            {
                // The signature saved here is the one read before sending, so the next check shows
                // whether this move changed anything.
                _remoteBeforeSignature = signature;
                _remoteWaiting = true;
                _remoteSteps++;
            }
            else
            {
                ShowMessage(player, _remoteSteps > 0 ? "Container sorted." : "Container already sorted.");
                CancelRemoteSort();
            }
        }

        /// <summary>
        /// Sorts the backpack at once and locally. It refuses while an item is held on the cursor.
        /// </summary>
        private void TrySortPlayer(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer))
                return;

            if (IsDraggingItem())
            {
                ShowMessage(player, "Place the held item before sorting.");
                return;
            }

            bool changed = SortPlayerInventory(player);
            ShowMessage(player, changed ? "Inventory sorted." : "Inventory already sorted.");
        }

        private void TrySortContainer(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer))
                return;

            InventoryGui inventoryGui = InventoryGui.instance;
            if (inventoryGui == null || inventoryGui.m_currentContainer == null)
            {
                ShowMessage(player, "Open a storage container before sorting.");
                return;
            }

            if (inventoryGui.m_dragItem != null)
            {
                ShowMessage(player, "Place the held item before sorting.");
                return;
            }

            Container container = inventoryGui.m_currentContainer;
            if (container.GetInventory() == null)
                return;

            // Drops any earlier remote sort so a new key press starts fresh.
            CancelRemoteSort();

            // An owned container is sorted at once. Otherwise the container needs a valid network
            // view with an owner before the step-by-step sort starts, and its first step is sent
            // from the next Update call.
            if (container.IsOwner())
            {
                bool changed = SortOwnedContainer(container);
                ShowMessage(player, changed ? "Container sorted." : "Container already sorted.");
                return;
            }

            if (container.m_nview == null || !container.m_nview.IsValid() || !container.m_nview.HasOwner())
            {
                ShowMessage(player, "This container cannot be sorted safely.");
                return;
            }

            BeginRemoteSort(player, container);
        }
    }
}

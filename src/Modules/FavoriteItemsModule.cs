/*
 * Marks items in the local player's inventory as favorites by storing a flag in each item's custom
 * data. Middle-clicking a slot toggles the flag, and favorited slots get an orange border. Harmony
 * patches stop favorites from being dropped or moved into other inventories, and keep favorite and
 * plain stacks of the same item from merging: stacks are briefly made to look full, or the flags
 * are cleared and then put back by grid position. For a fixed set of pieces, a depth counter is
 * raised during requirement checks, placement and piece-info setup, and exposed as
 * AllowFavoriteBuildResources. The count, get and remove helpers ignore favorited items.
 * Initialize applies every patch, and Shutdown removes them and resets the static state.
 */
using EncounterQoL.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// The state is static because Harmony patch methods are static: the patch classes nested below
    /// read and write these fields directly rather than through an instance.
    /// </summary>
    internal sealed class FavoriteItemsModule : IQoLModule
    {
        public string Name
        {
            get { return "Favorite Items"; }
        }

        /// <summary>
        /// Custom-data key for the favorite flag. Only the exact value "1" counts as favorite; a
        /// missing key or any other value reads as not favorite.
        /// </summary>
        private const string FavoriteKey = "EncounterQoL.Favorite";
        /// <summary>
        /// Name of the border object created under each slot button. SetFavoriteBorder looks it up
        /// by this name, so it is found again and reused instead of being created a second time.
        /// </summary>
        private const string BorderRootName = "EncounterQoL_FavoriteBorder";
        /// <summary>
        /// Width of each border strip in UI units, applied as an inward offset from the slot's
        /// edges.
        /// </summary>
        private const float BorderThickness = 2f;

        /// <summary>
        /// Prefab names, compared ordinally and case-sensitively after any "(Clone)" suffix is
        /// removed. Only these pieces raise the build-resource context in the three
        /// placement-related patches.
        /// </summary>
        private static readonly HashSet<string> FavoriteMaterialAllowedPieces =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "portal_wood",
                "portal_stone",
                "Cart",
                "Raft",
                "Karve",
                "VikingShip",
                "VikingShip_Ashlands",
                "piece_workbench",
                "fire_pit",
            };

        /// <summary>
        /// Fully opaque orange (red 1, green 0.5, blue 0), used for every border strip.
        /// </summary>
        private static readonly Color FavoriteColor = new Color(1f, 0.5f, 0f, 1f);
        /// <summary>
        /// The item currently being passed to AddItem on the player inventory. The FindFreeStack
        /// patches receive only a name, quality and world level, so they read this field to learn
        /// whether the incoming item is a favorite. The AddItem patches save the previous value and
        /// restore it, so nested adds unwind correctly.
        /// </summary>
        private static ItemDrop.ItemData _automaticIncomingItem;
        /// <summary>
        /// A depth counter rather than a flag: contexts can nest, and an inner exit must not end an
        /// outer one. For example, two enters followed by one exit leave the depth at 1, so the
        /// context is still active.
        /// </summary>
        private static int _buildResourceContextDepth;

        private Harmony _harmony;

        /// <summary>
        /// True while at least one allowed-piece context is open, from the prefix of a patched
        /// method until its finalizer.
        /// </summary>
        internal static bool AllowFavoriteBuildResources
        {
            get { return _buildResourceContextDepth > 0; }
        }

        /// <summary>
        /// Each patch class is applied by type under one Harmony id, so UnpatchSelf in Shutdown
        /// removes exactly these patches and leaves others alone.
        /// </summary>
        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.favoriteitems");
            _harmony.PatchAll(typeof(InventoryGuiUpdatePatch));
            _harmony.PatchAll(typeof(InventoryGridUpdateInventoryPatch));
            _harmony.PatchAll(typeof(InventoryGridDropItemPatch));
            _harmony.PatchAll(typeof(HumanoidDropItemPatch));
            _harmony.PatchAll(typeof(HumanoidEquipItemPatch));
            _harmony.PatchAll(typeof(MoveItemToThisWholePatch));
            _harmony.PatchAll(typeof(MoveItemToThisAmountPatch));
            _harmony.PatchAll(typeof(MoveAllPatch));
            _harmony.PatchAll(typeof(StackAllPatch));
            _harmony.PatchAll(typeof(CanAddItemPatch));
            _harmony.PatchAll(typeof(FindFreeStackItemPatch));
            _harmony.PatchAll(typeof(FindFreeStackSpacePatch));
            _harmony.PatchAll(typeof(AutomaticAddItemPatch));
            _harmony.PatchAll(typeof(AutomaticAddItemAtPositionPatch));
            _harmony.PatchAll(typeof(PlayerPieceRequirementsPatch));
            _harmony.PatchAll(typeof(PlayerUpdatePlacementPatch));
            _harmony.PatchAll(typeof(HudSetupPieceInfoPatch));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            // Static fields outlive the module instance. Clearing them prevents a stale incoming
            // item or a leftover depth from carrying into a later Initialize.
            _automaticIncomingItem = null;
            _buildResourceContextDepth = 0;
        }

        private static void EnterBuildResourceContext()
        {
            _buildResourceContextDepth++;
        }

        /// <summary>
        /// Clamps at zero, so an exit with no matching enter cannot drive the depth negative. This
        /// can happen when Shutdown resets the depth while a patched method is still running.
        /// </summary>
        private static void ExitBuildResourceContext()
        {
            if (_buildResourceContextDepth > 0)
            {
                _buildResourceContextDepth--;
            }
        }

        /// <summary>
        /// Returns false for a null piece or a missing object, so the patches that call this enter
        /// no context.
        /// </summary>
        private static bool IsFavoriteMaterialAllowedPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null)
            {
                return false;
            }

            string prefabName = piece.gameObject.name;
            // Instantiated objects carry a "(Clone)" suffix. For example, "portal_wood(Clone)"
            // becomes "portal_wood", which is in the set. Only one trailing suffix is removed.
            if (prefabName.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                prefabName = prefabName.Substring(0, prefabName.Length - "(Clone)".Length);
            }

            return FavoriteMaterialAllowedPieces.Contains(prefabName);
        }

        /// <summary>
        /// A null item or one with no custom-data dictionary is not a favorite. Many callers depend
        /// on this, for example when they pass the result of GetItemAt for an empty cell.
        /// </summary>
        internal static bool IsFavorite(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
            {
                return false;
            }

            string value;
            return item.m_customData.TryGetValue(FavoriteKey, out value) && value == "1";
        }

        /// <summary>
        /// The dictionary is created only when setting the flag. Clearing removes the key instead
        /// of writing another value, so unfavorited items carry no leftover entry. A null item is
        /// ignored.
        /// </summary>
        private static void SetFavorite(ItemDrop.ItemData item, bool favorite)
        {
            if (item == null)
            {
                return;
            }

            if (favorite)
            {
                if (item.m_customData == null)
                {
                    item.m_customData = new Dictionary<string, string>();
                }

                item.m_customData[FavoriteKey] = "1";
            }
            else if (item.m_customData != null)
            {
                item.m_customData.Remove(FavoriteKey);
            }
        }

        /// <summary>
        /// A reference comparison with the local player's inventory. It returns false when there is
        /// no local player, which turns off every patch that depends on it.
        /// </summary>
        private static bool IsPlayerInventory(Inventory inventory)
        {
            Player player = Player.m_localPlayer;
            return player != null && inventory != null && inventory == player.GetInventory();
        }

        private static void ShowMessage(Player player, string message)
        {
            if (player == null)
            {
                return;
            }

            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// The shared filter for the count, has and remove helpers. Favorites never match. A null
        /// or empty name matches any name, a negative quality matches any quality, and
        /// matchWorldLevel rejects items whose world level is below the current game world level.
        /// </summary>
        private static bool MatchesAvailableItem(
            ItemDrop.ItemData item,
            string name,
            int quality,
            bool matchWorldLevel)
        {
            if (item == null || item.m_shared == null || IsFavorite(item))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(name) && item.m_shared.m_name != name)
            {
                return false;
            }

            if (quality >= 0 && item.m_quality != quality)
            {
                return false;
            }

            if (matchWorldLevel && item.m_worldLevel < Game.m_worldLevel)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds up the stack sizes of every matching non-favorite item. For example, plain stacks
        /// of 20 and 5 plus a favorite stack of 30 of the same item give 25.
        /// </summary>
        internal static int CountAvailableItems(
            Inventory inventory,
            string name,
            int quality,
            bool matchWorldLevel)
        {
            if (inventory == null)
            {
                return 0;
            }

            int count = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!MatchesAvailableItem(item, name, quality, matchWorldLevel))
                {
                    continue;
                }

                count += item.m_stack;
            }

            return count;
        }

        /// <summary>
        /// Stops at the first match. Passing quality -1 makes the quality check accept any quality.
        /// </summary>
        internal static bool HaveAvailableItem(Inventory inventory, string name, bool matchWorldLevel)
        {
            if (inventory == null)
            {
                return false;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (MatchesAvailableItem(item, name, -1, matchWorldLevel))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first non-favorite match in inventory order, or null. Unlike
        /// MatchesAvailableItem, the name is never a wildcard. It is compared with the drop
        /// prefab's name when isPrefabName is set, or with the shared item name otherwise. The
        /// world-level check here always applies.
        /// </summary>
        internal static ItemDrop.ItemData GetAvailableItem(
            Inventory inventory,
            string name,
            int quality,
            bool isPrefabName)
        {
            if (inventory == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || IsFavorite(item))
                {
                    continue;
                }

                bool matchesName = isPrefabName
                    ? item.m_dropPrefab != null && item.m_dropPrefab.name == name
                    : item.m_shared.m_name == name;
                if (!matchesName)
                {
                    continue;
                }

                if (quality >= 0 && item.m_quality != quality)
                {
                    continue;
                }

                if (item.m_worldLevel < Game.m_worldLevel)
                {
                    continue;
                }

                return item;
            }

            return null;
        }

        /// <summary>
        /// Removes up to amount from non-favorite stacks in inventory order and returns how much
        /// was removed, which may be less than requested. For example, asking for 25 from stacks of
        /// 20 and 10 takes 20 and then 5, and returns 25.
        /// </summary>
        internal static int RemoveAvailableItems(
            Inventory inventory,
            string name,
            int amount,
            int quality,
            bool matchWorldLevel)
        {
            if (inventory == null || amount <= 0)
            {
                return 0;
            }

            int remaining = amount;
            int removed = 0;
            // The loop walks a copy so that removing items from the inventory does not change the
            // list being enumerated.
            List<ItemDrop.ItemData> snapshot = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            foreach (ItemDrop.ItemData item in snapshot)
            {
                if (remaining <= 0)
                {
                    break;
                }

                if (!MatchesAvailableItem(item, name, quality, matchWorldLevel))
                {
                    continue;
                }

                // Never takes more than the stack holds, so one stack cannot cover more than its
                // own count.
                int toRemove = Mathf.Min(remaining, item.m_stack);
                if (toRemove <= 0)
                {
                    continue;
                }

                // Counts only removals that RemoveItem reports as successful. After a failure,
                // remaining is unchanged and the loop tries the next matching stack.
                if (inventory.RemoveItem(item, toRemove))
                {
                    removed += toRemove;
                    remaining -= toRemove;
                }
            }

            return removed;
        }

        /// <summary>
        /// Builds a root stretched to fill the slot button with zero offsets, then adds four strips
        /// along its inner edges. Making the root the last sibling draws it above the button's
        /// other children.
        /// </summary>
        private static GameObject CreateBorder(Transform parent)
        {
            GameObject rootObject = new GameObject(BorderRootName, typeof(RectTransform));
            RectTransform root = rootObject.GetComponent<RectTransform>();
            root.SetParent(parent, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            // The top strip is anchored to the top edge across the full width and extends
            // BorderThickness downward (offsetMin.y = -2). The other three sides follow the same
            // pattern for their own edges.
            CreateBorderSide(root, "Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -BorderThickness), Vector2.zero);
            CreateBorderSide(root, "Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, BorderThickness));
            CreateBorderSide(root, "Left", new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(BorderThickness, 0f));
            CreateBorderSide(root, "Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-BorderThickness, 0f), Vector2.zero);
            root.SetAsLastSibling();
            return rootObject;
        }

        /// <summary>
        /// Creates one coloured Image strip inside the border root, placed by the given anchors and
        /// offsets.
        /// </summary>
        private static void CreateBorderSide(
            RectTransform parent,
            string name,
            Vector2 anchorMin,
            Vector2 anchorMax,
            Vector2 offsetMin,
            Vector2 offsetMax)
        {
            GameObject sideObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform side = sideObject.GetComponent<RectTransform>();
            side.SetParent(parent, false);
            side.anchorMin = anchorMin;
            side.anchorMax = anchorMax;
            side.offsetMin = offsetMin;
            side.offsetMax = offsetMax;

            Image image = sideObject.GetComponent<Image>();
            image.color = FavoriteColor;
            // Turning off raycast targeting lets clicks and hover pass through the border to the
            // slot button underneath.
            image.raycastTarget = false;
        }

        /// <summary>
        /// The border is created only when it needs to be shown. Hiding deactivates it instead of
        /// destroying it, so toggling a favorite reuses the same object. A slot that never had a
        /// favorite gets no border object.
        /// </summary>
        private static void SetFavoriteBorder(InventoryElement element, bool visible)
        {
            if (element == null || element.m_button == null)
            {
                return;
            }

            Transform buttonTransform = element.m_button.transform;
            Transform existing = buttonTransform.Find(BorderRootName);
            GameObject border = existing != null ? existing.gameObject : null;
            if (border == null && visible)
            {
                border = CreateBorder(buttonTransform);
            }

            if (border == null)
            {
                return;
            }

            // Moved to the end on every call, so the border stays drawn above any children added
            // to or reordered in the button since it was made.
            border.transform.SetAsLastSibling();
            // SetActive is called only when the state actually changes.
            if (border.activeSelf != visible)
            {
                border.SetActive(visible);
            }
        }

        /// <summary>
        /// Mirrors the arguments of FindFreeStackItem: the name, quality and world level must all
        /// be equal. The world level is compared as a float against the item's value.
        /// </summary>
        private static bool MatchesStackLookup(
            ItemDrop.ItemData item,
            string name,
            int quality,
            float worldLevel)
        {
            return item != null &&
                item.m_shared != null &&
                item.m_shared.m_name == name &&
                item.m_quality == quality &&
                item.m_worldLevel == worldLevel;
        }

        /// <summary>
        /// The same as the stack lookup but without quality, matching the arguments of
        /// FindFreeStackSpace.
        /// </summary>
        private static bool MatchesStackSpaceLookup(
            ItemDrop.ItemData item,
            string name,
            float worldLevel)
        {
            return item != null &&
                item.m_shared != null &&
                item.m_shared.m_name == name &&
                item.m_worldLevel == worldLevel;
        }

        /// <summary>
        /// Matches a resident item against the incoming item by name, quality and world level. Both
        /// items and their shared data must be present.
        /// </summary>
        private static bool MatchesAutomaticItem(
            ItemDrop.ItemData resident,
            ItemDrop.ItemData incoming)
        {
            return resident != null &&
                incoming != null &&
                resident.m_shared != null &&
                incoming.m_shared != null &&
                resident.m_shared.m_name == incoming.m_shared.m_name &&
                resident.m_quality == incoming.m_quality &&
                resident.m_worldLevel == incoming.m_worldLevel;
        }

        /// <summary>
        /// For player-inventory items that pass the predicate and are not full, raises m_stack to
        /// the maximum and records the original count. A free-stack search then sees those stacks
        /// as full. For example, a stack of 12 with a maximum of 50 reads 50 until RestoreStacks
        /// sets it back to 12. Returns null when nothing was changed.
        /// </summary>
        private static StackMaskState MaskStacks(
            Inventory inventory,
            Func<ItemDrop.ItemData, bool> predicate)
        {
            if (!IsPlayerInventory(inventory) || predicate == null)
            {
                return null;
            }

            StackMaskState state = new StackMaskState();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || !predicate(item))
                {
                    continue;
                }

                int maxStack = item.m_shared.m_maxStackSize;
                // Unstackable or already full items are skipped, since they have no free room to
                // hide.
                if (maxStack <= 0 || item.m_stack >= maxStack)
                {
                    continue;
                }

                state.Entries.Add(new MaskedStack { Item = item, OriginalStack = item.m_stack });
                item.m_stack = maxStack;
            }

            return state.Entries.Count > 0 ? state : null;
        }

        /// <summary>
        /// Writes back every recorded original count. A null state is a no-op, which is the case
        /// whenever MaskStacks changed nothing.
        /// </summary>
        private static void RestoreStacks(StackMaskState state)
        {
            if (state == null)
            {
                return;
            }

            foreach (MaskedStack entry in state.Entries)
            {
                if (entry.Item != null)
                {
                    entry.Item.m_stack = entry.OriginalStack;
                }
            }
        }

        /// <summary>
        /// Clears both favorite flags, calls IsSameType, then restores the flags in finally, so
        /// they are put back even if the comparison throws. The result is therefore the comparison
        /// of the two items without their flags.
        /// </summary>
        private static bool IsSameTypeIgnoringFavorite(ItemDrop.ItemData first, ItemDrop.ItemData second)
        {
            if (first == null || second == null)
            {
                return false;
            }

            bool firstFavorite = IsFavorite(first);
            bool secondFavorite = IsFavorite(second);
            if (firstFavorite)
            {
                SetFavorite(first, false);
            }
            if (secondFavorite)
            {
                SetFavorite(second, false);
            }

            try
            {
                return first.IsSameType(second);
            }
            finally
            {
                if (firstFavorite)
                {
                    SetFavorite(first, true);
                }
                if (secondFavorite)
                {
                    SetFavorite(second, true);
                }
            }
        }

        /// <summary>
        /// Sets the flag on whatever item now sits at the given grid cell. After a drop the item
        /// objects may differ from the ones captured earlier, so positions are used. An empty cell
        /// is left as it is.
        /// </summary>
        private static void ApplyFavoriteAt(Inventory inventory, Vector2i position, bool favorite)
        {
            if (inventory == null)
            {
                return;
            }

            ItemDrop.ItemData item = inventory.GetItemAt(position.x, position.y);
            if (item != null)
            {
                SetFavorite(item, favorite);
            }
        }

        /// <summary>
        /// Calls Changed once on each distinct inventory, so a drop within a single grid is not
        /// reported twice.
        /// </summary>
        private static void NotifyChanged(Inventory first, Inventory second)
        {
            if (first != null)
            {
                first.Changed(false, false);
            }
            if (second != null && first != second)
            {
                second.Changed(false, false);
            }
        }

        private sealed class MaskedStack
        {
            internal ItemDrop.ItemData Item;
            internal int OriginalStack;
        }

        private sealed class StackMaskState
        {
            internal readonly List<MaskedStack> Entries = new List<MaskedStack>();
        }

        /// <summary>
        /// Split is a partial drag of a favorite stack into an empty cell. Merge is a drop onto a
        /// same-type item when either item is a favorite. SameTypeSwap is the whole of an
        /// unstackable item dropped onto a same-type item.
        /// </summary>
        private enum ManualDropMode
        {
            None,
            Split,
            Merge,
            SameTypeSwap,
        }

        /// <summary>
        /// Captured by the DropItem prefix and passed to its postfix through Harmony's __state, so
        /// the flags cleared before the drop can be reapplied afterwards.
        /// </summary>
        private sealed class ManualDropState
        {
            internal ManualDropMode Mode;
            internal Inventory SourceInventory;
            internal Inventory TargetInventory;
            internal Vector2i SourcePosition;
            internal Vector2i TargetPosition;
            internal ItemDrop.ItemData SourceItem;
            internal ItemDrop.ItemData TargetItem;
            internal bool SourceFavorite;
            internal bool TargetFavorite;
        }

        /// <summary>
        /// Favorites taken out of the source inventory's item list, along with that inventory, so
        /// the postfix can put them back.
        /// </summary>
        private sealed class HiddenFavoritesState
        {
            internal Inventory Source;
            internal readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        }

        /// <summary>
        /// Acts only when items leave the local player's inventory for a different one. Favorites
        /// are removed directly from the m_inventory list, so MoveAll and StackAll do not see them
        /// during the call. Returns null when nothing was hidden, which makes the postfix a no-op.
        /// </summary>
        private static HiddenFavoritesState HidePlayerFavorites(Inventory target, Inventory source)
        {
            Player player = Player.m_localPlayer;
            if (player == null || source == null || target == null)
            {
                return null;
            }

            Inventory playerInventory = player.GetInventory();
            if (source != playerInventory || target == playerInventory)
            {
                return null;
            }

            HiddenFavoritesState state = new HiddenFavoritesState { Source = source };
            // The loop iterates a copy because it removes entries from m_inventory while walking
            // it.
            List<ItemDrop.ItemData> allItems = new List<ItemDrop.ItemData>(source.m_inventory);
            foreach (ItemDrop.ItemData item in allItems)
            {
                if (!IsFavorite(item))
                {
                    continue;
                }

                state.Items.Add(item);
                source.m_inventory.Remove(item);
            }

            return state.Items.Count > 0 ? state : null;
        }

        /// <summary>
        /// Adds back each hidden item that is not already in the list, so an item is never listed
        /// twice. Changed is then called on the source inventory, since its contents were changed
        /// directly.
        /// </summary>
        private static void RestoreHiddenFavorites(HiddenFavoritesState state)
        {
            if (state == null || state.Source == null)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in state.Items)
            {
                if (item != null && !state.Source.m_inventory.Contains(item))
                {
                    state.Source.m_inventory.Add(item);
                }
            }

            state.Source.Changed(false, false);
        }

        /// <summary>
        /// Returns true, and shows a message, only for a favorite leaving the local player's
        /// inventory for a different inventory. Moves within the player inventory and moves of
        /// plain items pass through.
        /// </summary>
        private static bool BlockFavoriteTransfer(Inventory target, Inventory source, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null || !IsFavorite(item))
            {
                return false;
            }

            Inventory playerInventory = player.GetInventory();
            if (source != playerInventory || target == playerInventory)
            {
                return false;
            }

            ShowMessage(player, "Unfavorite this item before moving it to a container.");
            return true;
        }

        /// <summary>
        /// Mouse button 2 is the middle button. While an item is being dragged the toggle is
        /// ignored, and it applies only to the player grid showing the player's own inventory.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class InventoryGuiUpdatePatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                if (__instance == null || !Input.GetMouseButtonDown(2) || __instance.m_dragItem != null)
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }

                Inventory playerInventory = player.GetInventory();
                InventoryGrid grid = __instance.m_playerGrid;
                if (playerInventory == null || grid == null || grid.GetInventory() != playerInventory)
                {
                    return;
                }

                InventoryElement element = grid.GetHoveredElement();
                if (element == null)
                {
                    return;
                }

                Vector2i position = element.Position;
                ItemDrop.ItemData item = playerInventory.GetItemAt(position.x, position.y);
                if (item == null)
                {
                    return;
                }

                // Equipped items can be unfavorited but never favorited. HumanoidEquipItemPatch
                // keeps this rule by clearing the flag when an item is equipped.
                if (player.IsItemEquiped(item))
                {
                    if (IsFavorite(item))
                    {
                        SetFavorite(item, false);
                        playerInventory.Changed(false, false);
                    }
                    else
                    {
                        ShowMessage(player, "Equipped items cannot be favorited.");
                    }
                    return;
                }

                // Flips the flag, then calls Changed on the player inventory to report the
                // modification.
                SetFavorite(item, !IsFavorite(item));
                playerInventory.Changed(false, false);
            }
        }

        /// <summary>
        /// After the grid refreshes the player inventory, every slot's border is shown or hidden
        /// from the item at that slot. An empty cell gives null, IsFavorite(null) is false, and the
        /// border is hidden.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory", new Type[]
        {
            typeof(Inventory),
            typeof(Player),
            typeof(ItemDrop.ItemData)
        })]
        private static class InventoryGridUpdateInventoryPatch
        {
            private static void Postfix(InventoryGrid __instance, Inventory __0)
            {
                Player player = Player.m_localPlayer;
                if (__instance == null || player == null || __0 == null || __0 != player.GetInventory())
                {
                    return;
                }

                List<InventoryElement> elements = __instance.m_elements;
                for (int i = 0; i < elements.Count; i++)
                {
                    InventoryElement element = elements[i];
                    if (element == null)
                    {
                        continue;
                    }

                    Vector2i position = element.Position;
                    ItemDrop.ItemData item = __0.GetItemAt(position.x, position.y);
                    SetFavoriteBorder(element, IsFavorite(item));
                }
            }
        }

        /// <summary>
        /// Runs first among prefixes so it can block the drop or clear flags before other patches
        /// or the game's drop logic see the items.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem", new Type[]
        {
            typeof(Inventory),
            typeof(ItemDrop.ItemData),
            typeof(int),
            typeof(Vector2i)
        })]
        private static class InventoryGridDropItemPatch
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(
                InventoryGrid __instance,
                Inventory fromInventory,
                ItemDrop.ItemData item,
                int amount,
                Vector2i pos,
                ref bool __result,
                out ManualDropState __state)
            {
                __state = null;
                if (__instance == null || fromInventory == null || item == null || amount <= 0)
                {
                    return true;
                }

                Inventory target = __instance.GetInventory();
                if (target == null)
                {
                    return true;
                }

                Player player = Player.m_localPlayer;
                Inventory playerInventory = player != null ? player.GetInventory() : null;
                // A favorite dragged from the player inventory into another grid is refused:
                // __result is set to false and the original method is skipped.
                if (playerInventory != null && fromInventory == playerInventory && target != playerInventory && IsFavorite(item))
                {
                    ShowMessage(player, "Unfavorite this item before moving it to a container.");
                    __result = false;
                    return false;
                }

                Vector2i source = item.m_gridPos;
                ItemDrop.ItemData targetItem = target.GetItemAt(pos.x, pos.y);
                // Dropping an item onto its own cell changes nothing, so the game's method runs
                // with no state.
                if (targetItem == item)
                {
                    return true;
                }

                bool sourceFavorite = IsFavorite(item);
                bool targetFavorite = IsFavorite(targetItem);

                // With an empty target, only a partial drag of a favorite needs handling. For
                // example, dragging 4 from a favorite stack of 10 leaves 6 at the source marked
                // favorite, and the postfix leaves the new 4 unmarked. Dragging a whole stack
                // simply moves the item with its flag.
                if (targetItem == null)
                {
                    if (sourceFavorite && amount < item.m_stack)
                    {
                        __state = new ManualDropState
                        {
                            Mode = ManualDropMode.Split,
                            SourceInventory = fromInventory,
                            TargetInventory = target,
                            SourcePosition = source,
                            TargetPosition = pos,
                            SourceItem = item,
                            SourceFavorite = true,
                        };
                        SetFavorite(item, false);
                    }
                    return true;
                }

                // Items of different types are exchanged by the game with their flags attached to
                // them, so no state is needed.
                if (!IsSameTypeIgnoringFavorite(targetItem, item))
                {
                    return true;
                }

                if (!sourceFavorite && !targetFavorite)
                {
                    return true;
                }

                // If the target cannot stack and the whole source is being moved, the two items
                // trade places. The postfix then exchanges the flags between the two positions.
                bool swapSingle = targetItem.m_shared != null &&
                    targetItem.m_shared.m_maxStackSize == 1 &&
                    amount == item.m_stack;
                __state = new ManualDropState
                {
                    Mode = swapSingle ? ManualDropMode.SameTypeSwap : ManualDropMode.Merge,
                    SourceInventory = fromInventory,
                    TargetInventory = target,
                    SourcePosition = source,
                    TargetPosition = pos,
                    SourceItem = item,
                    TargetItem = targetItem,
                    SourceFavorite = sourceFavorite,
                    TargetFavorite = targetFavorite,
                };

                // Both flags are cleared so the drop runs on unflagged items, just as
                // IsSameTypeIgnoringFavorite compared them. The postfix restores the flags by
                // position.
                if (sourceFavorite)
                {
                    SetFavorite(item, false);
                }
                if (targetFavorite)
                {
                    SetFavorite(targetItem, false);
                }

                return true;
            }

            // On failure the flags are restored on the original objects. On success they are
            // reapplied by grid position according to the mode. In a Merge, each cell keeps its
            // former flag. For example, a favorite 5 merged fully onto a plain 20 empties the
            // source cell, and the target stays unmarked. SetFavorite ignores a null TargetItem,
            // as in Split.
            [HarmonyPostfix]
            private static void Postfix(bool __result, ManualDropState __state)
            {
                if (__state == null)
                {
                    return;
                }

                if (!__result)
                {
                    SetFavorite(__state.SourceItem, __state.SourceFavorite);
                    SetFavorite(__state.TargetItem, __state.TargetFavorite);
                    NotifyChanged(__state.SourceInventory, __state.TargetInventory);
                    return;
                }

                switch (__state.Mode)
                {
                    case ManualDropMode.Split:
                        ApplyFavoriteAt(__state.SourceInventory, __state.SourcePosition, true);
                        ApplyFavoriteAt(__state.TargetInventory, __state.TargetPosition, false);
                        break;

                    case ManualDropMode.Merge:
                        ApplyFavoriteAt(__state.SourceInventory, __state.SourcePosition, __state.SourceFavorite);
                        ApplyFavoriteAt(__state.TargetInventory, __state.TargetPosition, __state.TargetFavorite);
                        break;

                    case ManualDropMode.SameTypeSwap:
                        ApplyFavoriteAt(__state.SourceInventory, __state.SourcePosition, __state.TargetFavorite);
                        ApplyFavoriteAt(__state.TargetInventory, __state.TargetPosition, __state.SourceFavorite);
                        break;
                }

                NotifyChanged(__state.SourceInventory, __state.TargetInventory);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem", new Type[]
        {
            typeof(Inventory),
            typeof(ItemDrop.ItemData),
            typeof(int)
        })]
        private static class HumanoidDropItemPatch
        {
            // Refuses to let the local player drop a favorite from their own inventory. It sets
            // __result to false and skips the original. Other humanoids and other inventories are
            // unaffected.
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
            {
                Player player = Player.m_localPlayer;
                if (player == null || __instance != player || inventory != player.GetInventory() || !IsFavorite(item))
                {
                    return true;
                }

                ShowMessage(player, "Unfavorite this item before dropping it.");
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem", new Type[]
        {
            typeof(ItemDrop.ItemData),
            typeof(bool)
        })]
        private static class HumanoidEquipItemPatch
        {
            // A successful equip of a favorite clears its flag, so equipped items stay unfavorited
            // just as the middle-click toggle requires.
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                Player player = Player.m_localPlayer;
                if (!__result || player == null || __instance != player || !IsFavorite(item))
                {
                    return;
                }

                SetFavorite(item, false);
                Inventory inventory = player.GetInventory();
                if (inventory != null)
                {
                    inventory.Changed(false, false);
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[]
        {
            typeof(Inventory),
            typeof(ItemDrop.ItemData)
        })]
        private static class MoveItemToThisWholePatch
        {
            // Returning false skips the whole-item move for a favorite going from the player
            // inventory into another.
            private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
            {
                return !BlockFavoriteTransfer(__instance, fromInventory, item);
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[]
        {
            typeof(Inventory),
            typeof(ItemDrop.ItemData),
            typeof(int),
            typeof(int),
            typeof(int)
        })]
        private static class MoveItemToThisAmountPatch
        {
            // The amount-based overload is blocked the same way, and __result is set to false so
            // the caller sees the move fail.
            private static bool Prefix(
                Inventory __instance,
                Inventory fromInventory,
                ItemDrop.ItemData item,
                ref bool __result)
            {
                if (!BlockFavoriteTransfer(__instance, fromInventory, item))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveAll", new Type[]
        {
            typeof(Inventory)
        })]
        private static class MoveAllPatch
        {
            // Runs first so the favorites are gone from the player's item list before any other
            // prefix or MoveAll itself runs. The postfix puts them back.
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Inventory __instance, Inventory fromInventory, out HiddenFavoritesState __state)
            {
                __state = HidePlayerFavorites(__instance, fromInventory);
            }

            [HarmonyPostfix]
            private static void Postfix(HiddenFavoritesState __state)
            {
                RestoreHiddenFavorites(__state);
            }
        }

        [HarmonyPatch(typeof(Inventory), "StackAll", new Type[]
        {
            typeof(Inventory),
            typeof(bool)
        })]
        private static class StackAllPatch
        {
            // Hides the player's favorites for the duration of StackAll in the same way as
            // MoveAll, so stacking into a container skips them.
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Inventory __instance, Inventory fromInventory, out HiddenFavoritesState __state)
            {
                __state = HidePlayerFavorites(__instance, fromInventory);
            }

            [HarmonyPostfix]
            private static void Postfix(HiddenFavoritesState __state)
            {
                RestoreHiddenFavorites(__state);
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[]
        {
            typeof(ItemDrop.ItemData)
        })]
        private static class AutomaticAddItemPatch
        {
            // Records the item being added to the player inventory, for the free-stack patches
            // that run inside AddItem. The previous value is kept in __state. Adds to other
            // inventories leave the field as it was.
            private static void Prefix(Inventory __instance, ItemDrop.ItemData item, out ItemDrop.ItemData __state)
            {
                __state = _automaticIncomingItem;
                if (IsPlayerInventory(__instance))
                {
                    _automaticIncomingItem = item;
                }
            }

            // Restores the value saved in the prefix, so an outer AddItem still sees its own item
            // after a nested add returns.
            private static void Postfix(ItemDrop.ItemData __state)
            {
                _automaticIncomingItem = __state;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[]
        {
            typeof(ItemDrop.ItemData),
            typeof(Vector2i)
        })]
        private static class AutomaticAddItemAtPositionPatch
        {
            // The same bookkeeping as the other AddItem overload, for adds that name a grid
            // position.
            private static void Prefix(Inventory __instance, ItemDrop.ItemData item, out ItemDrop.ItemData __state)
            {
                __state = _automaticIncomingItem;
                if (IsPlayerInventory(__instance))
                {
                    _automaticIncomingItem = item;
                }
            }

            private static void Postfix(ItemDrop.ItemData __state)
            {
                _automaticIncomingItem = __state;
            }
        }

        [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[]
        {
            typeof(ItemDrop.ItemData),
            typeof(int)
        })]
        private static class CanAddItemPatch
        {
            // Masks player stacks that match the incoming item whenever either the incoming item
            // or the resident stack is a favorite. For example, a favorite wood stack at 30 of 50
            // reads as full while plain wood is checked, so the check succeeds only if other room
            // exists.
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Inventory __instance, ItemDrop.ItemData item, out StackMaskState __state)
            {
                bool incomingFavorite = IsFavorite(item);
                __state = MaskStacks(__instance, delegate(ItemDrop.ItemData resident)
                {
                    return MatchesAutomaticItem(resident, item) &&
                        (incomingFavorite || IsFavorite(resident));
                });
            }

            [HarmonyPostfix]
            private static void Postfix(StackMaskState __state)
            {
                RestoreStacks(__state);
            }
        }

        [HarmonyPatch(typeof(Inventory), "FindFreeStackItem", new Type[]
        {
            typeof(string),
            typeof(int),
            typeof(float)
        })]
        private static class FindFreeStackItemPatch
        {
            // The lookup has no item argument, so the favorite state of the incoming item comes
            // from _automaticIncomingItem. When no item is recorded, IsFavorite(null) is false,
            // and only favorite resident stacks are masked.
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(
                Inventory __instance,
                string name,
                int quality,
                float worldLevel,
                out StackMaskState __state)
            {
                bool incomingFavorite = IsFavorite(_automaticIncomingItem);
                __state = MaskStacks(__instance, delegate(ItemDrop.ItemData resident)
                {
                    return MatchesStackLookup(resident, name, quality, worldLevel) &&
                        (incomingFavorite || IsFavorite(resident));
                });
            }

            [HarmonyPostfix]
            private static void Postfix(StackMaskState __state)
            {
                RestoreStacks(__state);
            }
        }

        [HarmonyPatch(typeof(Inventory), "FindFreeStackSpace", new Type[]
        {
            typeof(string),
            typeof(float)
        })]
        private static class FindFreeStackSpacePatch
        {
            // The same masking as FindFreeStackItem, matched by name and world level only, because
            // this lookup takes no quality.
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(
                Inventory __instance,
                string name,
                float worldLevel,
                out StackMaskState __state)
            {
                bool incomingFavorite = IsFavorite(_automaticIncomingItem);
                __state = MaskStacks(__instance, delegate(ItemDrop.ItemData resident)
                {
                    return MatchesStackSpaceLookup(resident, name, worldLevel) &&
                        (incomingFavorite || IsFavorite(resident));
                });
            }

            [HarmonyPostfix]
            private static void Postfix(StackMaskState __state)
            {
                RestoreStacks(__state);
            }
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[]
        {
            typeof(Piece),
            typeof(Player.RequirementMode)
        })]
        private static class PlayerPieceRequirementsPatch
        {
            // Opens the build-resource context only when the piece is on the allowed list, and
            // records in __state whether it did.
            private static void Prefix(Piece __0, out bool __state)
            {
                __state = IsFavoriteMaterialAllowedPiece(__0);
                if (__state)
                {
                    EnterBuildResourceContext();
                }
            }

            // A finalizer runs even when the original method throws, so the depth is always
            // lowered after a matching enter. Returning the exception unchanged lets it propagate
            // as before.
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state)
                {
                    ExitBuildResourceContext();
                }

                return __exception;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement", new Type[]
        {
            typeof(bool),
            typeof(float)
        })]
        private static class PlayerUpdatePlacementPatch
        {
            // UpdatePlacement is checked against the player's currently selected piece, since the
            // method takes no piece argument. A null player or selection opens no context.
            private static void Prefix(Player __instance, out bool __state)
            {
                Piece selectedPiece = __instance != null ? __instance.GetSelectedPiece() : null;
                __state = IsFavoriteMaterialAllowedPiece(selectedPiece);
                if (__state)
                {
                    EnterBuildResourceContext();
                }
            }

            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state)
                {
                    ExitBuildResourceContext();
                }

                return __exception;
            }
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo", new Type[]
        {
            typeof(Piece)
        })]
        private static class HudSetupPieceInfoPatch
        {
            // Opens the context while the HUD fills in information for an allowed piece. The
            // finalizer below closes it, with the same exception handling.
            private static void Prefix(Piece __0, out bool __state)
            {
                __state = IsFavoriteMaterialAllowedPiece(__0);
                if (__state)
                {
                    EnterBuildResourceContext();
                }
            }

            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state)
                {
                    ExitBuildResourceContext();
                }

                return __exception;
            }
        }
    }
}

/*
 * Lets the local player pair a shield or a second weapon with a one-handed primary weapon, and
 * keeps the pair equipped and unequipped together. The link is stored as strings in the items'
 * custom data. Linking takes two steps. Pressing L while dragging an item arms it (TryArmLink),
 * and the next click in the player's own inventory grid completes or toggles the link
 * (TryHandlePendingClick); hiding the inventory disarms it. Patches on Humanoid.EquipItem and
 * UnequipItem then equip the linked item after its primary and remove it after the primary goes,
 * with _equipmentSyncDepth letting the module's own nested calls pass through untouched. Hotbar,
 * quick-slot and inventory-grid patches draw the linked item's icon over each linked weapon.
 */
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    // Links one shield or compatible matching one-handed weapon to the
    // selected primary weapon, so both are equipped and unequipped together.
    internal sealed class ItemLinkingModule : EncounterQoL.Core.IQoLModule
    {
        /// <summary>
        /// The identity key is written on the linked item, while the linked-id and prefab keys are
        /// written on the primary weapon, so a link points one way, from primary to linked item.
        /// </summary>
        private const string ItemIdentityKey = "EncounterQoL.ItemLinking.Id";
        private const string LinkedItemIdKey = "EncounterQoL.ItemLinking.LinkedId";
        private const string LinkedPrefabKey = "EncounterQoL.ItemLinking.LinkedPrefab";
        /// <summary>
        /// SetLinkIcon finds the overlay child by this name, so each slot reuses one overlay
        /// instead of gaining a new one per frame.
        /// </summary>
        private const string LinkIconName = "EncounterQoL_ItemLinkIcon";

        /// <summary>
        /// Resolved once when the type loads. It is null when no method matches this signature;
        /// CancelInventoryDrag then fails, so no link can be armed.
        /// </summary>
        private static readonly MethodInfo SetupDragItemMethod =
            AccessTools.Method(
                typeof(InventoryGui),
                "SetupDragItem",
                new System.Type[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });

        /// <summary>
        /// The armed link source between the L press and the next grid click, or null when nothing
        /// is armed. It is static because every Harmony patch method is static.
        /// </summary>
        private static ItemDrop.ItemData _pendingLinkItem;
        /// <summary>
        /// Counts nested equip or unequip calls made by this module. While it is above zero, every
        /// equip and unequip patch returns early, so a linked equip never starts another round of
        /// syncing.
        /// </summary>
        private static int _equipmentSyncDepth;
        /// <summary>
        /// Static copy of the logger for use by the static helpers and patches; Shutdown clears it.
        /// </summary>
        private static ManualLogSource _staticLog;
        /// <summary>
        /// Caches the hit from FindQuickHotbarRoot's hierarchy search.
        /// </summary>
        private static Transform _quickHotbarRoot;

        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal ItemLinkingModule(ManualLogSource log)
        {
            _log = log;
            _staticLog = log;
        }

        public string Name { get { return "Item Linking"; } }

        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.itemlinking");
            // PatchAll with a type reads that nested class's HarmonyPatch attributes, so each
            // patch class is applied by its own call.
            _harmony.PatchAll(typeof(InventoryGuiUpdatePatch));
            _harmony.PatchAll(typeof(InventoryGuiOnSelectedItemPatch));
            _harmony.PatchAll(typeof(InventoryGuiHidePatch));
            _harmony.PatchAll(typeof(InventoryGridUpdateInventoryPatch));
            _harmony.PatchAll(typeof(HotkeyBarUpdatePatch));
            _harmony.PatchAll(typeof(HumanoidEquipItemPatch));
            _harmony.PatchAll(typeof(HumanoidUnequipItemPatch));

            // The patches stay applied either way. Without the method, new links cannot be armed,
            // but existing links still sync and show icons.
            if (SetupDragItemMethod == null)
            {
                _log.LogError("Item Linking could not find InventoryGui.SetupDragItem.");
            }

            _log.LogInfo("Item Linking initialized. Drag a shield or compatible second weapon, press L, then click a one-handed weapon.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                // UnpatchSelf removes only the patches made under this Harmony id.
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            // Static state survives the instance, so it is reset here for a later Initialize to
            // start clean.
            _pendingLinkItem = null;
            _equipmentSyncDepth = 0;
            _quickHotbarRoot = null;
            _staticLog = null;
        }

        private static bool IsShield(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null &&
                   item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        private static bool IsOneHandedWeapon(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null &&
                   item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }

        /// <summary>
        /// Decides what may be dragged and armed with L; whether it fits a particular primary is
        /// checked later by AreLinkCompatible.
        /// </summary>
        private static bool IsLinkSource(ItemDrop.ItemData item)
        {
            return IsShield(item) || DualWieldModule.IsSupportedWeapon(item);
        }

        private static bool AreLinkCompatible(ItemDrop.ItemData linkedItem,
            ItemDrop.ItemData primaryWeapon)
        {
            // The primary must be one-handed. A shield then fits any such weapon; any other link
            // source needs DualWieldModule.AreMatchingWeapons to accept the pair.
            if (!IsOneHandedWeapon(primaryWeapon))
            {
                return false;
            }

            // Preserve the familiar vanilla shield + one-handed weapon behavior.
            if (IsShield(linkedItem))
            {
                return true;
            }

            return DualWieldModule.AreMatchingWeapons(primaryWeapon, linkedItem);
        }

        /// <summary>
        /// Accepts an item only if it is in the player's inventory. If ExtraSlotsModule reports a
        /// special index, the index must lie in 0..QuickCount-1, so an index equal to QuickCount is
        /// rejected.
        /// </summary>
        private static bool IsAllowedCarryLocation(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return false;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null || !inventory.ContainsItem(item))
            {
                return false;
            }

            int specialIndex;
            // When TryGetSpecialIndex returns false, the item is not in a special slot and is
            // accepted outright.
            return !ExtraSlotsModule.TryGetSpecialIndex(player, item, out specialIndex) ||
                   (specialIndex >= 0 &&
                    specialIndex < ExtraSlotsModule.QuickCount);
        }

        private static void EnsureCustomData(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            }
        }

        /// <summary>
        /// A missing dictionary, a missing key and an empty string all count as absent, so an empty
        /// stored value reads as no link.
        /// </summary>
        private static bool TryGetCustomData(ItemDrop.ItemData item, string key,
            out string value)
        {
            value = null;
            return item != null && item.m_customData != null &&
                   item.m_customData.TryGetValue(key, out value) &&
                   !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The identity is created lazily, the first time an item becomes a link target. The "N"
        /// format gives 32 hex digits without hyphens.
        /// </summary>
        private static string GetOrCreateItemId(ItemDrop.ItemData item)
        {
            string existing;
            if (TryGetCustomData(item, ItemIdentityKey, out existing))
            {
                return existing;
            }

            EnsureCustomData(item);
            string id = System.Guid.NewGuid().ToString("N");
            item.m_customData[ItemIdentityKey] = id;
            return id;
        }

        // Copies the whole link state from an item to its upgraded copy.
        internal static void PreserveUpgradeLinkData(ItemDrop.ItemData source,
            ItemDrop.ItemData destination)
        {
            // Copies only the keys that are present and non-empty on the source. Keys absent on
            // the source are left as they are on the destination, not removed.
            if (source == null || destination == null || source.m_customData == null)
            {
                return;
            }

            bool hasLinkData = false;
            string value;
            if (TryGetCustomData(source, ItemIdentityKey, out value))
            {
                EnsureCustomData(destination);
                destination.m_customData[ItemIdentityKey] = value;
                hasLinkData = true;
            }

            if (TryGetCustomData(source, LinkedItemIdKey, out value))
            {
                EnsureCustomData(destination);
                destination.m_customData[LinkedItemIdKey] = value;
                hasLinkData = true;
            }

            if (TryGetCustomData(source, LinkedPrefabKey, out value))
            {
                EnsureCustomData(destination);
                destination.m_customData[LinkedPrefabKey] = value;
                hasLinkData = true;
            }

            if (hasLinkData && _staticLog != null)
            {
                _staticLog.LogDebug("Item Linking preserved link metadata through item upgrade.");
            }
        }

        private static string GetLinkedItemId(ItemDrop.ItemData primaryWeapon)
        {
            string value;
            return TryGetCustomData(primaryWeapon, LinkedItemIdKey, out value) ? value : null;
        }

        private static bool HasLink(ItemDrop.ItemData primaryWeapon)
        {
            return !string.IsNullOrEmpty(GetLinkedItemId(primaryWeapon));
        }

        /// <summary>
        /// Returns "" when the item has no drop prefab; SetLink then removes the prefab key instead
        /// of storing an empty name.
        /// </summary>
        private static string GetPrefabName(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null ?
                item.m_dropPrefab.name ?? "" : "";
        }

        private static void SetLink(ItemDrop.ItemData primaryWeapon,
            ItemDrop.ItemData linkedItem)
        {
            if (primaryWeapon == null || linkedItem == null)
            {
                return;
            }

            // This can write a new identity into the linked item's own custom data, not only into
            // the primary's.
            string id = GetOrCreateItemId(linkedItem);
            EnsureCustomData(primaryWeapon);
            // Overwrites any earlier link, so a primary holds at most one link at a time.
            primaryWeapon.m_customData[LinkedItemIdKey] = id;

            string prefabName = GetPrefabName(linkedItem);
            if (!string.IsNullOrEmpty(prefabName))
            {
                primaryWeapon.m_customData[LinkedPrefabKey] = prefabName;
            }
            else
            {
                primaryWeapon.m_customData.Remove(LinkedPrefabKey);
            }
        }

        /// <summary>
        /// Leaves the linked item's identity in place, so a later link reuses the same id.
        /// </summary>
        private static void ClearLink(ItemDrop.ItemData primaryWeapon)
        {
            if (primaryWeapon == null || primaryWeapon.m_customData == null)
            {
                return;
            }

            primaryWeapon.m_customData.Remove(LinkedItemIdKey);
            primaryWeapon.m_customData.Remove(LinkedPrefabKey);
        }

        /// <summary>
        /// Scans the whole inventory and returns the first item carrying the identity. With
        /// requireAllowedLocation, a match in a disallowed slot is skipped and the scan continues,
        /// so another item with the same identity in an allowed slot can still be returned.
        /// </summary>
        private static ItemDrop.ItemData FindItemByIdentity(Player player, string identity,
            bool requireAllowedLocation)
        {
            if (player == null || string.IsNullOrEmpty(identity))
            {
                return null;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData candidate in inventory.GetAllItems())
            {
                string value;
                if (candidate == null || !TryGetCustomData(candidate, ItemIdentityKey, out value) ||
                    value != identity)
                {
                    continue;
                }

                if (!requireAllowedLocation || IsAllowedCarryLocation(player, candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static ItemDrop.ItemData FindLinkedItem(Player player,
            ItemDrop.ItemData primaryWeapon, bool requireAllowedLocation)
        {
            // A primary with no link gives a null id, which FindItemByIdentity turns into null.
            return FindItemByIdentity(player, GetLinkedItemId(primaryWeapon), requireAllowedLocation);
        }

        private static void ShowMessage(Player player, string message)
        {
            if (player == null || string.IsNullOrEmpty(message))
            {
                return;
            }

            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Invokes SetupDragItem(null, null, 1) to drop the GUI's drag state. A missing method or
        /// any exception yields false, and TryArmLink then stays disarmed.
        /// </summary>
        private static bool CancelInventoryDrag(InventoryGui gui)
        {
            if (gui == null || SetupDragItemMethod == null)
            {
                return false;
            }

            try
            {
                SetupDragItemMethod.Invoke(gui, new object[] { null, null, 1 });
                return true;
            }
            catch (System.Exception ex)
            {
                if (_staticLog != null)
                {
                    _staticLog.LogError("Item Linking failed to clear the inventory drag: " + ex);
                }
                return false;
            }
        }

        private static void TryArmLink(InventoryGui gui)
        {
            if (gui == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData dragItem = gui.m_dragItem;
            // The drag must come from the player's own inventory, not from a container grid.
            if (inventory == null || dragItem == null || gui.m_dragInventory != inventory)
            {
                return;
            }

            if (!IsAllowedCarryLocation(player, dragItem))
            {
                ShowMessage(player, "Item Link: the linked item must be in your main bag, hotbar, or Extra Slots 1-6.");
                return;
            }

            if (!IsLinkSource(dragItem))
            {
                ShowMessage(player, "Item Link: only shields or compatible dual-wield weapons can be linked.");
                return;
            }

            // The drag is cleared before arming so that the next click selects a target instead of
            // placing the dragged item.
            if (!CancelInventoryDrag(gui))
            {
                return;
            }

            _pendingLinkItem = dragItem;
            ShowMessage(player, "Item Link: click a one-handed weapon.");
        }

        /// <summary>
        /// Returns true when the click is consumed, which makes the prefix skip vanilla
        /// OnSelectedItem, and false to let vanilla handle it. Only a completed link or unlink, or
        /// a linked item that is no longer available, disarms; other refusals keep the link armed
        /// for another try.
        /// </summary>
        private static bool TryHandlePendingClick(InventoryGui gui, InventoryGrid grid,
            ItemDrop.ItemData target)
        {
            if (_pendingLinkItem == null)
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            // Without a player or inventory the armed item cannot be checked, so the link is
            // dropped and the click passes to vanilla.
            if (player == null)
            {
                _pendingLinkItem = null;
                return false;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                _pendingLinkItem = null;
                return false;
            }

            // A click in another grid, such as a chest, is swallowed with a message, and the link
            // stays armed.
            if (grid == null || grid.GetInventory() != inventory)
            {
                ShowMessage(player, "Item Link: select a weapon in your own inventory.");
                return true;
            }

            if (target == null)
            {
                // Keep the link armed; allow the user to close/cancel the inventory naturally.
                return false;
            }

            ItemDrop.ItemData linkedItem = _pendingLinkItem;
            // Checked again because the item may have been moved, dropped or consumed since L was
            // pressed.
            if (!inventory.ContainsItem(linkedItem) || !IsAllowedCarryLocation(player, linkedItem))
            {
                _pendingLinkItem = null;
                ShowMessage(player, "Item Link: the selected linked item is no longer available.");
                return true;
            }

            // Clicking the armed item itself is swallowed, and the link stays armed.
            if (linkedItem == target)
            {
                ShowMessage(player, "Item Link: select a different weapon.");
                return true;
            }

            // An incompatible target is refused, with a message chosen by the kind of linked item,
            // and the link stays armed.
            if (!AreLinkCompatible(linkedItem, target))
            {
                ShowMessage(player,
                    IsShield(linkedItem) ?
                        "Item Link: select a one-handed weapon." :
                        "Item Link: select a matching Sword, Axe, Knife, or Club.");
                return true;
            }

            string linkedId;
            // Works as a toggle. If the shield's id is "x1" and the target already stores "x1",
            // the link is removed; any other stored value, or none, is replaced by a link to this
            // shield. A linked item without an identity always creates a new link.
            bool haveLinkedId = TryGetCustomData(linkedItem, ItemIdentityKey, out linkedId);
            string existingLinkedId = GetLinkedItemId(target);
            if (haveLinkedId && existingLinkedId == linkedId)
            {
                ClearLink(target);
                ShowMessage(player, "Item Link removed.");
            }
            else
            {
                SetLink(target, linkedItem);
                ShowMessage(player, "Items linked.");
            }

            _pendingLinkItem = null;
            // Reports the inventory change after the custom-data edit.
            inventory.Changed(false, false);
            return true;
        }

        private static void TryEquipLinkedItem(Player player, ItemDrop.ItemData primaryWeapon,
            bool triggerEquipEffects)
        {
            // Acts only when the primary is actually in the right hand and no sync is already
            // running.
            if (player == null || primaryWeapon == null || _equipmentSyncDepth > 0 ||
                player.m_rightItem != primaryWeapon)
            {
                return;
            }

            // Only a linked item in an allowed carry location is equipped. Compatibility is
            // checked again because the items may have changed since the link was made.
            ItemDrop.ItemData linkedItem = FindLinkedItem(player, primaryWeapon, true);
            if (linkedItem == null || !AreLinkCompatible(linkedItem, primaryWeapon) ||
                player.IsItemEquiped(linkedItem))
            {
                return;
            }

            // Raising the depth makes the nested EquipItem pass through both equip patches without
            // recursing.
            _equipmentSyncDepth++;
            try
            {
                player.EquipItem(linkedItem, triggerEquipEffects);
            }
            finally
            {
                _equipmentSyncDepth--;
            }
        }

        private static Sprite GetLinkedIcon(Player player, ItemDrop.ItemData primaryWeapon)
        {
            if (player == null || primaryWeapon == null || !HasLink(primaryWeapon))
            {
                return null;
            }

            // Searches every location, not only allowed ones, because this lookup serves only to
            // draw an icon.
            ItemDrop.ItemData linkedItem = FindLinkedItem(player, primaryWeapon, false);
            if (linkedItem != null)
            {
                return linkedItem.GetIcon();
            }

            // Fall back to the stored prefab's icon when the linked item
            // cannot be found in the inventory.
            string linkedPrefab;
            if (TryGetCustomData(primaryWeapon, LinkedPrefabKey, out linkedPrefab) &&
                ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(linkedPrefab);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                return drop != null && drop.m_itemData != null ?
                    drop.m_itemData.GetIcon() : null;
            }

            return null;
        }

        /// <summary>
        /// A null sprite hides the existing overlay but keeps it for reuse. Otherwise the overlay
        /// is created once, with raycastTarget off so clicks still reach the slot, and its layout
        /// is reapplied on every call.
        /// </summary>
        private static void SetLinkIcon(Transform parent, Sprite sprite)
        {
            if (parent == null)
            {
                return;
            }

            Transform existing = parent.Find(LinkIconName);
            Image overlay = existing != null ? existing.GetComponent<Image>() : null;
            if (sprite == null)
            {
                if (overlay != null)
                {
                    overlay.gameObject.SetActive(false);
                }
                return;
            }

            if (overlay == null)
            {
                GameObject go = new GameObject(LinkIconName, typeof(RectTransform), typeof(Image));
                RectTransform container = go.GetComponent<RectTransform>();
                container.SetParent(parent, false);
                overlay = go.GetComponent<Image>();
                overlay.raycastTarget = false;
                overlay.preserveAspect = true;
            }

            RectTransform rect = overlay.rectTransform;
            // The overlay is anchored and pivoted at the bottom-right corner, shifted 3 units left
            // and 7 up, and sized 26 by 26.
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-3f, 7f);
            rect.sizeDelta = new Vector2(26f, 26f);
            overlay.sprite = sprite;
            overlay.color = Color.white;
            overlay.gameObject.SetActive(true);
            // Moves the overlay to the end of the sibling list, so it is drawn above the slot's
            // other children.
            overlay.transform.SetAsLastSibling();
        }

        private static void SetLinkIcon(InventoryElement element, Sprite sprite)
        {
            if (element == null || element.m_button == null)
            {
                return;
            }

            SetLinkIcon(element.m_button.transform, sprite);
        }

        /// <summary>
        /// Only a one-handed weapon with a stored link gets an icon; every other item returns null,
        /// which hides the overlay.
        /// </summary>
        private static Sprite GetLinkIconForItem(Player player, ItemDrop.ItemData item)
        {
            if (!IsOneHandedWeapon(item) || !HasLink(item))
            {
                return null;
            }

            return GetLinkedIcon(player, item);
        }

        private static void UpdateVanillaHotbarLinks(HotkeyBar bar, Player player)
        {
            if (bar == null || player == null || bar.m_elements == null || bar.m_items == null)
            {
                return;
            }

            // Elements and m_items are walked in parallel, and usedIndex advances only on used
            // elements. With elements [used, unused, used] and items [A, B], A goes to element 0,
            // element 1 gets none, and B goes to element 2.
            int usedIndex = 0;
            for (int i = 0; i < bar.m_elements.Count; i++)
            {
                HotkeyBar.ElementData element = bar.m_elements[i];
                if (element == null || element.m_go == null)
                {
                    continue;
                }

                ItemDrop.ItemData item = null;
                if (element.m_used && usedIndex < bar.m_items.Count)
                {
                    item = bar.m_items[usedIndex];
                    usedIndex++;
                    // If the element's icon does not show this item's sprite, the pairing is
                    // treated as wrong and the overlay is hidden rather than drawn on the wrong
                    // slot.
                    if (item != null && element.m_icon != null && item.GetIcon() != element.m_icon.sprite)
                    {
                        item = null;
                    }
                }

                SetLinkIcon(element.m_go.transform, GetLinkIconForItem(player, item));
            }
        }

        private static Transform FindQuickHotbarRoot(HotkeyBar vanillaBar)
        {
            if (_quickHotbarRoot != null)
            {
                return _quickHotbarRoot;
            }

            if (vanillaBar == null || vanillaBar.transform == null)
            {
                return null;
            }

            // Searches by name under the bar's root, including inactive objects. Only a hit is
            // cached, so a miss repeats the search on every call until the object appears.
            Transform root = vanillaBar.transform.root;
            if (root == null)
            {
                return null;
            }

            Transform[] children = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                Transform candidate = children[i];
                if (candidate != null && candidate.name == "EncounterQoL_QuickHotbar")
                {
                    _quickHotbarRoot = candidate;
                    return _quickHotbarRoot;
                }
            }

            return null;
        }

        private static void UpdateQuickSlotLinks(HotkeyBar vanillaBar, Player player)
        {
            if (player == null)
            {
                return;
            }

            Transform quickRoot = FindQuickHotbarRoot(vanillaBar);
            if (quickRoot == null)
            {
                return;
            }

            for (int index = 0; index < ExtraSlotsModule.QuickCount; index++)
            {
                // Slot indexes start at 0 while slot names start at 1, so index 0 maps to "Quick
                // 1".
                Transform slot = quickRoot.Find("Quick " + (index + 1));
                if (slot == null)
                {
                    continue;
                }

                ItemDrop.ItemData item = ExtraSlotsModule.GetSpecialItem(player, index);
                SetLinkIcon(slot, GetLinkIconForItem(player, item));
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class InventoryGuiUpdatePatch
        {
            /// <summary>
            /// Runs after every InventoryGui.Update but acts only in the frame where L goes down
            /// while the inventory is open.
            /// </summary>
            private static void Postfix(InventoryGui __instance)
            {
                if (__instance == null || !InventoryGui.IsVisible() ||
                    !Input.GetKeyDown(KeyCode.L))
                {
                    return;
                }

                // Require an actual item drag so L cannot capture unrelated hover state.
                if (__instance.m_dragItem == null)
                {
                    return;
                }

                TryArmLink(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem",
            new System.Type[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) })]
        private static class InventoryGuiOnSelectedItemPatch
        {
            // Returning false skips vanilla OnSelectedItem, which happens only when the pending
            // click was consumed.
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
            {
                if (_pendingLinkItem == null)
                {
                    return true;
                }

                return !TryHandlePendingClick(__instance, grid, item);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class InventoryGuiHidePatch
        {
            private static void Postfix()
            {
                // Closing the inventory always disarms a pending link.
                _pendingLinkItem = null;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem",
            new System.Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        private static class HumanoidEquipItemPatch
        {
            // When switching between matching weapons to a shield-linked
            // primary, swap the equipment directly and then equip the
            // linked shield.
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item,
                bool triggerEquipEffects, ref bool __result)
            {
                // Calls made by this module itself go straight to vanilla.
                if (_equipmentSyncDepth > 0)
                {
                    return true;
                }

                Player player = __instance as Player;
                // Only the local player equipping an unequipped item from its own inventory is
                // considered.
                if (player == null || player != Player.m_localPlayer || item == null ||
                    player.m_inventory == null || !player.m_inventory.ContainsItem(item) ||
                    player.IsItemEquiped(item))
                {
                    return true;
                }

                ItemDrop.ItemData primaryBefore = player.m_rightItem;
                // Handles only a swap from the current right-hand weapon to a matching one whose
                // link is a shield in an allowed slot; every other equip goes to vanilla and then
                // to Postfix.
                if (primaryBefore == null || primaryBefore == item ||
                    !DualWieldModule.AreMatchingWeapons(primaryBefore, item))
                {
                    return true;
                }

                ItemDrop.ItemData linkedItem = FindLinkedItem(player, item, true);
                if (!IsShield(linkedItem))
                {
                    return true;
                }

                ItemDrop.ItemData leftBefore = player.m_leftItem;
                // True when the left hand holds a weapon matching the primary. That weapon is
                // unequipped along with the primary, and restored if the swap fails.
                bool hadLeftBefore = DualWieldModule.AreMatchingWeapons(
                    primaryBefore, leftBefore);
                bool equipped = false;

                _equipmentSyncDepth++;
                try
                {
                    if (hadLeftBefore)
                    {
                        player.UnequipItem(leftBefore, triggerEquipEffects);
                    }

                    player.UnequipItem(primaryBefore, triggerEquipEffects);
                    equipped = player.EquipItem(item, triggerEquipEffects);

                    // If the new weapon fails to equip, the previous primary and left weapon are
                    // equipped again, and the caller receives false.
                    if (!equipped)
                    {
                        player.EquipItem(primaryBefore, triggerEquipEffects);
                        if (hadLeftBefore && leftBefore != null)
                        {
                            player.EquipItem(leftBefore, triggerEquipEffects);
                        }
                    }
                }
                finally
                {
                    _equipmentSyncDepth--;
                }

                // The shield is equipped only after the depth is back to zero, because
                // TryEquipLinkedItem does nothing while a sync is running.
                if (equipped)
                {
                    TryEquipLinkedItem(player, item, triggerEquipEffects);
                }

                __result = equipped;
                // Skips vanilla EquipItem. Postfix still runs and sees true, but its
                // TryEquipLinkedItem call finds the shield already equipped and returns.
                return false;
            }

            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item,
                bool triggerEquipEffects, bool __result)
            {
                // Covers ordinary equips: after a successful vanilla equip of a primary, its
                // linked item follows.
                if (!__result || _equipmentSyncDepth > 0)
                {
                    return;
                }

                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }

                TryEquipLinkedItem(player, item, triggerEquipEffects);
            }
        }

        /// <summary>
        /// Carries the primary and its linked id from Prefix to Postfix through Harmony's __state,
        /// because once the unequip is done the right hand no longer holds the primary.
        /// </summary>
        private sealed class UnequipState
        {
            internal ItemDrop.ItemData PrimaryWeapon;
            internal string LinkedIdentity;
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem",
            new System.Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        private static class HumanoidUnequipItemPatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item,
                out UnequipState __state)
            {
                // A null state tells Postfix to do nothing.
                __state = null;
                if (_equipmentSyncDepth > 0)
                {
                    return;
                }

                Player player = __instance as Player;
                // Only the local player's current right-hand item is tracked, and only if it has a
                // stored link.
                if (player == null || player != Player.m_localPlayer || item == null ||
                    player.m_rightItem != item)
                {
                    return;
                }

                string linkedId = GetLinkedItemId(item);
                if (string.IsNullOrEmpty(linkedId))
                {
                    return;
                }

                __state = new UnequipState
                {
                    PrimaryWeapon = item,
                    LinkedIdentity = linkedId
                };
            }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Humanoid __instance, bool triggerEquipEffects,
                UnequipState __state)
            {
                // Runs after other postfixes; it acts only on state recorded by Prefix and only
                // outside the module's own calls.
                if (__state == null || _equipmentSyncDepth > 0)
                {
                    return;
                }

                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }

                // If the primary is still equipped, the unequip did not take effect, so the linked
                // item is left alone.
                if (player.IsItemEquiped(__state.PrimaryWeapon))
                {
                    return;
                }

                // The primary is gone; unequip the linked item that is still equipped.
                ItemDrop.ItemData linkedItem = FindItemByIdentity(player,
                    __state.LinkedIdentity, false);
                // The identity is looked up in any location, so the linked item is removed
                // wherever it sits.
                if (linkedItem == null || !player.IsItemEquiped(linkedItem))
                {
                    return;
                }

                // Raising the depth lets this nested unequip pass through the unequip patches
                // without new state.
                _equipmentSyncDepth++;
                try
                {
                    player.UnequipItem(linkedItem, triggerEquipEffects);
                }
                finally
                {
                    _equipmentSyncDepth--;
                }
            }
        }

        [HarmonyPatch(typeof(HotkeyBar), "Update")]
        private static class HotkeyBarUpdatePatch
        {
            /// <summary>
            /// Runs after other postfixes on HotkeyBar.Update, so the overlays are applied last in
            /// each frame.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(HotkeyBar __instance)
            {
                Player player = Player.m_localPlayer;
                // No overlays are updated while the local player is missing or dead.
                if (__instance == null || player == null || player.IsDead())
                {
                    return;
                }

                UpdateVanillaHotbarLinks(__instance, player);
                UpdateQuickSlotLinks(__instance, player);
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory",
            new System.Type[] { typeof(Inventory), typeof(Player), typeof(ItemDrop.ItemData) })]
        private static class InventoryGridUpdateInventoryPatch
        {
            // __0 is the first argument, the Inventory, bound by position. Only grids showing the
            // player's own inventory are decorated.
            private static void Postfix(InventoryGrid __instance, Inventory __0)
            {
                Player player = Player.m_localPlayer;
                if (__instance == null || player == null || __0 == null ||
                    __0 != player.GetInventory() || __instance.m_elements == null)
                {
                    return;
                }

                foreach (InventoryElement element in __instance.m_elements)
                {
                    if (element == null)
                    {
                        continue;
                    }

                    Vector2i position = element.Position;
                    // Each element reads the item at its own grid cell. An empty cell or an
                    // unlinked item gets a null icon, which hides any overlay left there earlier.
                    ItemDrop.ItemData item = __0.GetItemAt(position.x, position.y);
                    Sprite icon = IsOneHandedWeapon(item) && HasLink(item) ?
                        GetLinkedIcon(player, item) : null;
                    SetLinkIcon(element, icon);
                }
            }
        }
    }
}

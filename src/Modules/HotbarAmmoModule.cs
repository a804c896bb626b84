/*
 * Draws extra overlays on hotbar slots. For a weapon that uses ammunition it shows the ammo's icon
 * and carried count; for bait it shows the bait icon and count; for the ammo type "mead" it shows
 * only the mead icon. A postfix on HotkeyBar.Update pairs each used slot with the bar's item list
 * and creates the overlay children once per slot by cloning the slot's own amount text and icon.
 * Each frame it hides all overlays, then turns on only the ones that apply. Overlays are found
 * again by child name every frame, so no references are cached.
 */
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    internal sealed class HotbarAmmoModule : IQoLModule
    {
        /// <summary>
        /// Child object names; overlays are created and looked up only through these, so each must
        /// be unique under a slot.
        /// </summary>
        private const string AmmoCountName = "EncounterQoL_AmmoCount";
        private const string AmmoIconName = "EncounterQoL_AmmoIcon";
        private const string BaitIconName = "EncounterQoL_BaitIcon";
        private const string MeadIconName = "EncounterQoL_MeadIcon";

        private readonly ManualLogSource _log;

        private Harmony _harmony;

        internal HotbarAmmoModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Hotbar Ammo Information";

        public void Initialize()
        {
            var update = AccessTools.Method(typeof(HotkeyBar), "Update");
            var updatePostfix = AccessTools.Method(typeof(HotbarAmmoModule), nameof(UpdatePostfix));
            if (update == null || updatePostfix == null)
            {
                _log.LogError("Hotbar Ammo Information could not locate HotkeyBar.Update.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.hotbarammo");
            _harmony.Patch(update, postfix: new HarmonyMethod(updatePostfix));
            _log.LogInfo("Hotbar Ammo Information initialized.");
        }

        private static void UpdatePostfix(HotkeyBar __instance)
        {
            if (__instance == null)
            {
                return;
            }

            var player = Player.m_localPlayer;
            // With no local player, or a dead one, every overlay is hidden and no ammo lookup is
            // done.
            if (player == null || player.IsDead())
            {
                HideAll(__instance);
                return;
            }

            // m_items holds only filled slots, so a separate index advances only for elements
            // marked as used.
            var itemIndex = 0;
            for (var i = 0; i < __instance.m_elements.Count; i++)
            {
                var element = __instance.m_elements[i];
                if (element == null || element.m_go == null)
                {
                    continue;
                }

                EnsureOverlays(element);

                ItemDrop.ItemData item = null;
                if (element.m_used && itemIndex < __instance.m_items.Count)
                {
                    item = __instance.m_items[itemIndex];
                    itemIndex++;
                    // If the slot's shown sprite is not this item's icon, the pairing is treated
                    // as wrong and the slot gets no overlay this frame, rather than showing
                    // another item's ammo.
                    if (item != null && element.m_icon != null && item.GetIcon() != element.m_icon.sprite)
                    {
                        item = null;
                    }
                }

                UpdateElement(element, item, player);
            }
        }

        private static void EnsureOverlays(HotkeyBar.ElementData element)
        {
            if (element == null || element.m_go == null)
            {
                return;
            }

            var background = element.m_go.transform;
            // Clones the slot's existing amount text so font and style match; it is created once
            // and found by name afterwards.
            if (background.Find(AmmoCountName) == null && element.m_amount != null)
            {
                var copy = Object.Instantiate(element.m_amount.gameObject, background);
                copy.name = AmmoCountName;
                copy.SetActive(false);

                var rect = copy.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.0f, 0.5f);
                // Anchored at the slot centre with a left pivot, so the text starts 5 px right of
                // centre and 43 px below it, beside the icons placed at -13 px.
                rect.anchoredPosition = new Vector2(5.0f, -43.0f);
                rect.sizeDelta = new Vector2(36.0f, 22.0f);

                var text = copy.GetComponent<TMP_Text>();
                if (text != null)
                {
                    text.fontSize = 17.0f;
                    text.alignment = TextAlignmentOptions.Left;
                    // Overlays ignore raycasts so they do not block clicks or hovers on the slot.
                    text.raycastTarget = false;
                }
            }

            if (element.m_icon == null)
            {
                return;
            }

            // All three icons share one position; UpdateElement turns on at most one of them per
            // frame.
            EnsureIcon(background, element.m_icon, AmmoIconName, new Vector2(-13.0f, -43.0f), new Vector2(30.0f, 30.0f));
            EnsureIcon(background, element.m_icon, BaitIconName, new Vector2(-13.0f, -43.0f), new Vector2(30.0f, 30.0f));
            EnsureIcon(background, element.m_icon, MeadIconName, new Vector2(-13.0f, -43.0f), new Vector2(30.0f, 30.0f));
        }

        private static void EnsureIcon(Transform root, Image source, string name, Vector2 position, Vector2 size)
        {
            // Skips when the named child already exists, so each icon is cloned at most once per
            // slot.
            if (root.Find(name) != null || source == null)
            {
                return;
            }

            var copy = Object.Instantiate(source.gameObject, root);
            copy.name = name;
            copy.SetActive(false);

            var rect = copy.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            var image = copy.GetComponent<Image>();
            if (image != null)
            {
                image.raycastTarget = false;
            }
        }

        private static void UpdateElement(HotkeyBar.ElementData element, ItemDrop.ItemData item, Player player)
        {
            var amount = FindText(element, AmmoCountName);
            var icon = FindImage(element, AmmoIconName);
            var bait = FindImage(element, BaitIconName);
            var mead = FindImage(element, MeadIconName);

            // Everything is hidden first each frame, so any early return below leaves the slot
            // without overlays.
            SetActive(amount, false);
            SetActive(icon, false);
            SetActive(bait, false);
            SetActive(mead, false);

            // Items without an ammo type get no overlay.
            if (item == null || item.m_shared == null || string.IsNullOrWhiteSpace(item.m_shared.m_ammoType))
            {
                return;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            var ammoType = item.m_shared.m_ammoType;
            // The bait branch shows the bait's icon and the total amount of that bait carried.
            if (ammoType == "$item_fishingbait")
            {
                var fishingAmmo = FindAmmo(item, player);
                if (fishingAmmo == null)
                {
                    return;
                }

                if (bait != null)
                {
                    // overrideSprite is set on the clone, so the slot's own icon is left
                    // untouched.
                    bait.overrideSprite = fishingAmmo.GetIcon();
                    bait.gameObject.SetActive(true);
                }

                ShowCount(amount, inventory.CountItems(fishingAmmo.m_shared.m_name));
                return;
            }

            // The mead branch shows only an icon, with no count, using whatever GetAmmoItem
            // returns for that type.
            if (ammoType == "mead")
            {
                var selectedMead = inventory.GetAmmoItem(ammoType, null);
                if (selectedMead != null && mead != null)
                {
                    mead.overrideSprite = selectedMead.GetIcon();
                    mead.gameObject.SetActive(true);
                }

                return;
            }

            // Items that are themselves ammunition or consumables are skipped, so only items that
            // use ammo get an overlay.
            if (IsAmmoItem(item))
            {
                return;
            }

            var ammo = FindAmmo(item, player);
            if (ammo == null)
            {
                return;
            }

            if (icon != null)
            {
                icon.overrideSprite = ammo.GetIcon();
                icon.gameObject.SetActive(true);
            }

            // The count is the inventory total for that ammo name, summed over all stacks.
            ShowCount(amount, inventory.CountItems(ammo.m_shared.m_name));
        }

        private static ItemDrop.ItemData FindAmmo(ItemDrop.ItemData weapon, Player player)
        {
            if (weapon == null || weapon.m_shared == null || player == null)
            {
                return null;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                return null;
            }

            var ammoType = weapon.m_shared.m_ammoType;
            // The player's selected ammo is kept when it matches the weapon's ammo type and is
            // still in the inventory; otherwise the inventory's own pick for that type is used,
            // which may be null.
            var selected = player.GetAmmoItem();
            if (selected == null || selected.m_shared == null || selected.m_shared.m_ammoType != ammoType || !inventory.ContainsItem(selected))
            {
                selected = inventory.GetAmmoItem(ammoType, null);
            }

            return selected;
        }

        private static bool IsAmmoItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            var type = item.m_shared.m_itemType;
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                case ItemDrop.ItemData.ItemType.Consumable:
                    return true;
                default:
                    return false;
            }
        }

        private static void ShowCount(TMP_Text text, int amount)
        {
            // A zero or negative count leaves the text hidden, since UpdateElement has already
            // turned it off.
            if (text == null || amount <= 0)
            {
                return;
            }

            text.SetText(amount.ToString());
            text.gameObject.SetActive(true);
        }

        private static TMP_Text FindText(HotkeyBar.ElementData element, string name)
        {
            // Looks up a direct child by name; returns null until EnsureOverlays has created it.
            var child = element.m_go.transform.Find(name);
            return child == null ? null : child.GetComponent<TMP_Text>();
        }

        private static Image FindImage(HotkeyBar.ElementData element, string name)
        {
            var child = element.m_go.transform.Find(name);
            return child == null ? null : child.GetComponent<Image>();
        }

        private static void HideAll(HotkeyBar bar)
        {
            if (bar == null)
            {
                return;
            }

            for (var i = 0; i < bar.m_elements.Count; i++)
            {
                var element = bar.m_elements[i];
                if (element == null || element.m_go == null)
                {
                    continue;
                }

                SetActive(FindText(element, AmmoCountName), false);
                SetActive(FindImage(element, AmmoIconName), false);
                SetActive(FindImage(element, BaitIconName), false);
                SetActive(FindImage(element, MeadIconName), false);
            }
        }

        private static void SetActive(Component component, bool active)
        {
            if (component != null)
            {
                component.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Removes only this module's patch; overlay objects already created on hotbar slots are
        /// not destroyed here.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }
}

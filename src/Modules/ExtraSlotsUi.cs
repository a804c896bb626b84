/*
 * Lays out extra special inventory slots beside the player's inventory grid and draws a separate
 * HUD of quick, ammo and food hotbars that mirror those slots. On the inventory side,
 * UpdateInventoryLayout is the entry point: it makes the grid's element list match the inventory
 * size, then resizes the grid, the background and the container panel. It then moves the 24
 * elements that follow the visible rows into a side panel and gives them labels, placeholder
 * icons, equipped markers and a hover tooltip. On the HUD side, UpdateHud creates the bars on
 * demand through CreateHud, cloning the game's hotkey-bar cell prefab, and refreshes icons, stack
 * counts and key labels on each call. Both halves keep their Unity objects in static fields and
 * rebuild them when the GUI or HUD instance changes; DestroyHud tears down the HUD and the
 * tooltip.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    internal static class ExtraSlotsUi
    {
        /// <summary>
        /// Identifies which InventoryGui the cached layout objects below belong to; when a
        /// different instance arrives, those caches are cleared and the objects built for the old
        /// one are destroyed.
        /// </summary>
        private static InventoryGui _inventoryGui;
        private static RectTransform _inventoryBackground;
        private static RectTransform _containerPanel;
        /// <summary>
        /// Container position recorded the first time a given container is seen, so each vertical
        /// shift is applied from the same base and repeated updates do not accumulate.
        /// </summary>
        private static Vector2 _containerPanelBasePosition;
        /// <summary>
        /// Anchor of the native background as first found; only its y component is replaced later,
        /// always starting again from this saved value.
        /// </summary>
        private static Vector2 _inventoryBackgroundOriginalAnchorMin;
        /// <summary>
        /// Panel created by this class and parented under the grid root to sit behind the
        /// side-panel slots.
        /// </summary>
        private static RectTransform _equipmentBackground;
        private static Hud _hud;
        private static RectTransform _hudRoot;
        /// <summary>
        /// HUD cell arrays, one per bar, built by CreateHud and set to null by DestroyHud.
        /// </summary>
        private static HotbarCell[] _quickCells;
        private static HotbarCell[] _ammoCells;
        private static HotbarCell[] _foodCells;
        private static readonly Color SlotLabelColor = new Color(0.596f, 0.816f, 1f, 1f);
        /// <summary>
        /// Placeholder sprites are built lazily, one per slot kind, and then reused for every
        /// element of that kind.
        /// </summary>
        private static Sprite _quickPlaceholderSprite;
        private static Sprite _foodPlaceholderSprite;
        private static Sprite _ammoPlaceholderSprite;
        private static Sprite _miscPlaceholderSprite;
        /// <summary>
        /// Tooltip shown while the mouse is over a special slot, created on first use under the
        /// InventoryGui transform.
        /// </summary>
        private static RectTransform _slotHoverRoot;
        private static TextMeshProUGUI _slotHoverText;

        /// <summary>
        /// Expected to run repeatedly while the inventory is shown; every step recomputes positions
        /// from current values, so calling it again is harmless.
        /// </summary>
        internal static void UpdateInventoryLayout(InventoryGui gui, Player player)
        {
            if (gui == null || player == null || gui.m_playerGrid == null || gui.m_playerGrid.m_gridRoot == null)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // The inventory height is adjusted before the element count is compared with width
            // times height below.
            ExtraSlotsModule.EnsureInventoryHeight(player);

            if (_inventoryGui != gui)
            {
                _inventoryGui = gui;
                _inventoryBackground = null;
                _containerPanel = null;

                if (_equipmentBackground != null)
                {
                    UnityEngine.Object.Destroy(_equipmentBackground.gameObject);
                    _equipmentBackground = null;
                }

                if (_slotHoverRoot != null)
                {
                    UnityEngine.Object.Destroy(_slotHoverRoot.gameObject);
                    _slotHoverRoot = null;
                    _slotHoverText = null;
                }
            }

            InventoryGrid playerGrid = gui.m_playerGrid;
            int width = inventory.GetWidth();
            int visibleRows = ExtraSlotsModule.GetVisibleRows(player);
            int regularElements = width * visibleRows;
            // Every inventory row, visible or special, has a grid element, so width 8 with 6 total
            // rows gives 48 expected elements; of those, width times visible rows are the regular
            // ones.
            int expectedElements = width * inventory.GetHeight();
            if (playerGrid.m_elements == null || playerGrid.m_elements.Count != expectedElements)
            {
                // One rebuild is attempted when the grid's element list does not match the
                // inventory size, for example right after the height changed.
                playerGrid.UpdateInventory(inventory, player, null);
            }

            // If the rebuild still leaves a mismatch, nothing is laid out this time, because the
            // index arithmetic below assumes exactly width times height elements.
            if (playerGrid.m_elements == null || playerGrid.m_elements.Count != expectedElements)
            {
                return;
            }

            // The grid root covers only the visible rows, so the special rows take no space in the
            // normal grid area and are placed by hand further down.
            playerGrid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, visibleRows * playerGrid.m_elementSpace);

            UpdateInventoryBackground(gui, visibleRows);
            UpdateContainerPanelPosition(gui, playerGrid, player, visibleRows);
            UpdateEquipmentBackground(gui, playerGrid, width);

            // Reached with no extra elements when the inventory has no rows beyond the visible
            // ones; then there is nothing to place.
            if (playerGrid.m_elements == null || playerGrid.m_elements.Count <= regularElements)
            {
                return;
            }

            RectTransform regularTemplate = null;
            if (playerGrid.m_elements.Count > 0 && playerGrid.m_elements[0] != null)
            {
                // The first regular cell serves as a size and scale template, so relocated special
                // cells match the normal grid cells.
                regularTemplate = playerGrid.m_elements[0].GetElementRectTransform();
            }

            // The side panel starts 108 pixels to the right of the grid's last column; every
            // special offset is added to this x.
            float rightX = width * playerGrid.m_elementSpace + 108f;
            // Special slot i lives at element regularElements + i; 24 is the fixed number of
            // special slots this layout knows.
            for (int i = 0; i < 24; i++)
            {
                int elementIndex = regularElements + i;
                if (elementIndex >= playerGrid.m_elements.Count)
                {
                    break;
                }

                InventoryElement element = playerGrid.m_elements[elementIndex];
                if (element == null)
                {
                    continue;
                }

                // Slots the module reports as inactive configurable slots are hidden instead of
                // placed, and they keep their element index.
                if (ExtraSlotsModule.IsInactiveConfigurableSlot(i))
                {
                    element.gameObject.SetActive(false);
                    continue;
                }

                element.gameObject.SetActive(true);
                RectTransform rt = element.GetElementRectTransform();
                if (regularTemplate != null)
                {
                    rt.sizeDelta = regularTemplate.sizeDelta;
                    rt.localScale = regularTemplate.localScale;
                }

                Vector2 panelOffset = GetPanelOffset(i, playerGrid.m_elementSpace);
                rt.anchoredPosition = new Vector2(rightX + panelOffset.x, panelOffset.y);
                ApplySlotLabel(element, GetSlotLabel(i));

                Vector2i pos = ExtraSlotsModule.GetSpecialPosition(player, inventory, i);
                // The placeholder sprite is shown only while the special inventory cell is empty.
                bool emptySlot = inventory.GetItemAt(pos.x, pos.y) == null;
                ApplySlotPlaceholder(element, i, emptySlot);
                ItemDrop.ItemData gridItem = inventory.GetItemAt(pos.x, pos.y);
                if (element.m_equiped != null)
                {
                    // The native equipped marker is driven by the player's actual hands and ammo
                    // as well as the item flag, not by the flag alone.
                    element.m_equiped.enabled = IsActuallyEquipped(player, gridItem);
                }
            }

            // Any elements past the 24 special slots are hidden so they never show at their
            // default grid positions.
            for (int i = regularElements + 24; i < playerGrid.m_elements.Count; i++)
            {
                if (playerGrid.m_elements[i] != null)
                {
                    playerGrid.m_elements[i].gameObject.SetActive(false);
                }
            }

            UpdateSlotHover(gui, playerGrid, regularElements);
        }

        /// <summary>
        /// Returns the position of special slot index relative to the panel origin, in units of the
        /// grid cell spacing. Equipment and utility slots come first. After that the ranges are
        /// tested in the order quick, food, ammo, misc, so if two ranges overlapped, the earlier
        /// test would win.
        /// </summary>
        private static Vector2 GetPanelOffset(int index, float space)
        {
            int equipmentOrdinal = GetEquipmentOrdinal(index);
            if (equipmentOrdinal >= 0)
            {
                // Equipment slots fill a three-row block column by column; index 16 gives ordinal
                // 8, so column 2 and row 2, which places it at (3 * space, -2 * space).
                int outerColumn = equipmentOrdinal / 3;
                int row = equipmentOrdinal % 3;
                return new Vector2((outerColumn + 1) * space, -row * space);
            }

            // The buffer row lies a quarter cell below the third row, at y = -3.25 * space; the
            // food and ammo columns start at x = 6.25 * space, past the four equipment columns.
            float bufferY = -(3 * space + space * 0.25f);
            float rightX = 6 * space + space * 0.25f;
            // Quick bar on the buffer row, left aligned with the grid.
            if (index >= 0 && index < ExtraSlotsModule.QuickCount)
            {
                return new Vector2(index * space, bufferY);
            }

            if (index >= 11 && index < 11 + ExtraSlotsModule.FoodCount)
            {
                return new Vector2(rightX, -(index - 11) * space);
            }

            if (index >= 8 && index < 8 + ExtraSlotsModule.AmmoCount)
            {
                // Ammo uses the column one cell to the right of food; ammo slot 9 is at (7.25 *
                // space, -space).
                return new Vector2(rightX + space, -(index - 8) * space);
            }

            if (index >= 6 && index < 6 + ExtraSlotsModule.MiscCount)
            {
                // Misc slots run rightward on the buffer row from the food column; index 7 gives
                // (7.25 * space, bufferY).
                return new Vector2(rightX + (index - 6) * space, bufferY);
            }

            return Vector2.zero;
        }

        /// <summary>
        /// Maps equipment and utility slot indices to ordinals 0 to 9 for the block layout: 18 to
        /// 23 take 0 to 5 and 14 to 17 take 6 to 9. Any other index returns -1.
        /// </summary>
        private static int GetEquipmentOrdinal(int index)
        {
            if (index == 18)
            {
                return 0;
            }

            if (index == 19)
            {
                return 1;
            }

            if (index == 20)
            {
                return 2;
            }

            if (index == 21)
            {
                return 3;
            }

            if (index == 22)
            {
                return 4;
            }

            if (index == 23)
            {
                return 5;
            }

            if (index >= 14 && index < 18)
            {
                return 6 + index - 14;
            }

            return -1;
        }

        /// <summary>
        /// Stretches the native inventory background downward to cover rows beyond the first four
        /// visible ones by lowering its anchorMin.y below zero.
        /// </summary>
        private static void UpdateInventoryBackground(InventoryGui gui, int visibleRows)
        {
            if (gui.m_player == null)
            {
                return;
            }

            if (_inventoryBackground == null)
            {
                // The background is found once by its child name "Bkg" under the player panel and
                // then cached until the GUI instance changes.
                Transform bg = gui.m_player.Find("Bkg");
                if (bg != null)
                {
                    _inventoryBackground = bg as RectTransform;
                    if (_inventoryBackground == null)
                    {
                        _inventoryBackground = bg.GetComponent<RectTransform>();
                    }

                    if (_inventoryBackground != null)
                    {
                        _inventoryBackgroundOriginalAnchorMin = _inventoryBackground.anchorMin;
                    }
                }
            }

            if (_inventoryBackground == null)
            {
                return;
            }

            int extraRows = Math.Max(0, visibleRows - 4);
            Vector2 anchorMin = _inventoryBackgroundOriginalAnchorMin;
            // Each extra row adds a quarter of the parent's height, less 0.01 for each extra row
            // after the first; two extra rows give -(0.5 - 0.01) = -0.49, and none gives 0.
            anchorMin.y = -(extraRows / 4f - 0.01f * Math.Max(extraRows - 1, 0));
            _inventoryBackground.anchorMin = anchorMin;
        }

        private static void UpdateContainerPanelPosition(InventoryGui gui, InventoryGrid grid, Player player, int visibleRows)
        {
            if (gui == null || grid == null || player == null || gui.m_container == null)
            {
                return;
            }

            RectTransform container = gui.m_container;
            if (_containerPanel != container)
            {
                _containerPanel = container;
                _containerPanelBasePosition = container.anchoredPosition;
            }

            // The container panel moves down one cell spacing for each visible row beyond four, so
            // 6 visible rows with spacing 70 move it 140 pixels lower.
            int extraRows = Math.Max(0, visibleRows - 4);
            container.anchoredPosition = _containerPanelBasePosition + new Vector2(0f, -extraRows * grid.m_elementSpace);
        }

        /// <summary>
        /// Builds the backdrop behind the side panel once, copying the native background image when
        /// one was found, and then resizes and places it on every call.
        /// </summary>
        private static void UpdateEquipmentBackground(InventoryGui gui, InventoryGrid grid, int width)
        {
            if (gui == null || grid == null || grid.m_gridRoot == null)
            {
                return;
            }

            if (_equipmentBackground == null)
            {
                GameObject panelObject = new GameObject(
                    "EncounterQoL_ExtraSlotsPanel",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image));

                _equipmentBackground = panelObject.GetComponent<RectTransform>();
                _equipmentBackground.SetParent(grid.m_gridRoot, false);
                // Placed as first sibling so it renders behind the grid elements under the same
                // root.
                _equipmentBackground.SetAsFirstSibling();

                Image panel = panelObject.GetComponent<Image>();
                Image nativeBackground = _inventoryBackground != null ? _inventoryBackground.GetComponent<Image>() : null;
                if (nativeBackground != null)
                {
                    panel.sprite = nativeBackground.sprite;
                    panel.material = nativeBackground.material;
                    panel.color = nativeBackground.color;
                    panel.type = nativeBackground.type;
                    panel.preserveAspect = nativeBackground.preserveAspect;
                }
                else
                {
                    panel.color = new Color(0.08f, 0.07f, 0.06f, 0.92f);
                }
                // The backdrop takes no raycasts, so clicks and hovers reach the slots above it.
                panel.raycastTarget = false;
            }

            float space = grid.m_elementSpace;
            float rightX = width * space + 108f;
            // Slot offsets span 7.25 cells horizontally plus one cell width, and 3.25 cells
            // vertically plus one cell height, which gives 8.25 by 4.25 cells; the extra 18 pixels
            // give a 9-pixel margin on each side, matching the -9 and +9 offset below.
            float panelWidth = 8.25f * space + 18f;
            float panelHeight = 4.25f * space + 18f;

            _equipmentBackground.anchorMin = new Vector2(0f, 1f);
            _equipmentBackground.anchorMax = new Vector2(0f, 1f);
            _equipmentBackground.pivot = new Vector2(0f, 1f);
            _equipmentBackground.anchoredPosition = new Vector2(rightX - 9f, 9f);
            _equipmentBackground.sizeDelta = new Vector2(panelWidth, panelHeight);
        }

        /// <summary>
        /// Short text drawn inside equipment and utility cells; every other index gets an empty
        /// string, which hides the label.
        /// </summary>
        private static string GetSlotLabel(int index)
        {
            if (index >= 14 && index < 18)
            {
                return "Utility";
            }

            switch (index)
            {
                case 18: return "Head";
                case 19: return "Chest";
                case 20: return "Legs";
                case 21: return "Back";
                case 22: return "Utility";
                case 23: return "Trinket";
                default: return "";
            }
        }

        /// <summary>
        /// Reuses the element's existing "binding" text child as the in-cell label, stretching it
        /// over the cell with small insets and styling it in the label color.
        /// </summary>
        private static void ApplySlotLabel(InventoryElement element, string labelText)
        {
            if (element == null)
            {
                return;
            }

            Transform bindingTransform = element.transform.Find("binding");
            if (bindingTransform == null)
            {
                return;
            }

            // An empty label hides the binding child completely, so numbered or shortcut text from
            // the native cell does not appear on special slots.
            if (string.IsNullOrEmpty(labelText))
            {
                bindingTransform.gameObject.SetActive(false);
                return;
            }

            TMP_Text text = bindingTransform.GetComponent<TMP_Text>();
            RectTransform rect = bindingTransform.GetComponent<RectTransform>();
            if (text == null || rect == null)
            {
                return;
            }

            bindingTransform.gameObject.SetActive(true);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(5f, 2f);
            rect.offsetMax = new Vector2(-5f, -2f);
            text.enabled = true;
            text.text = labelText;
            text.color = SlotLabelColor;
            text.fontSize = 12f;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = 14f;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.raycastTarget = false;
        }

        /// <summary>
        /// Shows a faint kind-specific icon in empty quick, food, ammo and misc slots. The image
        /// child is created once per element and found again by name on later calls.
        /// </summary>
        private static void ApplySlotPlaceholder(InventoryElement element, int index, bool empty)
        {
            if (element == null)
            {
                return;
            }

            Sprite placeholder = GetPlaceholderSprite(index);
            Transform existing = element.transform.Find("EncounterQoL_SlotPlaceholder");
            Image image = existing != null ? existing.GetComponent<Image>() : null;
            // Slots with no placeholder kind, such as equipment, and slots holding an item hide
            // any existing placeholder instead of removing it.
            if (placeholder == null || !empty)
            {
                if (image != null)
                {
                    image.gameObject.SetActive(false);
                }

                return;
            }

            if (image == null)
            {
                GameObject placeholderObject = new GameObject(
                    "EncounterQoL_SlotPlaceholder",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image));
                RectTransform rect = placeholderObject.GetComponent<RectTransform>();
                rect.SetParent(element.transform, false);
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(31f, 31f);
                // Sibling index 0 draws the placeholder beneath the cell's other children, such as
                // the item icon.
                rect.SetSiblingIndex(0);
                image = placeholderObject.GetComponent<Image>();
                image.raycastTarget = false;
                image.preserveAspect = true;
            }

            image.sprite = placeholder;
            image.color = Color.white;
            image.gameObject.SetActive(true);
        }

        /// <summary>
        /// Picks the cached sprite for the slot's range, testing in the same order as
        /// GetPanelOffset; returns null for equipment, utility and unknown indices.
        /// </summary>
        private static Sprite GetPlaceholderSprite(int index)
        {
            if (index >= 0 && index < ExtraSlotsModule.QuickCount)
            {
                if (_quickPlaceholderSprite == null) _quickPlaceholderSprite = CreatePlaceholderSprite(0);
                return _quickPlaceholderSprite;
            }

            if (index >= 11 && index < 11 + ExtraSlotsModule.FoodCount)
            {
                if (_foodPlaceholderSprite == null) _foodPlaceholderSprite = CreatePlaceholderSprite(1);
                return _foodPlaceholderSprite;
            }

            if (index >= 8 && index < 8 + ExtraSlotsModule.AmmoCount)
            {
                if (_ammoPlaceholderSprite == null) _ammoPlaceholderSprite = CreatePlaceholderSprite(2);
                return _ammoPlaceholderSprite;
            }

            if (index >= 6 && index < 6 + ExtraSlotsModule.MiscCount)
            {
                if (_miscPlaceholderSprite == null) _miscPlaceholderSprite = CreatePlaceholderSprite(3);
                return _miscPlaceholderSprite;
            }

            return null;
        }

        /// <summary>
        /// Draws a 32 by 32 sprite by clearing all pixels to transparent and then stroking a small
        /// glyph in a pale translucent tint; kind 0 is quick, 1 food, 2 ammo, and any other value
        /// misc.
        /// </summary>
        private static Sprite CreatePlaceholderSprite(int kind)
        {
            const int size = 32;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "EncounterQoL_ExtraSlotPlaceholder_" + kind;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            Color clear = new Color(0f, 0f, 0f, 0f);
            Color tint = new Color(0.78f, 0.82f, 0.86f, 0.26f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    texture.SetPixel(x, y, clear);
                }
            }

            switch (kind)
            {
                case 0:
                    DrawThickLine(texture, 20, 28, 11, 17, tint);
                    DrawThickLine(texture, 11, 17, 18, 17, tint);
                    DrawThickLine(texture, 18, 17, 11, 4, tint);
                    DrawThickLine(texture, 11, 4, 23, 16, tint);
                    DrawThickLine(texture, 23, 16, 16, 16, tint);
                    DrawThickLine(texture, 16, 16, 20, 28, tint);
                    break;
                case 1:
                    DrawThickLine(texture, 10, 5, 10, 25, tint);
                    DrawThickLine(texture, 7, 25, 7, 19, tint);
                    DrawThickLine(texture, 10, 25, 10, 19, tint);
                    DrawThickLine(texture, 13, 25, 13, 19, tint);
                    DrawThickLine(texture, 7, 19, 13, 19, tint);
                    DrawThickLine(texture, 22, 5, 22, 26, tint);
                    DrawThickLine(texture, 22, 26, 18, 20, tint);
                    break;
                case 2:
                    DrawThickLine(texture, 6, 16, 25, 16, tint);
                    DrawThickLine(texture, 25, 16, 19, 22, tint);
                    DrawThickLine(texture, 25, 16, 19, 10, tint);
                    DrawThickLine(texture, 7, 16, 11, 20, tint);
                    DrawThickLine(texture, 7, 16, 11, 12, tint);
                    break;
                default:
                    DrawCircle(texture, 10, 21, 5, tint);
                    DrawThickLine(texture, 14, 17, 25, 6, tint);
                    DrawThickLine(texture, 21, 10, 25, 10, tint);
                    DrawThickLine(texture, 18, 13, 22, 13, tint);
                    break;
            }

            // Apply uploads the pixels set above to the GPU; without it the sprite would show the
            // texture's initial contents.
            texture.Apply();
            // Pixels per unit equals the texture size, so the sprite is one unit across; the
            // placeholder image's fixed 31 by 31 size sets how large it appears.
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
        }

        /// <summary>
        /// Integer Bresenham line that stamps a 3 by 3 dot at each step, which makes strokes three
        /// pixels thick. Both endpoints are drawn; (0,0) to (3,1) visits (0,0), (1,0), (2,1) and
        /// (3,1).
        /// </summary>
        private static void DrawThickLine(Texture2D texture, int x0, int y0, int x1, int y1, Color color)
        {
            int dx = Math.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            // The error term tracks the distance from the ideal line; dy is kept negative so one
            // sum covers both axes.
            int error = dx + dy;

            while (true)
            {
                DrawDot(texture, x0, y0, color);
                if (x0 == x1 && y0 == y1)
                {
                    break;
                }
                int doubled = 2 * error;
                // A step can move x, y or both; both move on diagonal steps.
                if (doubled >= dy)
                {
                    error += dy;
                    x0 += sx;
                }
                if (doubled <= dx)
                {
                    error += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Dot pixels outside the texture are skipped, so strokes near an edge are clipped instead
        /// of wrapping or failing.
        /// </summary>
        private static void DrawDot(Texture2D texture, int x, int y, Color color)
        {
            for (int oy = -1; oy <= 1; oy++)
            {
                for (int ox = -1; ox <= 1; ox++)
                {
                    int px = x + ox;
                    int py = y + oy;
                    if (px >= 0 && px < texture.width && py >= 0 && py < texture.height)
                    {
                        texture.SetPixel(px, py, color);
                    }
                }
            }
        }

        /// <summary>
        /// Approximates a circle with 32 straight thick segments. The first point is (cx + radius,
        /// cy), and the last segment ends back there because the cosine of a full turn is 1, which
        /// closes the outline.
        /// </summary>
        private static void DrawCircle(Texture2D texture, int cx, int cy, int radius, Color color)
        {
            int previousX = cx + radius;
            int previousY = cy;
            const int segments = 32;
            for (int i = 1; i <= segments; i++)
            {
                float angle = Mathf.PI * 2f * i / segments;
                // Positions are rounded to whole pixels, so small radii give a slightly faceted
                // shape.
                int x = Mathf.RoundToInt(cx + Mathf.Cos(angle) * radius);
                int y = Mathf.RoundToInt(cy + Mathf.Sin(angle) * radius);
                DrawThickLine(texture, previousX, previousY, x, y, color);
                previousX = x;
                previousY = y;
            }
        }

        /// <summary>
        /// Shows or hides the tooltip each layout pass, depending on which grid element the mouse
        /// is over.
        /// </summary>
        private static void UpdateSlotHover(InventoryGui gui, InventoryGrid grid, int regularElements)
        {
            if (gui == null || grid == null || grid.m_elements == null || !grid.gameObject.activeInHierarchy)
            {
                HideSlotHover();
                return;
            }

            InventoryElement hovered = grid.GetHoveredElement();
            if (hovered == null)
            {
                HideSlotHover();
                return;
            }

            // Converts the hovered element into a special slot index; a regular cell gives a
            // negative value, and IndexOf returns -1 when the element is not in the list, which
            // also ends up below zero.
            int index = grid.m_elements.IndexOf(hovered) - regularElements;
            if (index < 0 || index >= 24)
            {
                HideSlotHover();
                return;
            }

            string label = GetSlotHoverLabel(index);
            // Slots without a hover label get no tooltip, so an index that matches none of the
            // ranges shows nothing.
            if (string.IsNullOrEmpty(label))
            {
                HideSlotHover();
                return;
            }

            EnsureSlotHover(gui);
            if (_slotHoverRoot == null || _slotHoverText == null)
            {
                return;
            }

            _slotHoverText.text = label;
            _slotHoverRoot.gameObject.SetActive(true);
            RectTransform parent = _slotHoverRoot.parent as RectTransform;
            if (parent == null)
            {
                return;
            }

            Canvas canvas = parent.GetComponentInParent<Canvas>();
            // RectTransformUtility expects a null camera for screen-space overlay canvases and the
            // canvas camera otherwise.
            Camera camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, camera, out Vector2 localPoint))
            {
                // The tooltip sits 18 pixels right of and below the cursor, in the parent's local
                // space.
                _slotHoverRoot.anchoredPosition = localPoint + new Vector2(18f, -18f);
            }
        }

        /// <summary>
        /// Builds the tooltip once, under the InventoryGui transform: a dark 145 by 26 box with a
        /// text child. It stays hidden until UpdateSlotHover shows it.
        /// </summary>
        private static void EnsureSlotHover(InventoryGui gui)
        {
            if (_slotHoverRoot != null)
            {
                return;
            }

            RectTransform parent = gui.transform as RectTransform;
            if (parent == null)
            {
                return;
            }

            GameObject root = new GameObject(
                "EncounterQoL_SlotHover",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));

            _slotHoverRoot = root.GetComponent<RectTransform>();
            _slotHoverRoot.SetParent(parent, false);
            _slotHoverRoot.anchorMin = new Vector2(0.5f, 0.5f);
            _slotHoverRoot.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot makes the box extend right and down from its anchored position.
            _slotHoverRoot.pivot = new Vector2(0f, 1f);
            _slotHoverRoot.sizeDelta = new Vector2(145f, 26f);

            Image bg = root.GetComponent<Image>();
            bg.color = new Color(0.04f, 0.04f, 0.04f, 0.90f);
            bg.raycastTarget = false;

            GameObject textObject = new GameObject(
                "Text",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));

            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.SetParent(_slotHoverRoot, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(8f, 2f);
            textRect.offsetMax = new Vector2(-8f, -2f);
            _slotHoverText = textObject.GetComponent<TextMeshProUGUI>();

            // Reuse the native font asset and material.
            TMP_Text nativeText = gui.GetComponentInChildren<TMP_Text>(true);
            if (nativeText != null && nativeText.font != null)
            {
                _slotHoverText.font = nativeText.font;
                _slotHoverText.fontSharedMaterial = nativeText.fontSharedMaterial;
            }

            _slotHoverText.color = Color.white;
            _slotHoverText.fontSize = 15f;
            _slotHoverText.alignment = TextAlignmentOptions.Left;
            _slotHoverText.textWrappingMode = TextWrappingModes.NoWrap;
            _slotHoverText.overflowMode = TextOverflowModes.Overflow;
            _slotHoverText.raycastTarget = false;

            // Starts hidden; it is shown only after a label has been assigned.
            _slotHoverRoot.gameObject.SetActive(false);
        }

        private static void HideSlotHover()
        {
            if (_slotHoverRoot != null)
            {
                _slotHoverRoot.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Full names for the tooltip. Utility numbering starts at slot 22 as "Utility Slot 1", so
        /// 14 to 17 become slots 2 to 5; index 15 gives 15 - 14 + 2 = 3.
        /// </summary>
        private static string GetSlotHoverLabel(int index)
        {
            if (index >= 0 && index < ExtraSlotsModule.QuickCount)
            {
                return "Quick Slot " + (index + 1);
            }

            if (index >= 6 && index < 6 + ExtraSlotsModule.MiscCount)
            {
                return "Misc Slot " + (index - 6 + 1);
            }

            if (index >= 8 && index < 8 + ExtraSlotsModule.AmmoCount)
            {
                return "Ammo Slot " + (index - 8 + 1);
            }

            if (index >= 11 && index < 11 + ExtraSlotsModule.FoodCount)
            {
                return "Food Slot " + (index - 11 + 1);
            }

            if (index >= 14 && index < 18)
            {
                return "Utility Slot " + (index - 14 + 2);
            }

            switch (index)
            {
                case 18: return "Head Slot";
                case 19: return "Chest Slot";
                case 20: return "Legs Slot";
                case 21: return "Back Slot";
                case 22: return "Utility Slot 1";
                case 23: return "Trinket Slot";
                default: return "";
            }
        }

        /// <summary>
        /// Formats a configured shortcut as modifiers followed by the main key, joined with "+";
        /// LeftControl with Alpha3 gives "Ctrl+3". A null entry or keys with no text give an empty
        /// string.
        /// </summary>
        private static string ShortcutLabel(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null)
            {
                return "";
            }

            KeyboardShortcut shortcut = entry.Value;
            List<string> parts = new List<string>();
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                string label = KeyLabel(modifier);
                if (!string.IsNullOrEmpty(label))
                {
                    parts.Add(label);
                }
            }

            string main = KeyLabel(shortcut.MainKey);
            if (!string.IsNullOrEmpty(main))
            {
                parts.Add(main);
            }

            return string.Join("+", parts);
        }

        /// <summary>
        /// Left and right modifier keys share one short name, top-row digits become bare digits,
        /// keypad digits stay distinct, None is blank, and every other key uses its KeyCode enum
        /// name.
        /// </summary>
        private static string KeyLabel(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    return "Alt";
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                    return "Ctrl";
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    return "Shift";
                case KeyCode.Alpha0:
                    return "0";
                case KeyCode.Alpha1:
                    return "1";
                case KeyCode.Alpha2:
                    return "2";
                case KeyCode.Alpha3:
                    return "3";
                case KeyCode.Alpha4:
                    return "4";
                case KeyCode.Alpha5:
                    return "5";
                case KeyCode.Alpha6:
                    return "6";
                case KeyCode.Alpha7:
                    return "7";
                case KeyCode.Alpha8:
                    return "8";
                case KeyCode.Alpha9:
                    return "9";
                case KeyCode.Keypad0:
                    return "Keypad0";
                case KeyCode.Keypad1:
                    return "Keypad1";
                case KeyCode.Keypad2:
                    return "Keypad2";
                case KeyCode.Keypad3:
                    return "Keypad3";
                case KeyCode.Keypad4:
                    return "Keypad4";
                case KeyCode.Keypad5:
                    return "Keypad5";
                case KeyCode.Keypad6:
                    return "Keypad6";
                case KeyCode.Keypad7:
                    return "Keypad7";
                case KeyCode.Keypad8:
                    return "Keypad8";
                case KeyCode.Keypad9:
                    return "Keypad9";
                case KeyCode.None:
                    return "";
                default:
                    return key.ToString();
            }
        }

        /// <summary>
        /// Rebuilds the extra hotbars from scratch, starting with DestroyHud, which also removes
        /// the inventory tooltip.
        /// </summary>
        internal static void CreateHud(Hud hud)
        {
            DestroyHud();

            if (hud == null || hud.m_rootObject == null)
            {
                return;
            }

            HotkeyBar template = null;
            if (hud.m_actionBarRoot != null)
            {
                template = hud.m_actionBarRoot.GetComponent<HotkeyBar>();
            }
            // Falls back to any HotkeyBar under the HUD, including inactive ones, when the action
            // bar root has none.
            if (template == null)
            {
                template = hud.GetComponentInChildren<HotkeyBar>(true);
            }
            if (template == null || template.m_elementPrefab == null)
            {
                // Without a usable cell prefab, no HUD is built and _hud stays null, so the next
                // UpdateHud call tries again.
                return;
            }

            // A spacing of 1 or less from the template is treated as unset, and 70 pixels is used
            // instead.
            float spacing = template.m_elementSpace > 1f ? template.m_elementSpace : 70f;

            _hud = hud;
            GameObject rootObject = new GameObject("EncounterQoL_ExtraSlotsHud", typeof(RectTransform));
            _hudRoot = rootObject.GetComponent<RectTransform>();
            // The root is anchored at the bottom-left corner of the HUD root with zero size, so
            // the bar positions below are pixel offsets from that corner.
            _hudRoot.SetParent(hud.m_rootObject.transform, false);
            _hudRoot.anchorMin = Vector2.zero;
            _hudRoot.anchorMax = Vector2.zero;
            _hudRoot.pivot = Vector2.zero;
            _hudRoot.anchoredPosition = Vector2.zero;
            _hudRoot.sizeDelta = Vector2.zero;

            // The bars share x 230 and stack at y 36 for food, 108 for quick and 180 for ammo; the
            // quick bar gets 6 cells and the other two get 3.
            _quickCells = CreateBar(
                "Quick",
                6,
                new Vector2(230f, 108f),
                template.m_elementPrefab,
                spacing);

            _ammoCells = CreateBar(
                "Ammo",
                3,
                new Vector2(230f, 180f),
                template.m_elementPrefab,
                spacing);

            _foodCells = CreateBar(
                "Food",
                3,
                new Vector2(230f, 36f),
                template.m_elementPrefab,
                spacing);
            // Binding labels are written right away; UpdateHud writes them again on each call.
            UpdateShortcutLabels();
        }

        /// <summary>
        /// Creates one bar container, bottom-left anchored at position and sized for count cells,
        /// and fills it with cells placed left to right at spacing intervals.
        /// </summary>
        private static HotbarCell[] CreateBar(
            string name,
            int count,
            Vector2 position,
            GameObject template,
            float spacing)
        {
            GameObject barObject = new GameObject("EncounterQoL_" + name + "Hotbar", typeof(RectTransform));
            RectTransform parent = barObject.GetComponent<RectTransform>();
            parent.SetParent(_hudRoot, false);
            parent.anchorMin = Vector2.zero;
            parent.anchorMax = Vector2.zero;
            parent.pivot = Vector2.zero;
            parent.anchoredPosition = position;
            parent.sizeDelta = new Vector2(count * spacing, spacing);

            HotbarCell[] cells = new HotbarCell[count];
            for (int i = 0; i < count; i++)
            {
                cells[i] = CreateCell(parent, template, name + " " + (i + 1), i, spacing);
            }

            return cells;
        }

        /// <summary>
        /// Clones the native hotbar cell prefab and keeps references to its named children. A child
        /// that is missing leaves its reference null, and later updates skip it.
        /// </summary>
        private static HotbarCell CreateCell(
            RectTransform parent,
            GameObject template,
            string name,
            int index,
            float spacing)
        {
            GameObject cellObject = UnityEngine.Object.Instantiate(template, parent);
            cellObject.name = name;
            cellObject.SetActive(true);

            RectTransform rect = cellObject.GetComponent<RectTransform>();
            rect.localScale = Vector3.one;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(index * spacing, 0f);

            Transform iconTransform = cellObject.transform.Find("icon");
            Transform countTransform = cellObject.transform.Find("amount");
            Transform bindingTransform = cellObject.transform.Find("binding");
            Transform selectedTransform = cellObject.transform.Find("selected");
            // The native selection, durability, equipped and queued indicators start hidden; only
            // the equipped child is later toggled, through HotbarCell.Selection.
            if (selectedTransform != null)
            {
                selectedTransform.gameObject.SetActive(false);
            }
            Transform durabilityTransform = cellObject.transform.Find("durability");
            Transform equippedTransform = cellObject.transform.Find("equiped");
            Transform queuedTransform = cellObject.transform.Find("queued");
            if (durabilityTransform != null)
            {
                durabilityTransform.gameObject.SetActive(false);
            }
            if (equippedTransform != null)
            {
                equippedTransform.gameObject.SetActive(false);
            }
            if (queuedTransform != null)
            {
                queuedTransform.gameObject.SetActive(false);
            }

            Image icon = iconTransform != null ? iconTransform.GetComponent<Image>() : null;
            TMP_Text count = countTransform != null ? countTransform.GetComponent<TMP_Text>() : null;
            TMP_Text binding = bindingTransform != null ? bindingTransform.GetComponent<TMP_Text>() : null;
            GameObject equipped = equippedTransform != null ? equippedTransform.gameObject : null;
            if (equipped != null)
            {
                equipped.SetActive(false);
            }

            // The binding text is restyled as a small white top-left label, auto-sized between 7
            // and 10 points without wrapping, to fit combined shortcuts such as "Ctrl+3".
            if (binding != null)
            {
                binding.color = Color.white;
                binding.fontSize = 10f;
                binding.enableAutoSizing = true;
                binding.fontSizeMin = 7f;
                binding.fontSizeMax = 10f;
                binding.alignment = TextAlignmentOptions.TopLeft;
                binding.textWrappingMode = TextWrappingModes.NoWrap;
                binding.overflowMode = TextOverflowModes.Overflow;

                RectTransform bindingRect = binding.rectTransform;
                bindingRect.anchorMin = Vector2.zero;
                bindingRect.anchorMax = Vector2.one;
                bindingRect.offsetMin = new Vector2(3f, 2f);
                bindingRect.offsetMax = new Vector2(-2f, -2f);
                binding.raycastTarget = false;
            }

            Button button = cellObject.GetComponent<Button>();
            if (button != null)
            {
                // Click listeners added at runtime and copied from the prefab are removed so the
                // cloned cell does not carry the native bar's click handling.
                button.onClick.RemoveAllListeners();
            }

            return new HotbarCell
            {
                Root = rect,
                Icon = icon,
                Count = count,
                Binding = binding,
                Selection = equipped,
            };
        }

        /// <summary>
        /// Writes shortcut text into each cell from the key arrays, using the same index as the
        /// cell; this runs on every HUD update, so changed key settings show up immediately.
        /// </summary>
        private static void UpdateShortcutLabels()
        {
            if (_quickCells != null)
            {
                for (int i = 0; i < _quickCells.Length; i++)
                {
                    SetBinding(_quickCells[i], ShortcutLabel(ExtraSlotsModule.QuickKeys[i]));
                }
            }

            if (_ammoCells != null)
            {
                for (int i = 0; i < _ammoCells.Length; i++)
                {
                    SetBinding(_ammoCells[i], ShortcutLabel(ExtraSlotsModule.AmmoKeys[i]));
                }
            }

            if (_foodCells != null)
            {
                for (int i = 0; i < _foodCells.Length; i++)
                {
                    SetBinding(_foodCells[i], ShortcutLabel(ExtraSlotsModule.FoodKeys[i]));
                }
            }
        }

        private static void SetBinding(HotbarCell cell, string text)
        {
            if (cell == null || cell.Binding == null)
            {
                return;
            }
            cell.Binding.text = text;
        }

        /// <summary>
        /// Shows the first count quick cells and hides the rest; a count larger than the bar simply
        /// shows every cell.
        /// </summary>
        internal static void SetQuickCellsVisible(int count)
        {
            SetBarCellsVisible(_quickCells, count);
        }

        internal static void SetConfiguredCellsVisible()
        {
            SetBarCellsVisible(_quickCells, ExtraSlotsModule.QuickCount);
            SetBarCellsVisible(_ammoCells, ExtraSlotsModule.AmmoCount);
            SetBarCellsVisible(_foodCells, ExtraSlotsModule.FoodCount);
        }

        /// <summary>
        /// A null array, or a cell whose root is gone, is skipped.
        /// </summary>
        private static void SetBarCellsVisible(HotbarCell[] cells, int count)
        {
            if (cells == null)
            {
                return;
            }

            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i] != null && cells[i].Root != null)
                {
                    cells[i].Root.gameObject.SetActive(i < count);
                }
            }
        }

        /// <summary>
        /// Per-frame style refresh of the extra hotbars. It rebuilds them when the HUD instance
        /// changes or the root was destroyed, and hides them while there is no player.
        /// </summary>
        internal static void UpdateHud(Hud hud, Player player)
        {
            if (hud == null)
            {
                return;
            }

            if (_hud != hud || _hudRoot == null)
            {
                CreateHud(hud);
            }

            if (_hudRoot == null)
            {
                return;
            }

            bool active = player != null;
            _hudRoot.gameObject.SetActive(active);
            if (!active)
            {
                return;
            }

            UpdateShortcutLabels();
            SetConfiguredCellsVisible();

            // Quick cells read special slots 0 onward, ammo cells 8 onward and food cells 11
            // onward, matching the inventory ranges used by the layout.
            for (int i = 0; i < ExtraSlotsModule.QuickCount; i++)
            {
                UpdateCell(_quickCells[i], ExtraSlotsModule.GetSpecialItem(player, i), false);
            }

            for (int i = 0; i < ExtraSlotsModule.AmmoCount; i++)
            {
                ItemDrop.ItemData item = ExtraSlotsModule.GetSpecialItem(player, 8 + i);
                // An ammo cell is highlighted when its item is the player's current ammo item or
                // carries the equipped flag.
                bool selected = item != null && (player.m_ammoItem == item || item.m_equipped);
                UpdateCell(_ammoCells[i], item, selected);
            }

            for (int i = 0; i < ExtraSlotsModule.FoodCount; i++)
            {
                UpdateCell(_foodCells[i], ExtraSlotsModule.GetSpecialItem(player, 11 + i), false);
            }
        }

        /// <summary>
        /// Treats an item as equipped if it has the equipped flag or is held in either hand or set
        /// as the player's ammo; null inputs give false.
        /// </summary>
        private static bool IsActuallyEquipped(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return false;
            }

            return item.m_equipped
                || player.m_rightItem == item
                || player.m_leftItem == item
                || player.m_ammoItem == item;
        }

        /// <summary>
        /// Shows the item's icon and stack count in a cell, or clears both for an empty slot. The
        /// highlight is set before the null check, so an empty cell loses its highlight unless
        /// selected is true.
        /// </summary>
        private static void UpdateCell(HotbarCell cell, ItemDrop.ItemData item, bool selected)
        {
            if (cell == null)
            {
                return;
            }

            if (cell.Selection != null)
            {
                // The equipped check uses the local player rather than any player passed to
                // UpdateHud.
                bool highlighted = selected || IsActuallyEquipped(Player.m_localPlayer, item);
                cell.Selection.SetActive(highlighted);
            }

            if (item == null)
            {
                if (cell.Icon != null)
                {
                    cell.Icon.gameObject.SetActive(false);
                }

                if (cell.Count != null)
                {
                    cell.Count.text = "";
                }

                return;
            }

            Sprite icon = item.GetIcon();
            if (cell.Icon != null)
            {
                if (icon != null)
                {
                    cell.Icon.sprite = icon;
                    cell.Icon.color = Color.white;
                    cell.Icon.gameObject.SetActive(true);
                }
                else
                {
                    cell.Icon.gameObject.SetActive(false);
                }
            }

            if (cell.Count != null)
            {
                // A count appears only for stacks above one, so single items show no number.
                cell.Count.text = item.m_stack > 1 ? item.m_stack.ToString() : "";
            }
        }

        /// <summary>
        /// Destroys the HUD root and the inventory tooltip and clears every reference to them, so
        /// the next UpdateHud or hover call builds them fresh; on a second call only the fields are
        /// cleared.
        /// </summary>
        internal static void DestroyHud()
        {
            if (_hudRoot != null)
            {
                UnityEngine.Object.Destroy(_hudRoot.gameObject);
            }

            _hud = null;
            _hudRoot = null;
            _quickCells = null;
            _ammoCells = null;
            _foodCells = null;
            if (_slotHoverRoot != null)
            {
                UnityEngine.Object.Destroy(_slotHoverRoot.gameObject);
            }
            _slotHoverRoot = null;
            _slotHoverText = null;
        }

        /// <summary>
        /// References to the parts of one cloned HUD cell; Selection is the prefab's "equiped"
        /// child, used as the highlight.
        /// </summary>
        private sealed class HotbarCell
        {
            internal RectTransform Root;
            internal Image Icon;
            internal TMP_Text Count;
            internal TMP_Text Binding;
            internal GameObject Selection;
        }
    }
}

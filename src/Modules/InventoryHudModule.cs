/*
 * Shows two small counters on the HUD: carried weight against carry capacity, and used against
 * total inventory slots. Both are built from clones of the hotbar's element prefab. Postfixes on
 * Hud.Awake and Hud.Update drive everything. Awake builds the panel. Each Update rebuilds it when
 * the Hud instance changed or a part is missing, hides it when there is no local player, rewrites
 * the text only when a value changed, and handles dragging. All UI objects and cached values are
 * static fields shared by these postfixes. The panel can be dragged only while the game menu is
 * open, and its position is saved to PlayerPrefs when released.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Adds compact current weight/max and used/max inventory-slot counters to the HUD.
    /// </summary>
    internal sealed class InventoryHudModule : IQoLModule
    {
        /// <summary>
        /// Holds handles to one cloned counter: its root rect, the drawn counter icon, and the
        /// hotbar's amount text that shows the value.
        /// </summary>
        private sealed class CompactCell
        {
            internal RectTransform Root;
            internal Image Icon;
            internal TMP_Text Amount;
        }

        /// <summary>
        /// PlayerPrefs keys for the saved panel position. CreateHud reads them and SavePosition
        /// writes them.
        /// </summary>
        private const string PositionXKey = "EncounterQoL.InventoryHud.V2.PositionX";
        private const string PositionYKey = "EncounterQoL.InventoryHud.V2.PositionY";
        /// <summary>
        /// The default offset from the parent's bottom-left corner, used when no position has been
        /// saved.
        /// </summary>
        private const float DefaultX = 32f;
        private const float DefaultY = 228f;

        private readonly ManualLogSource _log;
        private Harmony _harmony;
        private static Hud _hud;
        private static RectTransform _parent;
        private static RectTransform _root;
        private static CompactCell _weightCell;
        private static CompactCell _slotCell;
        /// <summary>
        /// The side length of one cell. CreateHud replaces it with the hotbar's m_elementSpace when
        /// that value is above 1.
        /// </summary>
        private static float _spacing = 70f;

        private static bool _dragging;
        private static Vector2 _dragOffset;
        /// <summary>
        /// int.MinValue cannot match a real rounded weight or slot count, so the first UpdateValues
        /// after a build always writes both texts.
        /// </summary>
        private static int _lastWeight = int.MinValue;
        private static int _lastMaxWeight = int.MinValue;
        private static int _lastUsedSlots = int.MinValue;
        private static int _lastTotalSlots = int.MinValue;
        /// <summary>
        /// Created on first use and kept across rebuilds and Shutdown, because nothing destroys or
        /// clears them.
        /// </summary>
        private static Sprite _weightSprite;
        private static Sprite _slotsSprite;

        internal InventoryHudModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Inventory HUD";

        public void Initialize()
        {
            MethodInfo awake = AccessTools.Method(typeof(Hud), "Awake");
            MethodInfo update = AccessTools.Method(typeof(Hud), "Update");
            MethodInfo awakePost = AccessTools.Method(typeof(InventoryHudModule), nameof(HudAwakePostfix));
            MethodInfo updatePost = AccessTools.Method(typeof(InventoryHudModule), nameof(HudUpdatePostfix));

            if (awake == null || update == null || awakePost == null || updatePost == null)
            {
                _log.LogError("Inventory HUD could not locate the required Hud methods.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.inventoryhud");
            _harmony.Patch(awake, postfix: new HarmonyMethod(awakePost));
            _harmony.Patch(update, postfix: new HarmonyMethod(updatePost));
            _log.LogInfo("Compact Inventory HUD initialized.");
        }

        private static void HudAwakePostfix(Hud __instance)
        {
            CreateHud(__instance);
        }

        private static void HudUpdatePostfix(Hud __instance)
        {
            if (__instance == null)
                return;

            // Rebuilds when a different Hud instance is seen, or when an earlier build left the
            // panel or a cell missing. A build that could not finish is therefore tried again on
            // later frames.
            if (_hud != __instance || _root == null || _weightCell == null || _slotCell == null)
                CreateHud(__instance);
            if (_root == null)
                return;

            Player player = Player.m_localPlayer;
            // The panel is hidden rather than destroyed, so it comes back without a rebuild once a
            // local player exists.
            if (player == null)
            {
                _root.gameObject.SetActive(false);
                return;
            }

            if (!_root.gameObject.activeSelf)
                _root.gameObject.SetActive(true);

            UpdateValues(player);
            UpdateDragging();
        }

        private static void CreateHud(Hud hud)
        {
            if (hud == null || hud.m_rootObject == null)
                return;

            // Destroys the panel from any earlier build, so only one panel exists under the HUD.
            if (_root != null)
                UnityEngine.Object.Destroy(_root.gameObject);

            _hud = hud;
            _parent = hud.m_rootObject.GetComponent<RectTransform>();
            // Falls back to the health panel's parent when the HUD root has no RectTransform.
            if (_parent == null && hud.m_healthPanel != null)
                _parent = hud.m_healthPanel.transform.parent as RectTransform;
            if (_parent == null)
                return;

            HotkeyBar actionBar = null;
            if (hud.m_actionBarRoot != null)
                actionBar = hud.m_actionBarRoot.GetComponent<HotkeyBar>();
            if (actionBar == null)
                actionBar = hud.GetComponentInChildren<HotkeyBar>(true);
            // Both cells are cloned from the hotbar element prefab, so nothing is built without
            // it.
            if (actionBar == null || actionBar.m_elementPrefab == null)
                return;

            // Example: an m_elementSpace of 70 gives a panel 70 wide and 140 tall that holds two
            // stacked cells.
            _spacing = actionBar.m_elementSpace > 1f ? actionBar.m_elementSpace : 70f;
            _root = new GameObject("EncounterQoL_InventoryHud", typeof(RectTransform)).GetComponent<RectTransform>();
            _root.SetParent(_parent, false);
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.zero;
            // Anchors and pivot sit at the bottom-left corner. anchoredPosition is then the
            // panel's corner offset from the parent's bottom-left, which is the range
            // ClampPosition works in.
            _root.pivot = Vector2.zero;
            _root.sizeDelta = new Vector2(_spacing, _spacing * 2f);
            bool hasSavedPosition = PlayerPrefs.HasKey(PositionXKey) && PlayerPrefs.HasKey(PositionYKey);
            _root.anchoredPosition = hasSavedPosition
                ? new Vector2(PlayerPrefs.GetFloat(PositionXKey), PlayerPrefs.GetFloat(PositionYKey))
                : new Vector2(DefaultX, DefaultY);

            // The weight cell sits one spacing above the slot cell at the origin, so weight is
            // shown on top.
            _weightCell = CreateCell(actionBar.m_elementPrefab, _root, "Weight", new Vector2(0f, _spacing), GetWeightSprite(), new Color(1f, 0.82f, 0.12f, 1f));
            _slotCell = CreateCell(actionBar.m_elementPrefab, _root, "Slots", Vector2.zero, GetSlotsSprite(), new Color(0.58f, 1f, 0.3f, 1f));
            _lastWeight = _lastMaxWeight = _lastUsedSlots = _lastTotalSlots = int.MinValue;
            _dragging = false;
            // Pulls a saved position back inside the parent, for example after the parent became
            // smaller than when the position was saved.
            ClampPosition();
        }

        private static CompactCell CreateCell(
            GameObject template,
            Transform parent,
            string name,
            Vector2 position,
            Sprite sprite,
            Color amountColor)
        {
            // The clone keeps the hotbar slot's look. Its children are looked up by name below,
            // and any that are not present are skipped.
            GameObject clone = UnityEngine.Object.Instantiate(template, parent);
            clone.name = "EncounterQoL_" + name;
            clone.SetActive(true);

            // Reuse Valheim's HUD element style instead of recreating it.
            Image background = clone.GetComponent<Image>();
            if (background != null)
            {
                background.material = null;
                background.color = new Color(0.06f, 0.06f, 0.06f, 0.78f);
            }

            RectTransform cell = clone.GetComponent<RectTransform>();
            cell.localScale = Vector3.one;
            cell.anchorMin = Vector2.zero;
            cell.anchorMax = Vector2.zero;
            cell.pivot = Vector2.zero;
            cell.anchoredPosition = position;

            Transform icon = clone.transform.Find("icon");
            Transform amount = clone.transform.Find("amount");
            Transform binding = clone.transform.Find("binding");
            Transform durability = clone.transform.Find("durability");
            Transform equipped = clone.transform.Find("equiped");
            Transform queued = clone.transform.Find("queued");
            Transform selected = clone.transform.Find("selected");
            if (binding != null) binding.gameObject.SetActive(false);
            if (durability != null) durability.gameObject.SetActive(false);
            if (equipped != null) equipped.gameObject.SetActive(false);
            if (queued != null) queued.gameObject.SetActive(false);
            if (selected != null) selected.gameObject.SetActive(false);

            // The hotbar's own item icon is hidden. A separate 30 by 30 Image is added in its
            // place, centered 4 units above the cell middle, to show the counter sprite.
            Image itemIcon = icon != null ? icon.GetComponent<Image>() : null;
            if (itemIcon != null)
                itemIcon.gameObject.SetActive(false);

            GameObject counterIconObject = new GameObject(
                "EncounterQoL_CounterIcon",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            RectTransform counterIconRect = counterIconObject.GetComponent<RectTransform>();
            counterIconRect.SetParent(cell, false);
            counterIconRect.anchorMin = new Vector2(0.5f, 0.5f);
            counterIconRect.anchorMax = new Vector2(0.5f, 0.5f);
            counterIconRect.pivot = new Vector2(0.5f, 0.5f);
            counterIconRect.anchoredPosition = new Vector2(0f, 4f);
            counterIconRect.sizeDelta = new Vector2(30f, 30f);

            Image counterIcon = counterIconObject.GetComponent<Image>();
            counterIcon.material = null;
            counterIcon.sprite = sprite;
            counterIcon.color = new Color(0.72f, 0.70f, 0.62f, 0.95f);
            counterIcon.type = Image.Type.Simple;
            counterIcon.preserveAspect = true;
            counterIcon.raycastTarget = false;

            TMP_Text value = amount != null ? amount.GetComponent<TMP_Text>() : null;
            if (value != null)
            {
                value.color = amountColor;
                value.fontSize = 13f;
                // Auto sizing lets long values shrink down to size 9 and grow up to 14, instead of
                // staying at the fixed 13.
                value.enableAutoSizing = true;
                value.fontSizeMin = 9f;
                value.fontSizeMax = 14f;
                value.alignment = TextAlignmentOptions.Bottom;
                value.gameObject.SetActive(true);
            }

            // Keep the clone as a purely visual counter with no inventory interaction.
            Button button = clone.GetComponent<Button>();
            if (button != null)
                button.onClick.RemoveAllListeners();
            // Every graphic has raycasts turned off, so the cells do not catch clicks. Dragging
            // does not need raycasts, because UpdateDragging tests the mouse against the panel
            // rectangle directly.
            foreach (Graphic graphic in clone.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = false;

            return new CompactCell { Root = cell, Icon = counterIcon, Amount = value };
        }

        private static void UpdateValues(Player player)
        {
            if (player == null)
                return;
            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return;
            // Both weights are rounded up, so 12.1 carried against 300 shows as 13/300.
            int weight = Mathf.CeilToInt(inventory.GetTotalWeight());
            int maxWeight = Mathf.CeilToInt(player.GetMaxCarryWeight());
            int usedSlots;
            int totalSlots;
            // When ExtraSlotsModule.TryGetGenericSlotCounts returns false, this falls back to the
            // item count against the full grid; for example, a width of 8 and height of 4 gives 32
            // slots.
            if (!ExtraSlotsModule.TryGetGenericSlotCounts(inventory, out usedSlots, out totalSlots))
            {
                usedSlots = inventory.NrOfItems();
                totalSlots = inventory.GetWidth() * inventory.GetHeight();
            }

            // This runs from every Hud.Update, so the text writes are skipped whenever none of the
            // four values changed.
            if (weight == _lastWeight && maxWeight == _lastMaxWeight && usedSlots == _lastUsedSlots && totalSlots == _lastTotalSlots)
                return;

            _lastWeight = weight;
            _lastMaxWeight = maxWeight;
            _lastUsedSlots = usedSlots;
            _lastTotalSlots = totalSlots;

            if (_weightCell != null && _weightCell.Amount != null)
                _weightCell.Amount.text = weight + "/" + maxWeight;
            if (_slotCell != null && _slotCell.Amount != null)
                _slotCell.Amount.text = usedSlots + "/" + totalSlots;
        }

        private static void UpdateDragging()
        {
            if (_root == null || _parent == null)
                return;

            // Dragging is allowed only while the menu root is active in the hierarchy. If the menu
            // closes during a drag, the drag ends and the current position is saved.
            if (Menu.m_instance == null ||
                Menu.m_instance.m_root == null ||
                !Menu.m_instance.m_root.gameObject.activeInHierarchy)
            {
                if (_dragging)
                {
                    _dragging = false;
                    SavePosition();
                }
                return;
            }

            Camera eventCamera = GetEventCamera();
            Vector2 mouse = Input.mousePosition;
            Vector2 local;
            // Only differences of this local point are used below. Its origin being the parent's
            // pivot, rather than the panel's anchor, cancels out.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_parent, mouse, eventCamera, out local))
                return;

            if (!_dragging && Input.GetMouseButtonDown(0) &&
                RectTransformUtility.RectangleContainsScreenPoint(_root, mouse, eventCamera))
            {
                _dragging = true;
                // Records where inside the panel the press landed, so that point stays under the
                // cursor while dragging. For example, a press at (50,260) on a panel at (32,228)
                // gives an offset of (18,32).
                _dragOffset = local - _root.anchoredPosition;
            }

            if (_dragging && Input.GetMouseButton(0))
            {
                _root.anchoredPosition = local - _dragOffset;
                ClampPosition();
            }

            if (_dragging && Input.GetMouseButtonUp(0))
            {
                _dragging = false;
                SavePosition();
            }
        }

        /// <summary>
        /// RectTransformUtility needs a null camera for a Screen Space Overlay canvas. Other render
        /// modes use the canvas's world camera.
        /// </summary>
        private static Camera GetEventCamera()
        {
            if (_root == null)
                return null;

            Canvas canvas = _root.GetComponentInParent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                return null;
            return canvas.worldCamera;
        }

        private static void ClampPosition()
        {
            if (_root == null || _parent == null)
                return;

            Vector2 v = _root.anchoredPosition;
            // Keeps the whole panel inside the parent. A parent 1920 wide and a panel 70 wide
            // limit x to 0 through 1850. Math.Max gives an upper bound of 0 when the panel is
            // larger than the parent.
            v.x = Mathf.Clamp(v.x, 0f, Math.Max(0f, _parent.rect.width - _root.rect.width));
            v.y = Mathf.Clamp(v.y, 0f, Math.Max(0f, _parent.rect.height - _root.rect.height));
            _root.anchoredPosition = v;
        }

        private static void SavePosition()
        {
            if (_root == null)
                return;

            PlayerPrefs.SetFloat(PositionXKey, _root.anchoredPosition.x);
            PlayerPrefs.SetFloat(PositionYKey, _root.anchoredPosition.y);
            // PlayerPrefs.Save writes the values to storage immediately rather than waiting for
            // the application to quit.
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Each sprite is built on first request and returned from the cache afterward, so
        /// rebuilding the panel draws no new textures.
        /// </summary>
        private static Sprite GetWeightSprite()
        {
            if (_weightSprite == null)
                _weightSprite = CreateCounterSprite(false);
            return _weightSprite;
        }

        private static Sprite GetSlotsSprite()
        {
            if (_slotsSprite == null)
                _slotsSprite = CreateCounterSprite(true);
            return _slotsSprite;
        }

        private static Sprite CreateCounterSprite(bool grid)
        {
            // The texture starts fully transparent and strokes are drawn on top. grid false draws
            // the weight icon; true draws the slot grid.
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            Color clear = Color.clear;
            Color stroke = new Color(0.78f, 0.76f, 0.68f, 0.95f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    texture.SetPixel(x, y, clear);

            if (!grid)
            {
                // Backpack: carry handle, rounded upper body, and tapered base.
                DrawLine(texture, 11, 25, 21, 25, stroke);
                DrawLine(texture, 12, 25, 14, 28, stroke);
                DrawLine(texture, 20, 25, 18, 28, stroke);
                DrawLine(texture, 11, 24, 7, 8, stroke);
                DrawLine(texture, 21, 24, 25, 8, stroke);
                DrawLine(texture, 7, 8, 25, 8, stroke);
            }
            else
            {
                // Inventory grid bounds.
                DrawLine(texture, 7, 25, 25, 25, stroke);
                DrawLine(texture, 7, 25, 7, 7, stroke);
                DrawLine(texture, 25, 25, 25, 7, stroke);
                DrawLine(texture, 7, 7, 25, 7, stroke);
                DrawLine(texture, 16, 8, 16, 24, stroke);
                DrawLine(texture, 8, 16, 24, 16, stroke);
            }

            // Apply uploads the SetPixel changes to the GPU; without it the sprite would not show
            // the drawn strokes.
            texture.Apply();
            // DefaultX is 32, so the rect covers the whole 32 by 32 texture at 32 pixels per unit,
            // with the pivot at the center.
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, DefaultX, DefaultX),
                new Vector2(0.5f, 0.5f),
                DefaultX);
        }
        /// <summary>
        /// Walks a Bresenham line from (x0,y0) to (x1,y1) and stamps a 3 by 3 block at each point,
        /// giving strokes about three pixels wide. Pixels outside the texture are skipped. Example
        /// from (11,25) to (21,25): dx is 10, dy is 0, and error starts at 10. Each step has error2
        /// of 20, which advances only x, so 11 points are stamped.
        /// </summary>
        private static void DrawLine(Texture2D texture, int x0, int y0, int x1, int y1, Color color)
        {
            int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int error = dx + dy;
            while (true)
            {
                for (int oy = -1; oy <= 1; oy++)
                {
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        int px = x0 + ox;
                        int py = y0 + oy;
                        if (px >= 0 && px < texture.width && py >= 0 && py < texture.height)
                            texture.SetPixel(px, py, color);
                    }
                }
                if (x0 == x1 && y0 == y1)
                    break;
                int error2 = 2 * error;
                // error2 >= dy advances x and error2 <= dx advances y. Both fire on a diagonal
                // step, and the loop stops once the endpoint has been stamped.
                if (error2 >= dy) { error += dy; x0 += sx; }
                if (error2 <= dx) { error += dx; y0 += sy; }
            }
        }

        /// <summary>
        /// Unpatches Hud and destroys the panel. The cached sprites and the last shown values stay
        /// in their static fields.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            if (_root != null)
                UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
            _weightCell = null;
            _slotCell = null;
            _hud = null;
            _parent = null;
        }
    }
}

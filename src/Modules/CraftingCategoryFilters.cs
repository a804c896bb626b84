/*
 * Builds and maintains a grid of toggle buttons beside the crafting recipe list of the inventory
 * GUI, with one button per item category found among the current recipes plus a "!" toggle for
 * unseen recipes, and reports whether a recipe passes the selected categories. Create builds an
 * empty, hidden panel on the GUI and remembers the craft button as the template to clone.
 * RefreshAvailableCategories then classifies the recipes, creates or reuses buttons lazily, drops
 * selections whose category has disappeared and lays the visible buttons out in two columns. A
 * click flips the shared static selection, recolors the button and asks CraftingRecipeSearch to
 * rebuild the list, while MatchesActiveCategories, HasActiveFilters and HasNewFilter expose that
 * selection. Destroy releases the panel and clears all state, after which the next refresh builds
 * everything again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    internal static class CraftingCategoryFilters
    {
        /// <summary>
        /// Buckets that GetCategory sorts recipes into; the button order on screen comes from
        /// CategoryOrder, not from this declaration.
        /// </summary>
        private enum Category
        {
            Swords,
            Knives,
            Clubs,
            Polearms,
            Spears,
            Axes,
            Bows,
            Crossbows,
            Magic,
            Unarmed,
            Shields,
            Armor,
            Ammo,
            Food,
            Consumables,
            Tools,
            Materials,
            Utility,
            Other
        }

        /// <summary>
        /// PositionPanel places the panel's top-right corner 8 units left of and 96 units below the
        /// recipe viewport's top-left corner.
        /// </summary>
        private const float OutsideTopOffset = 96f;
        private const float OutsideLeftOffset = 8f;
        private const float OutsideBottomMargin = 10f;
        /// <summary>
        /// Each button is 36 by 36 and neighbours sit 5 apart, so one grid step in
        /// LayoutVisibleButtons is 41 units.
        /// </summary>
        private const float ButtonSize = 36f;
        private const float ButtonGap = 5f;

        /// <summary>
        /// Refresh and layout both walk this array, so a category left out of it would never get a
        /// button.
        /// </summary>
        private static readonly Category[] CategoryOrder =
        {
            Category.Swords,
            Category.Knives,
            Category.Clubs,
            Category.Polearms,
            Category.Spears,
            Category.Axes,
            Category.Bows,
            Category.Crossbows,
            Category.Magic,
            Category.Unarmed,
            Category.Shields,
            Category.Armor,
            Category.Ammo,
            Category.Food,
            Category.Consumables,
            Category.Tools,
            Category.Materials,
            Category.Utility,
            Category.Other
        };

        /// <summary>
        /// Categories the player has selected; an empty set means no category filtering at all.
        /// </summary>
        private static readonly HashSet<Category> Active = new HashSet<Category>();
        /// <summary>
        /// Buttons are created once per category and kept while hidden, so later refreshes reuse
        /// them instead of cloning again.
        /// </summary>
        private static readonly Dictionary<Category, CategoryButton> Buttons = new Dictionary<Category, CategoryButton>();
        private static readonly Color NewGold = new Color(1f, 0.78f, 0.12f, 1f);
        /// <summary>
        /// A non-null panel also marks the module as created, which makes Create return early.
        /// </summary>
        private static RectTransform _panel;
        private static RectTransform _recipeViewport;
        private static RectTransform _overlayParent;
        private static Button _buttonTemplate;
        private static CategoryButton _newButton;
        private static bool _newOnlyActive;

        internal static bool HasActiveFilters => Active.Count > 0;
        internal static bool HasNewFilter => _newOnlyActive;

        /// <summary>
        /// Returns without building anything if the panel already exists or the GUI lacks its
        /// recipe list root or craft button. A later RefreshAvailableCategories call then tries
        /// again.
        /// </summary>
        internal static void Create(InventoryGui gui)
        {
            if (gui == null || gui.m_recipeListRoot == null || gui.m_craftButton == null || _panel != null)
            {
                return;
            }

            // The parent of the recipe list root serves as the viewport for positioning; if either
            // cast fails, nothing is built and the panel stays null.
            _recipeViewport = gui.m_recipeListRoot.parent as RectTransform;
            _overlayParent = gui.transform as RectTransform;
            if (_recipeViewport == null || _overlayParent == null)
            {
                return;
            }

            var panelObject = new GameObject("EncounterRecipeCategoryFilters", typeof(RectTransform));
            _panel = panelObject.GetComponent<RectTransform>();
            _panel.SetParent(_overlayParent, false);
            // Centered anchors with a top-right pivot make the grid grow left and down from the
            // point PositionPanel sets; the size stays zero until LayoutVisibleButtons computes
            // it.
            _panel.anchorMin = new Vector2(0.5f, 0.5f);
            _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(1f, 1f);
            _panel.sizeDelta = Vector2.zero;
            PositionPanel();
            // The panel starts hidden, and only the layout step shows it once at least one button
            // is visible.
            panelObject.SetActive(false);

            _buttonTemplate = gui.m_craftButton;
            // Clears the selection and the button map so the new panel starts with no stale
            // entries.
            Active.Clear();
            Buttons.Clear();
            _newButton = null;
            _newOnlyActive = false;
        }

        /// <summary>
        /// Maps the viewport's top-left corner from its own local space to world space and then
        /// into the overlay's local space, so scaling between them doesn't matter. If the corner
        /// lands at (-300, 200) in overlay space, the panel goes to (-308, 104).
        /// </summary>
        private static void PositionPanel()
        {
            if (_panel == null || _recipeViewport == null || _overlayParent == null)
            {
                return;
            }

            var worldTopLeft = _recipeViewport.TransformPoint(new Vector3(_recipeViewport.rect.xMin, _recipeViewport.rect.yMax, 0f));
            var overlayTopLeft = _overlayParent.InverseTransformPoint(worldTopLeft);
            _panel.localPosition = new Vector3(overlayTopLeft.x - OutsideLeftOffset, overlayTopLeft.y - OutsideTopOffset, 0f);
            // Moving the panel to the last sibling draws it above the other children of the
            // overlay.
            _panel.SetAsLastSibling();
        }

        /// <summary>
        /// Creates the panel on demand and repositions it on every call. It rebuilds the set of
        /// present categories from the recipes and syncs the new toggle and category buttons with
        /// it, then lays out whatever is visible.
        /// </summary>
        internal static void RefreshAvailableCategories(InventoryGui gui, List<Recipe> recipes)
        {
            if (_panel == null)
            {
                Create(gui);
            }

            if (_panel == null)
            {
                return;
            }

            PositionPanel();

            var hasNew = false;
            // Unseen recipes only count while the craft tab is active, so the new toggle stays
            // hidden on other tabs.
            var craftTabActive = gui != null && gui.InCraftTab();
            var available = new Dictionary<Category, Sprite>();
            if (recipes != null)
            {
                foreach (var recipe in recipes)
                {
                    if (craftTabActive && CraftingNewRecipeIndicators.IsUnseenRecipe(recipe))
                    {
                        hasNew = true;
                    }

                    var category = GetCategory(recipe);
                    // The first recipe seen in a category supplies its button icon, so the icon
                    // follows the order of the recipe list.
                    if (!available.ContainsKey(category))
                    {
                        available[category] = GetRecipeIcon(recipe);
                    }
                }
            }

            // Selections whose category no longer has recipes are dropped, so a hidden button
            // cannot keep filtering the list down to nothing.
            Active.RemoveWhere(category => !available.ContainsKey(category));
            // The new-only flag is cleared once no unseen recipes remain.
            if (!hasNew)
            {
                _newOnlyActive = false;
            }

            if (hasNew)
            {
                var newButton = EnsureNewButton();
                if (newButton != null)
                {
                    newButton.Button.gameObject.SetActive(true);
                    UpdateNewButtonVisual();
                }
            }
            else if (_newButton != null)
            {
                _newButton.Button.gameObject.SetActive(false);
            }

            // Categories absent from this refresh have their buttons deactivated rather than
            // destroyed.
            foreach (var category in CategoryOrder)
            {
                if (!available.TryGetValue(category, out var icon))
                {
                    if (Buttons.TryGetValue(category, out var hidden))
                    {
                        hidden.Button.gameObject.SetActive(false);
                    }

                    continue;
                }

                var button = EnsureButton(category);
                if (button == null)
                {
                    continue;
                }

                button.Icon.sprite = icon;
                // A recipe without an icon leaves the image disabled, showing only the button
                // background.
                button.Icon.enabled = icon != null;
                button.Button.gameObject.SetActive(true);
                UpdateButtonVisual(category, button);
            }

            // The layout runs last because it reads each button's activeSelf state, which is set
            // just above.
            LayoutVisibleButtons();
        }

        /// <summary>
        /// An empty selection lets every recipe through; otherwise a recipe passes if its category
        /// is any one of the selected ones. The new-only flag is not checked here.
        /// </summary>
        internal static bool MatchesActiveCategories(Recipe recipe)
        {
            if (Active.Count == 0)
            {
                return true;
            }
            return Active.Contains(GetCategory(recipe));
        }

        /// <summary>
        /// Does nothing before Create. A later refresh may show the panel again through
        /// LayoutVisibleButtons.
        /// </summary>
        internal static void SetVisible(bool visible)
        {
            if (_panel == null)
            {
                return;
            }

            _panel.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Clears both the category selection and the new-only flag, repaints the buttons and hides
        /// the panel. The recipe list is not rebuilt here.
        /// </summary>
        internal static void ResetFilters()
        {
            Active.Clear();
            _newOnlyActive = false;
            UpdateNewButtonVisual();
            foreach (var pair in Buttons)
            {
                UpdateButtonVisual(pair.Key, pair.Value);
            }

            if (_panel != null)
            {
                _panel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns the cached button for a category or clones the craft button under the panel and
        /// strips its behaviour. It returns null without caching anything if the template or panel
        /// is missing or the clone has no Button, so a later refresh tries again.
        /// </summary>
        private static CategoryButton EnsureButton(Category category)
        {
            if (Buttons.TryGetValue(category, out var existing))
            {
                return existing;
            }

            if (_buttonTemplate == null || _panel == null)
            {
                return null;
            }

            var buttonObject = Object.Instantiate(_buttonTemplate.gameObject, _panel);
            buttonObject.name = "EncounterRecipeCategory_" + category;

            var button = buttonObject.GetComponent<Button>();
            if (button == null)
            {
                Object.Destroy(buttonObject);
                return null;
            }

            // A fresh click event replaces the listeners copied from the craft button, so a click
            // only toggles the category.
            button.onClick = new Button.ButtonClickedEvent();
            // The lambda uses this local copy of the category.
            var capturedCategory = category;
            button.onClick.AddListener(() => ToggleCategory(capturedCategory));

            // Event triggers copied from the template are emptied and disabled so its pointer
            // hooks do not fire on the clone.
            foreach (var trigger in buttonObject.GetComponentsInChildren<EventTrigger>(true))
            {
                if (trigger.triggers != null)
                {
                    trigger.triggers.Clear();
                }
                trigger.enabled = false;
            }

            var gamePad = buttonObject.GetComponent<UIGamePad>();
            if (gamePad != null)
            {
                gamePad.enabled = false;
            }

            var tooltip = buttonObject.GetComponent<UITooltip>();
            if (tooltip != null)
            {
                tooltip.m_text = GetCategoryLabel(category);
            }

            // Components are matched by the type name Localize rather than by type and disabled,
            // so they cannot rewrite the cleared text.
            foreach (var component in buttonObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component != null && component.GetType().Name == "Localize")
                {
                    component.enabled = false;
                }
            }

            // All copied captions are blanked so the craft button's text does not sit over the
            // icon.
            foreach (var text in buttonObject.GetComponentsInChildren<TMP_Text>(true))
            {
                text.SetText(string.Empty);
            }

            var rectTransform = buttonObject.GetComponent<RectTransform>();
            // With top-right anchor and pivot, the anchored position set by the layout is measured
            // from the panel's top-right corner, and negative values move left and down.
            rectTransform.anchorMin = new Vector2(1f, 1f);
            rectTransform.anchorMax = new Vector2(1f, 1f);
            rectTransform.pivot = new Vector2(1f, 1f);
            rectTransform.sizeDelta = new Vector2(ButtonSize, ButtonSize);

            var background = buttonObject.GetComponent<Image>();
            // The template's background color is kept so a deselected button can return to it.
            var normalColor = background != null ? background.color : Color.white;

            var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            var iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.SetParent(rectTransform, false);
            // The icon fills the inner 80 percent of the button, about 28.8 of its 36 units.
            iconRect.anchorMin = new Vector2(0.1f, 0.1f);
            iconRect.anchorMax = new Vector2(0.9f, 0.9f);
            iconRect.offsetMin = Vector2.zero;
            iconRect.offsetMax = Vector2.zero;

            var icon = iconObject.GetComponent<Image>();
            icon.preserveAspect = true;
            // The icon ignores raycasts, so clicks pass through to the button underneath.
            icon.raycastTarget = false;

            var button2 = new CategoryButton
            {
                Button = button,
                Background = background,
                Icon = icon,
                NormalColor = normalColor
            };
            Buttons.Add(category, button2);
            // The button is created inactive; the refresh loop activates it only when its category
            // is present.
            buttonObject.SetActive(false);
            return button2;
        }

        /// <summary>
        /// Performs the same cloning and stripping as EnsureButton, but wires the click to
        /// ToggleNewFilter and shows a bold "!" label instead of an icon. It reuses the template's
        /// first text or adds one if there is none.
        /// </summary>
        private static CategoryButton EnsureNewButton()
        {
            if (_newButton != null)
            {
                return _newButton;
            }

            if (_buttonTemplate == null || _panel == null)
            {
                return null;
            }

            var buttonObject = Object.Instantiate(_buttonTemplate.gameObject, _panel);
            buttonObject.name = "EncounterRecipeCategory_New";

            var button = buttonObject.GetComponent<Button>();
            if (button == null)
            {
                Object.Destroy(buttonObject);
                return null;
            }

            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(ToggleNewFilter);

            foreach (var trigger in buttonObject.GetComponentsInChildren<EventTrigger>(true))
            {
                if (trigger.triggers != null)
                {
                    trigger.triggers.Clear();
                }
                trigger.enabled = false;
            }

            var gamePad = buttonObject.GetComponent<UIGamePad>();
            if (gamePad != null)
            {
                gamePad.enabled = false;
            }

            var tooltip = buttonObject.GetComponent<UITooltip>();
            if (tooltip != null)
            {
                tooltip.m_text = "New Recipes";
            }

            foreach (var component in buttonObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component != null && component.GetType().Name == "Localize")
                {
                    component.enabled = false;
                }
            }

            // The first text found becomes the label, and every text, including that one, is
            // blanked.
            TMP_Text label = null;
            foreach (var text in buttonObject.GetComponentsInChildren<TMP_Text>(true))
            {
                if (label == null)
                {
                    label = text;
                }
                text.SetText(string.Empty);
            }

            var rectTransform = buttonObject.GetComponent<RectTransform>();
            rectTransform.anchorMin = new Vector2(1f, 1f);
            rectTransform.anchorMax = new Vector2(1f, 1f);
            rectTransform.pivot = new Vector2(1f, 1f);
            rectTransform.sizeDelta = new Vector2(ButtonSize, ButtonSize);

            // The label, new or reused, is stretched over the whole button so the centered "!"
            // sits in the middle.
            if (label == null)
            {
                var labelObject = new GameObject("NewLabel", typeof(RectTransform), typeof(TextMeshProUGUI));
                var labelRect = labelObject.GetComponent<RectTransform>();
                labelRect.SetParent(rectTransform, false);
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = Vector2.zero;
                labelRect.offsetMax = Vector2.zero;
                label = labelObject.GetComponent<TextMeshProUGUI>();
            }
            else
            {
                var labelRect = label.rectTransform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = Vector2.zero;
                labelRect.offsetMax = Vector2.zero;
            }

            label.SetText("!");
            label.color = NewGold;
            label.fontStyle = FontStyles.Bold;
            label.fontSize = 28;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;

            var background = buttonObject.GetComponent<Image>();
            var normalColor = background != null ? background.color : Color.white;

            _newButton = new CategoryButton
            {
                Button = button,
                Background = background,
                Icon = null,
                Label = label,
                NormalColor = normalColor
            };
            buttonObject.SetActive(false);
            return _newButton;
        }

        /// <summary>
        /// Flips the new-only flag, repaints and asks the recipe search to rebuild the list.
        /// </summary>
        private static void ToggleNewFilter()
        {
            _newOnlyActive = !_newOnlyActive;
            UpdateNewButtonVisual();
            CraftingRecipeSearch.RefreshRecipeList();
        }

        /// <summary>
        /// When active, the gold background gets a dark label; when inactive, the original
        /// background returns with a gold label, so the contrast flips between the two states.
        /// </summary>
        private static void UpdateNewButtonVisual()
        {
            if (_newButton == null)
            {
                return;
            }

            if (_newButton.Background != null)
            {
                if (_newOnlyActive)
                {
                    _newButton.Background.color = new Color(0.88f, 0.68f, 0.20f, 1f);
                }
                else
                {
                    _newButton.Background.color = _newButton.NormalColor;
                }
            }

            if (_newButton.Label != null)
            {
                _newButton.Label.color = _newOnlyActive ? new Color(0.12f, 0.08f, 0.02f, 1f) : NewGold;
            }
        }

        /// <summary>
        /// Several categories can be selected at once; each click adds or removes just the one
        /// clicked.
        /// </summary>
        private static void ToggleCategory(Category category)
        {
            if (Active.Contains(category))
            {
                Active.Remove(category);
            }
            else
            {
                Active.Add(category);
            }

            if (Buttons.TryGetValue(category, out var button))
            {
                UpdateButtonVisual(category, button);
            }

            CraftingRecipeSearch.RefreshRecipeList();
        }

        /// <summary>
        /// Buttons without a background image are left unchanged; selected ones get the same gold
        /// as the active new toggle.
        /// </summary>
        private static void UpdateButtonVisual(Category category, CategoryButton button)
        {
            if (button == null || button.Background == null)
            {
                return;
            }

            if (Active.Contains(category))
            {
                button.Background.color = new Color(0.88f, 0.68f, 0.20f, 1f);
                return;
            }

            button.Background.color = button.NormalColor;
        }

        /// <summary>
        /// Gathers the active buttons, the new toggle first and then categories in CategoryOrder,
        /// and hides the panel if there are none. It then places them on a grid of at most two
        /// columns and sizes the panel to fit.
        /// </summary>
        private static void LayoutVisibleButtons()
        {
            if (_panel == null)
            {
                return;
            }

            var visibleButtons = new List<CategoryButton>();
            if (_newButton != null && _newButton.Button != null && _newButton.Button.gameObject.activeSelf)
            {
                visibleButtons.Add(_newButton);
            }
            foreach (var category in CategoryOrder)
            {
                if (!Buttons.TryGetValue(category, out var button) || !button.Button.gameObject.activeSelf)
                {
                    continue;
                }
                visibleButtons.Add(button);
            }

            if (visibleButtons.Count == 0)
            {
                _panel.gameObject.SetActive(false);
                return;
            }

            _panel.gameObject.SetActive(true);

            var columns = Mathf.Min(2, visibleButtons.Count);
            var rows = Mathf.CeilToInt(visibleButtons.Count / (float)columns);
            const float step = ButtonSize + ButtonGap;

            for (var index = 0; index < visibleButtons.Count; index++)
            {
                // Column 0 sits at the panel's right edge and column 1 one step to its left. With
                // 5 buttons there are 2 columns and 3 rows; index 3 lands in column 1, row 1, at
                // (-41, -41).
                var column = index % columns;
                var row = index / columns;
                var rect = visibleButtons[index].Button.GetComponent<RectTransform>();
                rect.anchoredPosition = new Vector2(-(column * step), -(row * step));
            }

            // For 5 buttons the width is 2*36 + 5 = 77 and the height is 3*36 + 2*5 = 118; a
            // single button gives 36 by 36.
            var width = columns * ButtonSize + Mathf.Max(0, columns - 1) * ButtonGap;
            var height = rows * ButtonSize + Mathf.Max(0, rows - 1) * ButtonGap;
            _panel.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first match wins. Shield, armor and ammo item types
        /// come first, then food traits, then the consumable, material and tool types, then the
        /// weapon skill, then torches and miscellaneous types. A null recipe, item or shared data
        /// gives Other.
        /// </summary>
        private static Category GetCategory(Recipe recipe)
        {
            if (recipe == null || recipe.m_item == null)
            {
                return Category.Other;
            }

            var shared = recipe.m_item.m_itemData.m_shared;
            if (shared == null)
            {
                return Category.Other;
            }

            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                    return Category.Shields;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return Category.Armor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Category.Ammo;
            }

            // Any food value, the drink flag or the fish type wins over the later checks, so a
            // consumable with a food value counts as Food, not Consumables.
            if (shared.m_food > 0f ||
                shared.m_foodStamina > 0f ||
                shared.m_foodEitr > 0f ||
                shared.m_foodBurnTime > 0f ||
                shared.m_isDrink ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.Fish)
            {
                return Category.Food;
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                return Category.Consumables;
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
            {
                return Category.Materials;
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
            {
                return Category.Tools;
            }

            // This switch is reached only by item types not sorted above; both magic skills share
            // Magic, and the gathering and crafting skills fall into Tools.
            switch (shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                    return Category.Swords;
                case Skills.SkillType.Knives:
                    return Category.Knives;
                case Skills.SkillType.Clubs:
                    return Category.Clubs;
                case Skills.SkillType.Polearms:
                    return Category.Polearms;
                case Skills.SkillType.Spears:
                    return Category.Spears;
                case Skills.SkillType.Axes:
                    return Category.Axes;
                case Skills.SkillType.Bows:
                    return Category.Bows;
                case Skills.SkillType.Crossbows:
                    return Category.Crossbows;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return Category.Magic;
                case Skills.SkillType.Unarmed:
                    return Category.Unarmed;
                case Skills.SkillType.Pickaxes:
                case Skills.SkillType.Fishing:
                case Skills.SkillType.Farming:
                case Skills.SkillType.Crafting:
                    return Category.Tools;
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
            {
                return Category.Tools;
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Utility ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.Customization ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.Misc)
            {
                return Category.Utility;
            }

            return Category.Other;
        }

        /// <summary>
        /// Uses the item's first icon and returns null when there is no recipe, no item or no
        /// icons.
        /// </summary>
        private static Sprite GetRecipeIcon(Recipe recipe)
        {
            if (recipe == null || recipe.m_item == null)
            {
                return null;
            }

            var icons = recipe.m_item.m_itemData.m_shared.m_icons;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }

            return icons[0];
        }

        /// <summary>
        /// Supplies the tooltip text for category buttons; any value not listed, including Other,
        /// reads "Other".
        /// </summary>
        private static string GetCategoryLabel(Category category)
        {
            switch (category)
            {
                case Category.Swords:
                    return "Swords";
                case Category.Knives:
                    return "Knives";
                case Category.Clubs:
                    return "Clubs";
                case Category.Polearms:
                    return "Polearms";
                case Category.Spears:
                    return "Spears";
                case Category.Axes:
                    return "Axes";
                case Category.Bows:
                    return "Bows";
                case Category.Crossbows:
                    return "Crossbows";
                case Category.Magic:
                    return "Magic";
                case Category.Unarmed:
                    return "Unarmed";
                case Category.Shields:
                    return "Shields";
                case Category.Armor:
                    return "Armor";
                case Category.Ammo:
                    return "Ammo";
                case Category.Food:
                    return "Food";
                case Category.Consumables:
                    return "Consumables";
                case Category.Tools:
                    return "Tools";
                case Category.Materials:
                    return "Materials";
                case Category.Utility:
                    return "Utility";
                default:
                    return "Other";
            }
        }

        /// <summary>
        /// Destroying the panel also destroys the buttons cloned under it, and clearing every
        /// reference lets Create build again.
        /// </summary>
        internal static void Destroy()
        {
            if (_panel != null)
            {
                Object.Destroy(_panel.gameObject);
            }

            _panel = null;
            _recipeViewport = null;
            _overlayParent = null;
            _buttonTemplate = null;
            _newButton = null;
            _newOnlyActive = false;
            Active.Clear();
            Buttons.Clear();
        }

        /// <summary>
        /// Holds the parts of one button: Icon is null for the new toggle, and Label is set only
        /// there. NormalColor keeps the template background for deselection.
        /// </summary>
        private sealed class CategoryButton
        {
            internal Button Button;
            internal Image Background;
            internal Image Icon;
            internal TMP_Text Label;
            internal Color NormalColor;
        }
    }
}

/*
 * Adds a text search box above the crafting recipe list and filters which recipes the game shows.
 * Apply hooks InventoryGui and PlayerController with Harmony. Awake builds the box, OnDestroy and
 * Hide tear it down or reset it, and both sides of Update show or hide it and hold back game input
 * while it has focus. Typing stores a trimmed query and rebuilds the list through the game's own
 * UpdateRecipeList. That method's prefix drops recipes that don't match, and its postfix moves
 * rows below the box and restores the earlier selection. All state is static, so one search box is
 * shared by whatever InventoryGui last built it.
 */
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    internal static class CraftingRecipeSearch
    {
        /// <summary>
        /// Height of the box itself. SearchReservedHeight is the space added above the first recipe
        /// row: 30 for the box plus its 2-unit top offset leaves a 4-unit gap.
        /// </summary>
        private const float SearchHeight = 30f;
        private const float SearchReservedHeight = 36f;
        private static ManualLogSource _log;
        /// <summary>
        /// Trimmed text from the box; empty means no text filter. It is cleared on Hide and when
        /// the box is destroyed.
        /// </summary>
        private static string _query = string.Empty;
        /// <summary>
        /// Non-null once the box exists. CreateSearchBox uses it as the guard against building a
        /// second box.
        /// </summary>
        private static RectTransform _searchRoot;
        private static TMP_InputField _searchInput;

        internal static bool Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;

            MethodInfo awake = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Awake));
            MethodInfo onDestroy = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnDestroy));
            MethodInfo hide = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Hide));
            MethodInfo updateRecipeList = AccessTools.Method(
                typeof(InventoryGui),
                nameof(InventoryGui.UpdateRecipeList),
                new[] { typeof(List<Recipe>) });
            MethodInfo takeInput = AccessTools.Method(
                typeof(PlayerController),
                nameof(PlayerController.TakeInput),
                new[] { typeof(bool) });
            MethodInfo update = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Update));

            // All six targets are resolved before any patch is applied. A missing method therefore
            // leaves this class unpatched rather than half patched, and the caller gets false.
            if (awake == null || onDestroy == null || hide == null
                || updateRecipeList == null || takeInput == null || update == null)
            {
                _log.LogError("Crafting Recipe Search could not locate all required Valheim methods.");
                return false;
            }

            harmony.Patch(awake,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingRecipeSearch), nameof(InventoryGuiAwakePostfix))));
            harmony.Patch(onDestroy,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingRecipeSearch), nameof(InventoryGuiOnDestroyPrefix))));
            harmony.Patch(hide,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingRecipeSearch), nameof(InventoryGuiHidePrefix))));
            // The prefix must run before the game builds rows so it can swap in the filtered list.
            // The postfix needs the built rows in m_availableRecipes to move and reselect them.
            harmony.Patch(updateRecipeList,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingRecipeSearch), nameof(UpdateRecipeListPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingRecipeSearch), nameof(UpdateRecipeListPostfix))));
            harmony.Patch(takeInput,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingRecipeSearch), nameof(PlayerControllerTakeInputPostfix))));
            harmony.Patch(update,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingRecipeSearch), nameof(InventoryGuiUpdatePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingRecipeSearch), nameof(InventoryGuiUpdatePostfix))));

            return true;
        }

        private static void InventoryGuiAwakePostfix(InventoryGui __instance)
        {
            CreateSearchBox(__instance);
        }

        private static void InventoryGuiOnDestroyPrefix(InventoryGui __instance)
        {
            // Category filters are torn down together with the search box, mirroring
            // CreateSearchBox, which creates them.
            CraftingCategoryFilters.Destroy();
            DestroySearchBox();
        }

        private static void InventoryGuiHidePrefix()
        {
            // Reset the filters and clear the search text whenever Valheim
            // closes the inventory/crafting panel.
            CraftingCategoryFilters.ResetFilters();
            _query = string.Empty;
            if (_searchInput != null)
            {
                // SetTextWithoutNotify keeps clearing from firing OnSearchChanged, which would
                // rebuild the recipe list while the panel closes.
                _searchInput.SetTextWithoutNotify(string.Empty);
            }
        }

        private static void CreateSearchBox(InventoryGui gui)
        {
            // The recipe list root and the craft button serve as anchor and style sources. The
            // method returns quietly when either is missing or a box already exists, so repeated
            // Awake calls add nothing.
            if (gui == null || gui.m_recipeListRoot == null || gui.m_craftButton == null || _searchRoot != null)
            {
                return;
            }

            RectTransform recipePanel = gui.m_recipeListRoot.parent as RectTransform;
            if (recipePanel == null)
            {
                _log.LogError("Crafting Recipe Search could not find the recipe-list parent.");
                return;
            }

            // Passing true includes inactive children, so a hidden label on the craft button still
            // works as the font template.
            TMP_Text textTemplate = gui.m_craftButton.GetComponentInChildren<TMP_Text>(true);
            if (textTemplate == null)
            {
                _log.LogError("Crafting Recipe Search could not find a text style template.");
                return;
            }

            // Built without a prefab or asset bundle. It is anchored to the
            // top edge of the recipe panel.
            GameObject searchObject = new GameObject(
                "EncounterRecipeSearch",
                typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            RectTransform inputRect = searchObject.GetComponent<RectTransform>();
            inputRect.SetParent(recipePanel, false);
            // Anchors span the full width at the top edge with the pivot on top. The box sits 2
            // units down, and a sizeDelta x of -8 with stretched anchors makes it 8 units narrower
            // than the panel.
            inputRect.anchorMin = new Vector2(0f, 1f);
            inputRect.anchorMax = new Vector2(1f, 1f);
            inputRect.pivot = new Vector2(0.5f, 1f);
            inputRect.anchoredPosition = new Vector2(0f, -2f);
            inputRect.sizeDelta = new Vector2(-8f, SearchHeight);

            Image background = searchObject.GetComponent<Image>();
            Image craftButtonGraphic = gui.m_craftButton.GetComponent<Image>();

            // The background copies the craft button's sprite, type, color and material only when
            // the button has an Image; otherwise it keeps the default Image look.
            if (craftButtonGraphic != null)
            {
                background.sprite = craftButtonGraphic.sprite;
                background.type = craftButtonGraphic.type;
                background.color = craftButtonGraphic.color;
                background.material = craftButtonGraphic.material;
            }

            // The viewport must be a separate RectTransform for TMP_InputField
            // to calculate its horizontal scroll region correctly.
            GameObject viewportObject = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            RectTransform viewport = viewportObject.GetComponent<RectTransform>();
            viewport.SetParent(inputRect, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            // Insets the text 8 units from the left and right and 3 from the top and bottom of the
            // box.
            viewport.offsetMin = new Vector2(8f, 3f);
            viewport.offsetMax = new Vector2(-8f, -3f);

            TextMeshProUGUI text = CreateText("Text", viewport, textTemplate, 1f);
            // The placeholder keeps the template color at 55% of its alpha; for example, an alpha
            // of 1 becomes 0.55.
            TextMeshProUGUI placeholder = CreateText("Placeholder", viewport, textTemplate, 0.55f);
            placeholder.text = "Search recipes...";

            TMP_InputField input = searchObject.GetComponent<TMP_InputField>();
            input.targetGraphic = background;
            input.textViewport = viewport;
            input.textComponent = text;
            input.placeholder = placeholder;
            input.contentType = TMP_InputField.ContentType.Standard;
            input.lineType = TMP_InputField.LineType.SingleLine;
            // Caps the query at 64 characters. Rich text is off so typed tags stay literal text.
            input.characterLimit = 64;
            input.richText = false;
            input.onValueChanged.AddListener(OnSearchChanged);

            // Clear held button state when focus enters or leaves the input.
            input.onSelect.AddListener(_ =>
            {
                if (ZInput.instance != null)
                {
                    ZInput.ResetAllButtonStates();
                }
            });
            input.onDeselect.AddListener(_ =>
            {
                if (ZInput.instance != null)
                {
                    ZInput.ResetAllButtonStates();
                }
            });

            input.SetTextWithoutNotify(string.Empty);
            // As the last sibling it draws above the recipe rows; ApplySearchSpacing repeats this
            // after each rebuild.
            searchObject.transform.SetAsLastSibling();

            // These fields are set only after the box is fully configured. Any early return above
            // leaves them null, so a later Awake can try again.
            _searchRoot = inputRect;
            _searchInput = input;

            // The category filter controls are created alongside the search box.
            CraftingCategoryFilters.Create(gui);
        }

        /// <summary>
        /// Builds a full-stretch TextMeshPro child that copies font, material, size and color from
        /// the template, scaling only the alpha by alphaMultiplier. Auto-sizing runs from 12 up to
        /// the template's fontSizeMax, or its fontSize when no max is set. Raycasts are off so
        /// clicks reach the input field.
        /// </summary>
        private static TextMeshProUGUI CreateText(
            string name,
            RectTransform parent,
            TMP_Text template,
            float alphaMultiplier)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            TextMeshProUGUI text = obj.GetComponent<TextMeshProUGUI>();
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
            Color color = template.color;
            color.a *= alphaMultiplier;
            text.color = color;
            text.fontSize = template.fontSize;
            text.enableAutoSizing = true;
            text.fontSizeMin = 12f;
            text.fontSizeMax = template.fontSizeMax > 0f ? template.fontSizeMax : template.fontSize;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.raycastTarget = false;
            return text;
        }

        private static void InventoryGuiUpdatePrefix(InventoryGui __instance)
        {
            UpdateOverlayVisibility(__instance);

            // The reset below happens only on frames where the box has keyboard focus.
            if (_searchInput == null || !_searchInput.isFocused)
            {
                return;
            }

            if (ZInput.instance != null)
            {
                // Reset ZInput's per-frame button state while this text box
                // has focus so hotbar and equipment bindings do not fire
                // while typing. Key characters still reach the input field.
                ZInput.ResetAllButtonStates();
            }
        }

        private static void InventoryGuiUpdatePostfix(InventoryGui __instance)
        {
            // Visibility is checked again after Update, so a tab or panel change made during this
            // Update shows in the same frame.
            UpdateOverlayVisibility(__instance);
        }

        /// <summary>
        /// Visible only when the crafting panel is active in the hierarchy, the craft tab is
        /// selected, and none of the skills, trophies, text or achievements panels is open. The
        /// same flag is applied to the category filters.
        /// </summary>
        private static void UpdateOverlayVisibility(InventoryGui gui)
        {
            bool visible = gui != null
                && gui.m_crafting != null
                && gui.m_crafting.gameObject.activeInHierarchy
                && gui.InCraftTab();

            // Hide the search box while the skills, trophies, text or
            // achievements panel is shown instead of leaving it over them.
            if (visible && gui != null)
            {
                bool alternatePanelOpen = gui.IsSkillsPanelOpen
                    || gui.IsTrophisPanelOpen
                    || gui.IsTextPanelOpen;

                if (gui.m_achievementsPanel != null && gui.m_achievementsPanel.gameObject.activeInHierarchy)
                {
                    alternatePanelOpen = true;
                }

                if (alternatePanelOpen)
                {
                    visible = false;
                }
            }

            if (_searchRoot != null)
            {
                _searchRoot.gameObject.SetActive(visible);
            }

            CraftingCategoryFilters.SetVisible(visible);
        }

        /// <summary>
        /// Replaces TakeInput's return value, so the player controller is told no input is
        /// available for as long as the box is focused.
        /// </summary>
        private static void PlayerControllerTakeInputPostfix(ref bool __result)
        {
            if (_searchInput != null && _searchInput.isFocused)
            {
                // Suppress build/combat input while typing.
                __result = false;
            }
        }

        private static void OnSearchChanged(string value)
        {
            // A null value counts as empty, and surrounding spaces are dropped before the query is
            // stored.
            _query = (value ?? string.Empty).Trim();
            RefreshRecipeList();
        }

        /// <summary>
        /// Rebuilds the list through the game's own UpdateRecipeList, so the filtering prefix and
        /// the spacing postfix run just as for a rebuild the game starts itself. It then refreshes
        /// the recipe details. It does nothing without an inventory GUI or a local player.
        /// </summary>
        internal static void RefreshRecipeList()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null)
            {
                return;
            }

            // Reuses the GUI's m_tempRecipes list, emptied before the player fills it with
            // available recipes.
            gui.m_tempRecipes.Clear();
            player.GetAvailableRecipes(ref gui.m_tempRecipes);
            gui.UpdateRecipeList(gui.m_tempRecipes);
            gui.UpdateRecipe(player, 0f);
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the postfix; it saves the selected recipe and
        /// item before the game rebuilds rows. Because recipes is ref, assigning a new list makes
        /// the game build rows from the filtered copy and leaves the caller's list unchanged.
        /// </summary>
        private static void UpdateRecipeListPrefix(
            InventoryGui __instance,
            ref List<Recipe> recipes,
            out SelectionState __state)
        {
            __state = new SelectionState
            {
                Recipe = __instance.m_selectedRecipe.Recipe,
                Item = __instance.m_selectedRecipe.ItemData
            };

            // Categories are refreshed from the unfiltered list, before the empty-list return, so
            // the filter controls see every available recipe.
            CraftingCategoryFilters.RefreshAvailableCategories(__instance, recipes);

            if (recipes == null || recipes.Count == 0)
            {
                return;
            }

            // The text and category filters apply only in the craft tab, while the new-recipe
            // filter applies in any tab. With none active, the list passes through untouched.
            bool hasQuery = !string.IsNullOrWhiteSpace(_query) && __instance.InCraftTab();
            bool hasCategoryFilter = CraftingCategoryFilters.HasActiveFilters && __instance.InCraftTab();
            bool hasNewFilter = CraftingCategoryFilters.HasNewFilter;
            if (!hasQuery && !hasCategoryFilter && !hasNewFilter)
            {
                return;
            }

            // A recipe stays only if it passes every active filter. For example, with a category
            // filter and the query "axe", a recipe in that category whose name has no word
            // starting with "axe" is dropped.
            List<Recipe> filtered = new List<Recipe>(recipes.Count);
            for (int i = 0; i < recipes.Count; i++)
            {
                Recipe recipe = recipes[i];
                if (hasCategoryFilter && !CraftingCategoryFilters.MatchesActiveCategories(recipe))
                {
                    continue;
                }

                if (hasNewFilter && !CraftingNewRecipeIndicators.IsUnseenRecipe(recipe))
                {
                    continue;
                }

                if (hasQuery && !MatchesSearch(recipe, _query))
                {
                    continue;
                }

                filtered.Add(recipe);
            }

            recipes = filtered;
        }

        private static void UpdateRecipeListPostfix(InventoryGui __instance, SelectionState __state)
        {
            // Order matters: rows are shifted first, then the selection is restored on the rows
            // the game just built.
            ApplySearchSpacing(__instance);
            RestoreSelection(__instance, __state);
        }

        /// <summary>
        /// Matches on the localized item name only; a recipe with no item or no shared data never
        /// matches.
        /// </summary>
        private static bool MatchesSearch(Recipe recipe, string query)
        {
            if (recipe == null || recipe.m_item == null)
            {
                return false;
            }

            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            if (shared == null)
            {
                return false;
            }

            // Match the start of localized words rather than arbitrary
            // substrings. This prevents a common search such as "Axe" from
            // returning "Pickaxe".
            return MatchesLocalizedWords(shared.m_name, query);
        }

        /// <summary>
        /// Both strings are normalized to lowercase words joined by single spaces, then the query
        /// must match at the start of the value or right after a space. For example, "Bronze axe"
        /// becomes "bronze axe": "axe" fails StartsWith but finds " axe", so it matches. "Pickaxe"
        /// becomes "pickaxe", which has no " axe", so it doesn't. A multi-word query such as
        /// "bronze ax" matches too, because it is compared as one string.
        /// </summary>
        private static bool MatchesLocalizedWords(string value, string query)
        {
            string normalizedValue = NormalizeSearchText(LocalizeSearchValue(value));
            string normalizedQuery = NormalizeSearchText(query);
            if (string.IsNullOrEmpty(normalizedValue) || string.IsNullOrEmpty(normalizedQuery))
            {
                return false;
            }

            if (normalizedValue.StartsWith(normalizedQuery, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string wordQuery = " " + normalizedQuery;
            return normalizedValue.IndexOf(wordQuery, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string LocalizeSearchValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Without a Localization instance, the raw name token is searched as it is.
            return Localization.instance == null
                ? value
                : Localization.instance.Localize(value);
        }

        /// <summary>
        /// Keeps letters and digits in lowercase and collapses each run of other characters into
        /// one space, dropping leading ones because previousWasSeparator starts true. For example,
        /// "Cape (Blue)" yields "cape", one space for " (", then "blue", plus a space for ")" that
        /// the loop below removes, giving "cape blue". The output is never longer than the input,
        /// so a buffer of value.Length is enough.
        /// </summary>
        private static string NormalizeSearchText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            char[] normalized = new char[value.Length];
            int length = 0;
            bool previousWasSeparator = true;

            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                if (char.IsLetterOrDigit(current))
                {
                    normalized[length++] = char.ToLowerInvariant(current);
                    previousWasSeparator = false;
                }
                else if (!previousWasSeparator)
                {
                    normalized[length++] = ' ';
                    previousWasSeparator = true;
                }
            }

            // Remove a trailing separator added by closing punctuation, for
            // example, "(Blue)".
            while (length > 0 && normalized[length - 1] == ' ')
            {
                length--;
            }

            return new string(normalized, 0, length);
        }

        /// <summary>
        /// Pushes every built recipe row down by SearchReservedHeight and grows the list root by
        /// the same amount. For example, 10 rows with m_recipeListSpace 30 and m_recipeListBaseSize
        /// 200 need 300, so the height becomes max(200, 300) + 36 = 336.
        /// </summary>
        private static void ApplySearchSpacing(InventoryGui gui)
        {
            if (gui == null || gui.m_recipeListRoot == null)
            {
                return;
            }

            List<InventoryGui.RecipeDataPair> recipes = gui.m_availableRecipes;
            if (recipes == null)
            {
                return;
            }

            float offset = SearchReservedHeight;
            for (int i = 0; i < recipes.Count; i++)
            {
                GameObject element = recipes[i].InterfaceElement;
                if (element == null)
                {
                    continue;
                }

                RectTransform rect = element.transform as RectTransform;
                if (rect != null)
                {
                    Vector2 pos = rect.anchoredPosition;
                    pos.y -= offset;
                    rect.anchoredPosition = pos;
                }
            }

            float requiredListHeight = recipes.Count * gui.m_recipeListSpace;
            float listHeight = Mathf.Max(gui.m_recipeListBaseSize, requiredListHeight) + offset;
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, listHeight);

            // Rows made by the rebuild can follow the box in sibling order; moving it last keeps
            // it drawn over them.
            if (_searchRoot != null)
            {
                _searchRoot.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Reselects the row whose recipe and item both equal the saved pair, setting
        /// m_selectedRecipe directly and turning on its "selected" child as the highlight. An empty
        /// list clears the selection with index -1. If there was no earlier selection or it was
        /// filtered out, the first row is selected.
        /// </summary>
        private static void RestoreSelection(InventoryGui gui, SelectionState state)
        {
            if (gui == null || gui.m_availableRecipes == null)
            {
                return;
            }

            int count = gui.m_availableRecipes.Count;
            if (count == 0)
            {
                gui.SetRecipe(-1, false);
                return;
            }

            if (state.Recipe != null)
            {
                for (int i = 0; i < count; i++)
                {
                    InventoryGui.RecipeDataPair pair = gui.m_availableRecipes[i];
                    if (pair.Recipe == state.Recipe && pair.ItemData == state.Item)
                    {
                        gui.m_selectedRecipe = pair;
                        Transform highlight = pair.InterfaceElement == null
                            ? null
                            : pair.InterfaceElement.transform.Find("selected");
                        if (highlight != null)
                        {
                            highlight.gameObject.SetActive(true);
                        }

                        return;
                    }
                }
            }

            // If searching removed the prior selection, Valheim still needs a
            // valid available row for recipe details and craft-button state.
            gui.SetRecipe(0, false);
        }

        /// <summary>
        /// Destroys the box's GameObject together with its viewport and text children, then clears
        /// all shared state so a later Awake can build a fresh box.
        /// </summary>
        private static void DestroySearchBox()
        {
            if (_searchRoot != null)
            {
                Object.Destroy(_searchRoot.gameObject);
            }

            _searchRoot = null;
            _searchInput = null;
            _query = string.Empty;
        }

        /// <summary>
        /// Clears the box and the stored logger. Removing the patches is left to the caller that
        /// owns the Harmony instance given to Apply.
        /// </summary>
        internal static void Shutdown()
        {
            DestroySearchBox();
            _log = null;
        }

        /// <summary>
        /// Selection snapshot carried from UpdateRecipeListPrefix to its postfix through Harmony's
        /// __state.
        /// </summary>
        private struct SelectionState
        {
            internal Recipe Recipe;
            internal ItemDrop.ItemData Item;
        }
    }
}

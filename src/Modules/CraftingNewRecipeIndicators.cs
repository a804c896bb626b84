/*
 * Tracks recipes a player has just learned, shows a gold "!" on their rows in the crafting list,
 * and clears the mark once such a row is selected. Patches on Player.AddKnownRecipe detect a newly
 * learned recipe and add its id to one shared set. Patches on InventoryGui.AddRecipeToList add
 * badges to rows. Patches on InventoryGui.OnSelectedRecipe remove the id and then call
 * CraftingRecipeSearch.RefreshRecipeList. The set is loaded lazily for each player object from
 * that player's custom data and written back after every change. Apply must succeed before any of
 * this runs, and Shutdown drops all state.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    internal static class CraftingNewRecipeIndicators
    {
        /// <summary>
        /// Key in the player's m_customData; its value holds the unseen recipe ids joined by
        /// newlines.
        /// </summary>
        private const string CustomDataKey = "com.taltavia.encounterqol.crafting.unseenRecipes";
        /// <summary>
        /// Child name used to find an existing badge, so a row that is built again reactivates its
        /// badge instead of getting a second one.
        /// </summary>
        private const string BadgeName = "EncounterNewRecipeBadge";
        private static readonly Color Gold = new Color(1f, 0.78f, 0.12f, 1f);
        /// <summary>
        /// Unseen ids for the player held in _loadedPlayer only; every access goes through
        /// EnsureLoaded first, so the set is swapped when a different player object appears.
        /// </summary>
        private static readonly HashSet<string> Unseen = new HashSet<string>(StringComparer.Ordinal);
        private static Player _loadedPlayer;
        private static ManualLogSource _log;

        /// <summary>
        /// Resolves all three targets by their exact parameter lists before patching any of them;
        /// if one is missing, nothing is patched and false is returned.
        /// </summary>
        internal static bool Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;

            var playerMethod = AccessTools.Method(typeof(Player), nameof(Player.AddKnownRecipe), new[] { typeof(Recipe) });
            var addRecipeMethod = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList), new[] { typeof(Player), typeof(Recipe), typeof(ItemDrop.ItemData), typeof(bool) });
            var selectedRecipeMethod = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnSelectedRecipe), new[] { typeof(GameObject) });
            if (playerMethod == null || addRecipeMethod == null || selectedRecipeMethod == null)
            {
                _log?.LogError("New Recipe Indicators could not find one or more required Valheim methods.");
                return false;
            }

            harmony.Patch(
                playerMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingNewRecipeIndicators), nameof(PlayerAddKnownRecipePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingNewRecipeIndicators), nameof(PlayerAddKnownRecipePostfix))));
            harmony.Patch(
                addRecipeMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingNewRecipeIndicators), nameof(AddRecipeToListPostfix))));
            harmony.Patch(
                selectedRecipeMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingNewRecipeIndicators), nameof(OnSelectedRecipePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingNewRecipeIndicators), nameof(OnSelectedRecipePostfix))));
            return true;
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the postfix. It is true only for a trackable
        /// recipe that is not yet in m_knownRecipes, so learning an already known recipe again does
        /// not mark it.
        /// </summary>
        private static void PlayerAddKnownRecipePrefix(Player __instance, Recipe __0, out bool __state)
        {
            __state = false;
            string recipeId = GetRecipeId(__0);
            if (__instance == null || !IsTrackableRecipe(__0) || string.IsNullOrEmpty(recipeId) || __instance.m_knownRecipes == null)
            {
                return;
            }

            __state = !__instance.m_knownRecipes.Contains(recipeId);
        }

        private static void PlayerAddKnownRecipePostfix(Player __instance, Recipe __0, bool __state)
        {
            if (!__state || __instance == null || __0 == null)
            {
                return;
            }

            string recipeId = GetRecipeId(__0);
            // The recipe must now be in the known list, so a call that did not actually add it
            // marks nothing.
            if (string.IsNullOrEmpty(recipeId) || __instance.m_knownRecipes == null || !__instance.m_knownRecipes.Contains(recipeId))
            {
                return;
            }

            MarkUnseen(__instance, recipeId);
        }

        private static void AddRecipeToListPostfix(InventoryGui __instance, Player __0, Recipe __1, ItemDrop.ItemData __2)
        {
            // Rows that carry item data are skipped; only recipe rows without a specific item get
            // a badge.
            if (__instance == null || __0 == null || __1 == null || __2 != null || !IsUnseenRecipe(__0, __1))
            {
                return;
            }

            var available = __instance.m_availableRecipes;
            if (available == null || available.Count == 0)
            {
                return;
            }

            GameObject row = null;
            // The postfix runs after the row was added, so scanning from the end reaches the
            // newest matching entry first.
            for (int i = available.Count - 1; i >= 0; i--)
            {
                var pair = available[i];
                if (pair.Recipe == __1 && pair.ItemData == null)
                {
                    row = pair.InterfaceElement;
                    break;
                }
            }

            if (row == null)
            {
                return;
            }

            CreateBadge(row);
        }

        /// <summary>
        /// Looks up the clicked row before the original method runs. Only an unseen recipe on a
        /// craft-tab row without item data is handed to the postfix through __state.
        /// </summary>
        private static void OnSelectedRecipePrefix(InventoryGui __instance, GameObject __0, out Recipe __state)
        {
            __state = null;
            if (__instance == null || __0 == null || !__instance.InCraftTab())
            {
                return;
            }

            int selectedIndex = __instance.FindSelectedRecipe(__0);
            if (selectedIndex < 0 || __instance.m_availableRecipes == null || selectedIndex >= __instance.m_availableRecipes.Count)
            {
                return;
            }

            var pair = __instance.m_availableRecipes[selectedIndex];
            if (pair.ItemData != null || pair.Recipe == null || !IsUnseenRecipe(Player.m_localPlayer, pair.Recipe))
            {
                return;
            }

            __state = pair.Recipe;
        }

        private static void OnSelectedRecipePostfix(Recipe __state)
        {
            if (__state == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // The list is refreshed only when an id was really removed, not on every click.
            if (!MarkSeen(player, __state))
            {
                return;
            }

            CraftingRecipeSearch.RefreshRecipeList();
        }

        /// <summary>
        /// Convenience overload for the local player.
        /// </summary>
        internal static bool IsUnseenRecipe(Recipe recipe)
        {
            return IsUnseenRecipe(Player.m_localPlayer, recipe);
        }

        internal static bool IsUnseenRecipe(Player player, Recipe recipe)
        {
            if (player == null || !IsTrackableRecipe(recipe))
            {
                return false;
            }

            string recipeId = GetRecipeId(recipe);
            if (string.IsNullOrEmpty(recipeId))
            {
                return false;
            }

            // May clear and reload Unseen if this is a different player object.
            EnsureLoaded(player);
            return Unseen.Contains(recipeId);
        }

        private static bool MarkSeen(Player player, Recipe recipe)
        {
            string recipeId = GetRecipeId(recipe);
            if (player == null || string.IsNullOrEmpty(recipeId))
            {
                return false;
            }

            EnsureLoaded(player);
            // Remove returns false when the id was not unseen, and then nothing is written back.
            if (!Unseen.Remove(recipeId))
            {
                return false;
            }

            Persist(player);
            return true;
        }

        private static void MarkUnseen(Player player, string recipeId)
        {
            if (player == null || string.IsNullOrEmpty(recipeId))
            {
                return;
            }

            EnsureLoaded(player);
            // A duplicate id is not stored again.
            if (!Unseen.Add(recipeId))
            {
                return;
            }

            Persist(player);
        }

        private static void EnsureLoaded(Player player)
        {
            if (player == null)
            {
                return;
            }

            // Reference equality: the same player object keeps the current set. Any other object
            // clears it and reloads from that player's data.
            if (ReferenceEquals(_loadedPlayer, player))
            {
                return;
            }

            _loadedPlayer = player;
            Unseen.Clear();
            // A missing, null or empty entry leaves the set empty for this player.
            if (player.m_customData == null || !player.m_customData.TryGetValue(CustomDataKey, out string raw) || string.IsNullOrEmpty(raw))
            {
                return;
            }

            // Empty and whitespace-only pieces are dropped; for example "A\n\nB" loads as {A, B}.
            foreach (string part in raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    Unseen.Add(part);
                }
            }
        }

        private static void Persist(Player player)
        {
            if (player == null || player.m_customData == null)
            {
                return;
            }

            // An empty set removes the key instead of storing an empty string.
            if (Unseen.Count == 0)
            {
                player.m_customData.Remove(CustomDataKey);
                return;
            }

            // For example {A, B} is stored as "A\nB"; the order follows the set's enumeration, and
            // EnsureLoaded does not depend on it.
            player.m_customData[CustomDataKey] = string.Join("\n", Unseen);
        }

        private static bool IsTrackableRecipe(Recipe recipe)
        {
            // Recipes with m_noCraftOnlyUpgrade set are never tracked.
            return recipe != null
                && recipe.m_item != null
                && !recipe.m_noCraftOnlyUpgrade
                && !string.IsNullOrEmpty(GetRecipeId(recipe));
        }

        /// <summary>
        /// The id is the produced item's shared name, so recipes for the same item share one entry,
        /// and seeing one clears all of them.
        /// </summary>
        private static string GetRecipeId(Recipe recipe)
        {
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null || recipe.m_item.m_itemData.m_shared == null)
            {
                return null;
            }

            return recipe.m_item.m_itemData.m_shared.m_name;
        }

        private static void CreateBadge(GameObject row)
        {
            if (row == null)
            {
                return;
            }

            Transform existing = row.transform.Find(BadgeName);
            if (existing != null)
            {
                existing.gameObject.SetActive(true);
                return;
            }

            // The badge is attached to the "icon" child if one exists, otherwise to the row
            // itself.
            RectTransform iconRect = row.transform.Find("icon") as RectTransform;
            if (iconRect == null)
            {
                iconRect = row.transform as RectTransform;
            }
            if (iconRect == null)
            {
                return;
            }

            var go = new GameObject(BadgeName, typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(iconRect, false);
            // Anchored at the parent's top-right corner and moved 2 units left and down, in a 20
            // by 24 box.
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(-2f, -2f);
            rect.sizeDelta = new Vector2(20f, 24f);

            var text = go.GetComponent<TextMeshProUGUI>();
            TMP_Text nameText = null;
            Transform nameTransform = row.transform.Find("name");
            if (nameTransform != null)
            {
                nameText = nameTransform.GetComponent<TMP_Text>();
            }
            // Borrows the font of the row's "name" text, with a size of at least 18. A name size
            // of 16 gives 18, and 22 stays 22.
            if (nameText != null)
            {
                text.font = nameText.font;
                text.fontSize = Mathf.Max(18f, nameText.fontSize);
            }
            else
            {
                text.fontSize = 20f;
            }
            text.SetText("!");
            text.color = Gold;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;
            // With raycasting off, the badge does not take clicks meant for the row underneath.
            text.raycastTarget = false;
        }

        /// <summary>
        /// Clears the cached player and set, so the next EnsureLoaded reloads from the player's
        /// custom data.
        /// </summary>
        internal static void Shutdown()
        {
            _loadedPlayer = null;
            Unseen.Clear();
            _log = null;
        }
    }
}

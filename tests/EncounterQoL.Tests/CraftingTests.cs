/*
 * Drives the crafting panel of InventoryGui through simulated Unity input and frame stepping to
 * pin down multi-craft, recipe search, category filters and new-recipe badges. Each test builds
 * its own ObjectDB, local Player, items and recipes through Make, Item and Recipe. It then calls
 * OpenInventory, or a helper built on it, so the GUI exists and Tab has been handled before any UI
 * child is looked up with Find. Results are read back through Listed, which gives recipe names in
 * display order. Dispose destroys everything Make created and restores the ObjectDB that was
 * current before the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace EncounterQoL.Tests
{
    /// <summary>Crafting UI jobs: multi-craft, recipe search, category filters and new-recipe badges.</summary>
    [Collection("Plugin")]
    public sealed class CraftingTests : IDisposable
    {
        /// <summary>
        /// Every GameObject created through Make lands here so Dispose can destroy it; destroying
        /// the GameObject also removes the components added to it.
        /// </summary>
        private readonly List<Object> _made = new List<Object>();
        /// <summary>
        /// Field initializers run before the constructor body, so this captures whatever
        /// ObjectDB.instance was before this test created its own, and Dispose puts it back.
        /// </summary>
        private readonly ObjectDB _previousDb = ObjectDB.instance;
        private readonly ObjectDB _db;
        private readonly Player _player;
        /// <summary>
        /// Stays null until OpenInventory or the badge test creates the GUI, so Find and Listed may
        /// only be called after one of them.
        /// </summary>
        private InventoryGui _gui;

        /// <summary>
        /// Each test gets a fresh database and a fresh local player, because xUnit builds a new
        /// instance of the class per test.
        /// </summary>
        public CraftingTests()
        {
            _db = Make<ObjectDB>("ObjectDB");
            _player = Make<Player>("Player");
            _player.SetLocalPlayer();
        }

        /// <summary>
        /// Teardown order: input is reset first so held keys and axes from one test do not reach
        /// the next, then objects are destroyed, then the global local-player and ObjectDB
        /// references are cleared or restored.
        /// </summary>
        public void Dispose()
        {
            Input.ResetInputAxes();
            foreach (Object made in _made)
            {
                // Unity's overloaded null check skips objects that a test already destroyed, for
                // example a dismantled piece.
                if (made != null)
                {
                    Object.DestroyImmediate(made);
                }
            }
            Player.m_localPlayer = null;
            ObjectDB.instance = _previousDb;
        }

        /// <summary>
        /// Wraps a new named GameObject with one added component and records it in _made; every
        /// scene object in these tests is created this way.
        /// </summary>
        private T Make<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name);
            _made.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Every item gets a stack size of 50 so 10 wood fits in one slot. UpdateRegisters is
        /// called after each add so later lookups by prefab name, such as GetItemPrefab, find the
        /// new item.
        /// </summary>
        private ItemDrop Item(string prefab, string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None)
        {
            ItemDrop drop = Make<ItemDrop>(prefab);
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_skillType = skill;
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            _db.m_items.Add(drop.gameObject);
            _db.UpdateRegisters();
            return drop;
        }

        /// <summary>A recipe for the item costing 2 of the material; known once the material is held.</summary>
        private Recipe Recipe(ItemDrop item, ItemDrop material)
        {
            // Each recipe costs 2 of the material, so with 10 wood held three crafts use 6 and
            // leave 4.
            Recipe recipe = new Recipe { m_item = item };
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = material, m_amount = 2 } };
            _db.m_recipes.Add(recipe);
            return recipe;
        }

        /// <summary>The player picks up 10 wood (which teaches the recipes) and opens the inventory with Tab.</summary>
        private void OpenInventory()
        {
            // Wood is added before the GUI exists, so the recipes are already known when the panel
            // first lists them.
            _player.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "");
            _gui = Make<InventoryGui>("InventoryGui");
            Input.PressKey(KeyCode.Tab);
            // One frame lets the Tab press open the inventory and build the crafting panel and its
            // added controls.
            EngineHost.RunFrames(1);
        }

        /// <summary>Opens the inventory and types the query into the recipe search box.</summary>
        private TMP_InputField Search(string query)
        {
            OpenInventory();
            TMP_InputField search = Find<TMP_InputField>("EncounterRecipeSearch");
            // The field is focused before text is set, because a focused search box is what stops
            // player movement in the tests below.
            search.ActivateInputField();
            search.text = query;
            return search;
        }

        private T Find<T>(string name) where T : Component
        {
            // Inactive children are included, and First throws when no child has that exact name,
            // so a missing control fails the test at the lookup.
            return _gui.GetComponentsInChildren<T>(true).First(c => c.gameObject.name == name);
        }

        private string[] Listed()
        {
            // Names come out in the panel's display order, so tests that compare whole arrays also
            // pin the order.
            return _gui.m_availableRecipes.Select(p => p.Recipe.m_item.m_itemData.m_shared.m_name).ToArray();
        }

        /// <summary>Learns an axe and a club (2 wood each), opens the inventory and sets the amount box to 3.</summary>
        private TMP_InputField OpenWithAmountThree()
        {
            ItemDrop wood = Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material);
            Recipe(Item("AxeIron", "Iron Axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes), wood);
            Recipe(Item("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs), wood);
            OpenInventory();
            // Two increases take the amount from its starting value of 1 to 3; the frame after
            // them lets the input field show the new value.
            Find<Button>("EncounterCraftAmountIncrease").OnPointerClick(null);
            Find<Button>("EncounterCraftAmountIncrease").OnPointerClick(null);
            EngineHost.RunFrames(1);
            return Find<TMP_InputField>("EncounterCraftAmountInput");
        }

        private void LearnAxeAndPickaxe()
        {
            ItemDrop wood = Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material);
            Recipe(Item("AxeIron", "Iron Axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes), wood);
            Recipe(Item("PickaxeAntler", "Pickaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes), wood);
        }

        [Fact]
        public void MultiCraft_CraftWithAmountThreeCraftsThreeTimesCountingDown()
        {
            TMP_InputField box = OpenWithAmountThree();

            // The box text is recorded right after the click, before any frame runs, so the first
            // entry in the list is the starting amount.
            _gui.m_craftButton.OnPointerClick(null);
            List<string> shown = new List<string> { box.text };
            EngineHost.RunFrames(1);
            Button cancel = Find<Button>("EncounterCraftCancelButton");
            bool cancelShown = cancel.gameObject.activeSelf;
            // Over 400 frames only changes in the box text are appended, so the expected list is
            // the countdown itself: 3, then 2, then 1.
            for (int i = 0; i < 400; i++)
            {
                EngineHost.RunFrames(1);
                if (box.text != shown[shown.Count - 1])
                {
                    shown.Add(box.text);
                }
            }

            Assert.Equal(3, _player.GetInventory().CountItems("Iron Axe"));
            // 10 wood minus 3 crafts at 2 each leaves 4.
            Assert.Equal(4, _player.GetInventory().CountItems("Wood"));
            Assert.Equal(new[] { "3", "2", "1" }, shown);
            Assert.True(cancelShown);
            Assert.Equal("Cancel", cancel.GetComponentInChildren<TMP_Text>(true).text);
            // The cancel button's colour is pinned to an exact value, so a change to its styling
            // fails here.
            Assert.Equal(new Color(0.7f, 0.12f, 0.12f, 1f), cancel.GetComponent<Image>().color);
        }

        /// <summary>
        /// Cancelling after one frame must leave no axe. Selecting the club row or switching to a
        /// new station must leave exactly one axe. In no case may a club be crafted, and the amount
        /// box must fall back to "1".
        /// </summary>
        [Theory]
        [InlineData("cancel", 0)]
        [InlineData("recipe", 1)]
        [InlineData("station", 1)]
        public void MultiCraft_CancellingOrChangingRecipeOrStationStopsTheQueue(string change, int crafted)
        {
            TMP_InputField box = OpenWithAmountThree();
            _gui.m_craftButton.OnPointerClick(null);
            EngineHost.RunFrames(1);

            if (change == "cancel")
            {
                Find<Button>("EncounterCraftCancelButton").OnPointerClick(null);
            }
            else if (change == "recipe")
            {
                // Row 1 is the club, because recipes are listed in the order they were added.
                _gui.m_availableRecipes[1].InterfaceElement.GetComponent<Button>().OnPointerClick(null);
            }
            else
            {
                _player.SetCraftingStation(Make<CraftingStation>("Workbench"));
            }
            EngineHost.RunFrames(400);

            Assert.Equal(crafted, _player.GetInventory().CountItems("Iron Axe"));
            Assert.Equal(0, _player.GetInventory().CountItems("Club"));
            Assert.Equal("1", box.text);
        }

        /// <summary>
        /// The rows pin how a typed value is turned into the shown one when the field loses focus:
        /// 42 stays, 0 and non-numeric text become 1, and 150 shows as 15.
        /// </summary>
        [Theory]
        [InlineData("42", "42")]
        [InlineData("0", "1")]
        [InlineData("150", "15")]
        [InlineData("x", "1")]
        public void MultiCraft_TypedAmountIsClampedToOneToNinetyNine(string typed, string shown)
        {
            TMP_InputField box = OpenWithAmountThree();

            box.ActivateInputField();
            box.text = typed;
            box.DeactivateInputField();
            EngineHost.RunFrames(1);

            Assert.Equal(shown, box.text);
        }

        [Theory]
        [InlineData(true, "4")]
        [InlineData(false, "3")]
        public void MultiCraft_MouseWheelChangesAmountOnlyWhileHovered(bool hovered, string shown)
        {
            TMP_InputField box = OpenWithAmountThree();
            if (hovered)
            {
                // The amount panel must carry exactly one pointer-enter handler, because Single
                // throws otherwise; entering it is what allows the wheel to change the amount.
                Find<RectTransform>("EncounterCraftAmountPanel").GetComponents<MonoBehaviour>().OfType<IPointerEnterHandler>().Single().OnPointerEnter(null);
            }

            // One wheel step up raises the amount from 3 to 4, but only while the panel is
            // hovered.
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            EngineHost.RunFrames(1);

            Assert.Equal(shown, box.text);
        }

        [Fact]
        public void RecipeSearch_AxeKeepsIronAxeDropsPickaxeAndPlayerStandsStill()
        {
            LearnAxeAndPickaxe();
            // A PlayerController is needed for held keys to turn into a move direction.
            _player.gameObject.AddComponent<PlayerController>();
            TMP_InputField search = Search("axe");
            Input.SetKey(KeyCode.W, true);
            EngineHost.RunFrames(1);

            Assert.Equal("Search recipes...", ((TMP_Text)search.placeholder).text);
            Assert.Equal(new[] { "Iron Axe" }, Listed());
            // W is held while the search box has focus, yet the move direction stays zero.
            Assert.Equal(Vector3.zero, _player.GetMoveDir());
        }

        /// <summary>
        /// "Pickaxe" contains "axe" and "xe" but not at the start of a word, so "xe" lists nothing
        /// and "axe" lists only Iron Axe. A query of only spaces filters nothing.
        /// </summary>
        [Theory]
        [InlineData("iron", "Iron Axe")]
        [InlineData("AXE", "Iron Axe")]
        [InlineData("pick", "Pickaxe")]
        [InlineData("xe", "")]
        [InlineData("  ", "Iron Axe,Pickaxe")]
        public void RecipeSearch_MatchesTheStartOfAWordIgnoringCase(string query, string listed)
        {
            LearnAxeAndPickaxe();
            Search(query);

            Assert.Equal(listed, string.Join(",", Listed()));
        }

        [Fact]
        public void RecipeSearch_PlayerWalksAgainAfterEnterAndClosingTheInventoryClearsTheSearch()
        {
            LearnAxeAndPickaxe();
            _player.gameObject.AddComponent<PlayerController>();
            TMP_InputField search = Search("axe");

            // After the field loses focus, the same held W must move the player again.
            search.DeactivateInputField();
            Input.SetKey(KeyCode.W, true);
            EngineHost.RunFrames(1);
            Vector3 walking = _player.GetMoveDir();
            // Tab closes the inventory and the second Tab reopens it, and the search text must be
            // empty and both recipes listed again.
            Input.PressKey(KeyCode.Tab);
            EngineHost.RunFrames(1);
            Input.PressKey(KeyCode.Tab);
            EngineHost.RunFrames(1);

            Assert.NotEqual(Vector3.zero, walking);
            Assert.Equal("", search.text);
            Assert.Equal(new[] { "Iron Axe", "Pickaxe" }, Listed());
        }

        [Theory]
        [InlineData("axe", null)]
        [InlineData("", "Tools")]
        public void RecipeSearch_SearchAndCategoryHiddenOnTheUpgradeTabDoNotFilterIt(string query, string category)
        {
            LearnAxeAndPickaxe();
            foreach (string prefab in new[] { "AxeIron", "PickaxeAntler" })
            {
                // A max quality of 2 plus one held copy of each tool makes both recipes eligible
                // for the upgrade tab.
                _db.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality = 2;
                _player.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "");
            }
            Search(query);
            if (category != null)
            {
                // With an empty query the Tools filter alone leaves only the Pickaxe, since only
                // its skill maps to Tools.
                Find<Button>("EncounterRecipeCategory_" + category).OnPointerClick(null);
            }
            string[] crafting = Listed();

            // The upgrade tab, as its tab button opens it.
            _gui.m_inCraftTab = false;
            _gui.UpdateCraftingPanel();
            EngineHost.RunFrames(1);

            // The crafting tab is filtered to one recipe, yet the upgrade tab must list both
            // tools.
            Assert.Single(crafting);
            Assert.Equal(new[] { "Iron Axe", "Pickaxe" }, Listed());
        }

        [Fact]
        public void CategoryFilters_ButtonsPerCategoryToggleWithOr()
        {
            ItemDrop wood = Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material);
            Recipe(Item("AxeIron", "Iron Axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes), wood);
            Recipe(Item("HelmetBronze", "Bronze Helmet", ItemDrop.ItemData.ItemType.Helmet), wood);
            ItemDrop bread = Item("Bread", "Bread", ItemDrop.ItemData.ItemType.Consumable);
            bread.m_itemData.m_shared.m_food = 30f;
            Recipe(bread, wood);
            OpenInventory();
            // Only active buttons are collected, so this shows which category buttons are visible
            // for the three learned recipes.
            string[] shownButtons = _gui.GetComponentsInChildren<Button>()
                .Select(b => b.gameObject.name).Where(n => n.StartsWith("EncounterRecipeCategory_")).ToArray();

            Find<Button>("EncounterRecipeCategory_Axes").OnPointerClick(null);
            string[] axes = Listed();
            Find<Button>("EncounterRecipeCategory_Food").OnPointerClick(null);
            string[] axesOrFood = Listed();
            Find<Button>("EncounterRecipeCategory_Axes").OnPointerClick(null);

            // The sort moves New to the front and keeps the other buttons in UI order, because
            // OrderBy is stable; so Axes, Armor and Food must appear in that order and no other
            // categories may appear.
            Assert.Equal(new[] { "EncounterRecipeCategory_New", "EncounterRecipeCategory_Axes", "EncounterRecipeCategory_Armor", "EncounterRecipeCategory_Food" },
                shownButtons.OrderBy(n => n == "EncounterRecipeCategory_New" ? 0 : 1).ToArray());
            Assert.Equal(new[] { "Iron Axe" }, axes);
            // Active filters combine with OR, so Axes plus Food lists the axe and the bread
            // together; turning Axes off again leaves only Bread.
            Assert.Equal(new[] { "Iron Axe", "Bread" }, axesOrFood);
            Assert.Equal(new[] { "Bread" }, Listed());
        }

        /// <summary>
        /// Category comes from the item. A Blocking shield maps to Shields, a consumable with food
        /// above zero maps to Food and with zero maps to Consumables. A pickaxe-skill weapon or a
        /// torch maps to Tools, a trinket to Utility, and a two-handed weapon with no skill to
        /// Other.
        /// </summary>
        [Theory]
        [InlineData(ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, 0f, "Shields")]
        [InlineData(ItemDrop.ItemData.ItemType.Consumable, Skills.SkillType.None, 20f, "Food")]
        [InlineData(ItemDrop.ItemData.ItemType.Consumable, Skills.SkillType.None, 0f, "Consumables")]
        [InlineData(ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes, 0f, "Tools")]
        [InlineData(ItemDrop.ItemData.ItemType.Torch, Skills.SkillType.None, 0f, "Tools")]
        [InlineData(ItemDrop.ItemData.ItemType.Trinket, Skills.SkillType.None, 0f, "Utility")]
        [InlineData(ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.None, 0f, "Other")]
        public void CategoryFilters_RecipeGetsTheCategoryOfItsItem(ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float food, string category)
        {
            ItemDrop item = Item("Thing", "Thing", type, skill);
            item.m_itemData.m_shared.m_food = food;
            Recipe(item, Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material));
            OpenInventory();

            string[] shown = _gui.GetComponentsInChildren<Button>().Select(b => b.gameObject.name)
                .Where(n => n.StartsWith("EncounterRecipeCategory_")).ToArray();

            // Exactly two buttons must show: New, plus the single category of the single recipe.
            Assert.Equal(new[] { "EncounterRecipeCategory_New", "EncounterRecipeCategory_" + category }, shown);
        }

        [Fact]
        public void CategoryFilters_NewButtonListsOnlyRecipesNotYetLookedAt()
        {
            LearnAxeAndPickaxe();
            OpenInventory();

            // Selecting the Pickaxe row marks it as looked at, so the New filter keeps only the
            // Iron Axe.
            _gui.m_availableRecipes[1].InterfaceElement.GetComponent<Button>().OnPointerClick(null);
            Find<Button>("EncounterRecipeCategory_New").OnPointerClick(null);

            Assert.Equal(new[] { "Iron Axe" }, Listed());
        }

        [Fact]
        public void NewRecipeIndicators_LearnedRecipeShowsBadgeUntilSelected()
        {
            ItemDrop wood = Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material);
            Recipe(Item("AxeIron", "Iron Axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes), wood);
            OpenInventory();
            GameObject row = _gui.m_availableRecipes[0].InterfaceElement;
            TMP_Text badge = row.transform.Find("EncounterNewRecipeBadge").GetComponent<TMP_Text>();
            // This is checked before the click: learning the recipe must already have stored its
            // name in the player's custom data.
            bool storedBefore = _player.m_customData.Values.Any(v => v.Contains("Iron Axe"));

            row.GetComponent<Button>().OnPointerClick(null);

            // The badge reference taken before the click keeps its text and colour, so these
            // checks describe the badge as it was shown.
            Assert.Equal("!", badge.text);
            Assert.Equal(new Color(1f, 0.78f, 0.12f, 1f), badge.color);
            Assert.True(storedBefore);
            // The row is read again from the list, and after selection it must have no badge and
            // the name must be gone from custom data.
            Assert.Null(_gui.m_availableRecipes[0].InterfaceElement.transform.Find("EncounterNewRecipeBadge"));
            Assert.DoesNotContain(_player.m_customData.Values, v => v.Contains("Iron Axe"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NewRecipeIndicators_BadgesFollowTheCharacterNotTheSession(bool sameCharacterData)
        {
            ItemDrop wood = Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material);
            Recipe(Item("AxeIron", "Iron Axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes), wood);
            // Picking up wood teaches _player the axe, so its custom data gains the new-recipe
            // entry that can be copied below.
            _player.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "");
            Player other = Make<Player>("Other");
            // The second player already knows the recipe, so no new entry is created for it by
            // learning; any badge can only come from the copied custom data.
            other.m_knownRecipes.Add("Iron Axe");
            if (sameCharacterData)
            {
                foreach (KeyValuePair<string, string> pair in _player.m_customData)
                {
                    other.m_customData[pair.Key] = pair.Value;
                }
            }
            other.SetLocalPlayer();

            other.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "");
            _gui = Make<InventoryGui>("InventoryGui");
            Input.PressKey(KeyCode.Tab);
            EngineHost.RunFrames(1);

            // A badge appears only when the other character carries the copied custom data.
            Assert.Equal(sameCharacterData, _gui.m_availableRecipes[0].InterfaceElement.transform.Find("EncounterNewRecipeBadge") != null);
        }
    }
}

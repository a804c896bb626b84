// Stand-in for the game's inventory screen (not the real game code): the player and container grids, item dragging, the recipe list and crafting.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_achievementsPanel;
    public RectTransform m_skillsPanel;
    public RectTransform m_trophiesPanel;
    public RectTransform m_textsPanel;
    public RectTransform m_tooltipAnchor;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public bool m_visible;

    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize = 300f;
    public TMP_Text m_recipeDecription;
    public Button m_craftButton;
    public Button m_craftCancelButton;
    public List<RectTransform> m_recipeRequirementList = new List<RectTransform>();
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public List<Recipe> m_tempRecipes = new List<Recipe>();
    public RecipeDataPair m_selectedRecipe;
    public int m_selectedVariant;
    public bool m_inCraftTab = true;

    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public float m_craftTimer = -1f;
    public float m_craftDuration = 2f;
    public bool m_multiCrafting;

    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;

    public bool IsSkillsPanelOpen
    {
        get { return m_skillsPanel != null && m_skillsPanel.gameObject.activeInHierarchy; }
    }

    public bool IsTrophisPanelOpen
    {
        get { return m_trophiesPanel != null && m_trophiesPanel.gameObject.activeInHierarchy; }
    }

    public bool IsTextPanelOpen
    {
        get { return m_textsPanel != null && m_textsPanel.gameObject.activeInHierarchy; }
    }

    public void Awake()
    {
        instance = this;
        if (GetComponent<RectTransform>() == null)
        {
            gameObject.AddComponent<RectTransform>();
        }
        m_player = AddPanel(transform, "Player");
        AddPanel(m_player, "Bkg");
        m_playerGrid = AddPanel(m_player, "PlayerGrid").gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_container = AddPanel(transform, "Container");
        m_containerGrid = AddPanel(m_container, "ContainerGrid").gameObject.AddComponent<InventoryGrid>();
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_crafting = AddPanel(transform, "Crafting");
        m_recipeListRoot = AddPanel(AddPanel(m_crafting, "RecipeList"), "Recipes");
        m_recipeDecription = AddPanel(m_crafting, "Description").gameObject.AddComponent<TextMeshProUGUI>();
        RectTransform craftButton = AddPanel(m_crafting, "CraftButton");
        craftButton.gameObject.AddComponent<Image>();
        m_craftButton = craftButton.gameObject.AddComponent<Button>();
        AddPanel(m_craftButton.transform, "Text").gameObject.AddComponent<TextMeshProUGUI>().text = "Craft";
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_craftCancelButton = AddPanel(m_crafting, "CraftCancelButton").gameObject.AddComponent<Button>();
        m_craftCancelButton.onClick.AddListener(OnCraftCancelPressed);
        m_craftCancelButton.gameObject.SetActive(false);
        for (int i = 0; i < 4; i++)
        {
            RectTransform row = AddPanel(m_crafting, "res_" + i);
            AddPanel(row, "res_icon").gameObject.AddComponent<Image>();
            AddPanel(row, "res_name").gameObject.AddComponent<TextMeshProUGUI>();
            AddPanel(row, "res_amount").gameObject.AddComponent<TextMeshProUGUI>();
            m_recipeRequirementList.Add(row);
        }
        m_dragGo = AddPanel(transform, "DragItem").gameObject;
        m_dragGo.AddComponent<Image>();
        m_dragGo.SetActive(false);
        m_player.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
        m_crafting.gameObject.SetActive(false);
    }

    private static RectTransform AddPanel(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.GetComponent<RectTransform>();
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (m_visible)
            {
                Hide();
            }
            else
            {
                Show(null);
            }
        }
        if (!m_visible)
        {
            return;
        }
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateItemDrag();
        UpdateRecipe(player, Time.deltaTime);
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        m_visible = true;
        m_player.gameObject.SetActive(true);
        m_crafting.gameObject.SetActive(true);
        m_currentContainer = container;
        if (container != null)
        {
            container.SetInUse(true);
        }
        m_container.gameObject.SetActive(container != null);
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (!m_visible)
        {
            return;
        }
        m_visible = false;
        SetupDragItem(null, null, 1);
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
            m_currentContainer = null;
        }
        m_craftTimer = -1f;
        m_player.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
        m_crafting.gameObject.SetActive(false);
    }

    public void UpdateInventory(Player player)
    {
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            m_currentContainer = null;
            m_container.gameObject.SetActive(false);
            return;
        }
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    public void UpdateItemDrag()
    {
        if (m_dragItem != null && (m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem)))
        {
            SetupDragItem(null, null, 1);
        }
        if (m_dragGo.activeSelf)
        {
            m_dragGo.transform.position = Input.mousePosition;
        }
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        m_dragGo.SetActive(item != null);
        m_dragGo.GetComponent<Image>().sprite = item != null ? item.GetIcon() : null;
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
            {
                SetupDragItem(null, null, 1);
            }
            return;
        }
        if (item == null)
        {
            return;
        }
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory from = grid.GetInventory();
            Inventory to = from == player.GetInventory()
                ? (m_currentContainer != null ? m_currentContainer.GetInventory() : null)
                : player.GetInventory();
            if (to != null)
            {
                player.RemoveEquipAction(item);
                player.UnequipItem(item, false);
                to.MoveItemToThis(from, item);
            }
            return;
        }
        SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    public bool InCraftTab()
    {
        return m_inCraftTab;
    }

    public void UpdateCraftingPanel()
    {
        Player player = Player.m_localPlayer;
        m_tempRecipes.Clear();
        player.GetAvailableRecipes(ref m_tempRecipes);
        UpdateRecipeList(m_tempRecipes);
    }

    public void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair pair in m_availableRecipes)
        {
            Destroy(pair.InterfaceElement);
        }
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            if (InCraftTab())
            {
                if (!recipe.m_noCraftOnlyUpgrade)
                {
                    AddRecipeToList(player, recipe, null, player.HaveRequirementItems(recipe, false, 1));
                }
                continue;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                {
                    AddRecipeToList(player, recipe, item, player.HaveRequirementItems(recipe, false, item.m_quality + 1));
                }
            }
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
        int selected = -1;
        for (int i = 0; i < m_availableRecipes.Count; i++)
        {
            if (m_availableRecipes[i].Recipe == m_selectedRecipe.Recipe && m_availableRecipes[i].ItemData == m_selectedRecipe.ItemData)
            {
                selected = i;
            }
        }
        SetRecipe(selected >= 0 ? selected : (m_availableRecipes.Count > 0 ? 0 : -1), false);
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = new GameObject("Recipe " + m_availableRecipes.Count, typeof(RectTransform));
        element.transform.SetParent(m_recipeListRoot, false);
        element.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
        TMP_Text label = element.AddComponent<TextMeshProUGUI>();
        label.text = recipe.m_item.m_itemData.m_shared.m_name + (item != null ? " +" + (item.m_quality + 1) : "");
        label.color = canCraft ? Color.white : Color.grey;
        Button button = element.AddComponent<Button>();
        button.onClick.AddListener(() => OnSelectedRecipe(element));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    public void OnSelectedRecipe(GameObject button)
    {
        SetRecipe(FindSelectedRecipe(button), false);
    }

    public int FindSelectedRecipe(GameObject button)
    {
        for (int i = 0; i < m_availableRecipes.Count; i++)
        {
            if (m_availableRecipes[i].InterfaceElement == button)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The center argument is ignored in this stub, so choosing a recipe only sets the selection
    /// and resets the variant to 0; it never scrolls the recipe list. In the game's own inventory
    /// screen, a true value scrolls the list so the chosen recipe is centred in view.
    /// </summary>
    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default(RecipeDataPair);
        m_selectedVariant = 0;
    }

    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += dt;
            if (m_craftTimer >= m_craftDuration)
            {
                DoCrafting(player);
                m_craftTimer = -1f;
            }
        }
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe != null)
        {
            int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
            m_recipeDecription.text = recipe.m_item.m_itemData.GetTooltip(-1);
            for (int i = 0; i < m_recipeRequirementList.Count; i++)
            {
                Piece.Requirement req = i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
                SetupRequirement(m_recipeRequirementList[i], req, player, true, quality, 1);
            }
            m_craftButton.interactable = m_craftTimer < 0f && player.HaveRequirementItems(recipe, false, quality);
        }
        else
        {
            m_recipeDecription.text = "";
            m_craftButton.interactable = false;
        }
        m_craftCancelButton.gameObject.SetActive(m_craftTimer >= 0f);
    }

    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        Image icon = elementRoot.Find("res_icon").GetComponent<Image>();
        TMP_Text name = elementRoot.Find("res_name").GetComponent<TMP_Text>();
        TMP_Text amountText = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        int amount = req != null && req.m_resItem != null ? req.GetAmount(quality) * craftMultiplier : 0;
        if (amount <= 0)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        string itemName = req.m_resItem.m_itemData.m_shared.m_name;
        icon.sprite = req.m_resItem.m_itemData.GetIcon();
        name.text = itemName;
        amountText.text = amount.ToString();
        int have = player.GetInventory().CountItems(itemName, -1, true);
        amountText.color = have < amount ? Color.red : Color.white;
        return true;
    }

    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe.Recipe == null || m_craftTimer >= 0f)
        {
            return;
        }
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
    }

    public void OnCraftCancelPressed()
    {
        m_craftTimer = -1f;
    }

    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null)
        {
            return;
        }
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!player.HaveRequirementItems(m_craftRecipe, false, quality))
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        if (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem))
        {
            return;
        }
        Vector2i position = new Vector2i(-1, -1);
        if (m_craftUpgradeItem != null)
        {
            position = m_craftUpgradeItem.m_gridPos;
            player.UnequipItem(m_craftUpgradeItem, false);
            inventory.RemoveItem(m_craftUpgradeItem);
        }
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
        {
            int amount = req.GetAmount(quality);
            if (req.m_resItem != null && amount > 0)
            {
                inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, -1, true);
            }
        }
        inventory.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality, m_craftVariant,
            player.GetPlayerID(), player.GetPlayerName(), position, false, false, true);
        UpdateCraftingPanel();
    }

    public bool HaveRepairableItems()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetCurrentCraftingStation() == null)
        {
            return false;
        }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (CanRepair(player, item))
            {
                return true;
            }
        }
        return false;
    }

    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetCurrentCraftingStation() == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (CanRepair(player, item))
            {
                item.m_durability = item.GetMaxDurability();
                player.Message(MessageHud.MessageType.Center, "Repaired " + item.m_shared.m_name);
                return;
            }
        }
    }

    private static bool CanRepair(Player player, ItemDrop.ItemData item)
    {
        if (!item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability())
        {
            return false;
        }
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        CraftingStation station = recipe != null ? recipe.GetRequiredStation(item.m_quality) : null;
        return station != null && station.m_name == player.GetCurrentCraftingStation().m_name;
    }

    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }
}

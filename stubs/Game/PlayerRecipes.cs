// Stand-in for the game's player knowledge (not the real game code): known materials and recipes, and the requirement checks and resource use of crafting and building.
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    /// <summary>
    /// Keeps two name sets, one of seen materials and one of known recipes and pieces;
    /// UpdateKnownRecipesList adds each enabled recipe or piece whose materials with a positive
    /// amount have all been seen, and the Add calls post a message only the first time.
    /// GetAvailableRecipes keeps known recipes that need no station, or a station whose name
    /// matches m_currentStation. The inventory checks and ConsumeResources use the same amount, the
    /// per-quality requirement times the multiplier. HaveRequirements instead compares against
    /// m_amount, needs only one of each item in CanAlmostBuild, and skips the inventory under the
    /// no-cost flag in every mode except IsKnown.
    /// </summary>
    [System.NonSerialized]
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    [System.NonSerialized]
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public CraftingStation m_currentStation;

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        m_knownMaterial.Add(item.m_shared.m_name);
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        if (m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name))
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_newrecipe " + recipe.m_item.m_itemData.m_shared.m_name);
        }
    }

    public void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name))
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_newpiece " + piece.m_name);
        }
    }

    public bool IsRecipeKnown(string name)
    {
        return m_knownRecipes.Contains(name);
    }

    /// <summary>A recipe or piece becomes known once every material it needs has been seen.</summary>
    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance != null)
        {
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe.m_enabled && recipe.m_item != null && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)
                    && HaveRequirementItems(recipe, true, 0))
                {
                    AddKnownRecipe(recipe);
                }
            }
        }
        if (m_buildPieces != null)
        {
            foreach (GameObject prefab in m_buildPieces.m_pieces)
            {
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null && piece.m_enabled && !m_knownRecipes.Contains(piece.m_name) && HaveRequirements(piece, RequirementMode.IsKnown))
                {
                    AddKnownPiece(piece);
                }
            }
        }
    }

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    /// <summary>Known, enabled recipes whose station is the one in use (or that need none).</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (ObjectDB.instance == null)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_item == null || !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name))
            {
                continue;
            }
            if (recipe.m_craftingStation == null || (m_currentStation != null && m_currentStation.m_name == recipe.m_craftingStation.m_name))
            {
                available.Add(recipe);
            }
        }
    }

    /// <summary>With discover set, every material must be known; otherwise the inventory must hold them for the amount asked.</summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (requirement.m_amount > 0 && !m_knownMaterial.Contains(name))
                {
                    return false;
                }
                continue;
            }
            int need = requirement.GetAmount(qualityLevel) * amount;
            if (m_inventory.CountItems(name, -1, true) < need)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>For recipes that take only one of their ingredients: the first one the inventory holds enough of.</summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, int craftMultiplier)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            int need = requirement.GetAmount(qualityLevel) * craftMultiplier;
            if (need > 0 && inventory.CountItems(name, -1, true) >= need)
            {
                amount = need;
                return inventory.GetItem(name, -1, false);
            }
        }
        amount = 0;
        return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
            }
        }
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode != RequirementMode.IsKnown && NoCostCheat())
        {
            return true;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null || requirement.m_amount <= 0)
            {
                continue;
            }
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            switch (mode)
            {
                case RequirementMode.IsKnown:
                    if (!m_knownMaterial.Contains(name))
                    {
                        return false;
                    }
                    break;
                case RequirementMode.CanAlmostBuild:
                    if (!m_inventory.HaveItem(name, true))
                    {
                        return false;
                    }
                    break;
                default:
                    if (m_inventory.CountItems(name, -1, true) < requirement.m_amount)
                    {
                        return false;
                    }
                    break;
            }
        }
        return true;
    }
}

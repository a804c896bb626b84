// Stand-in for the game's crafting recipe (not the real game code): the item it makes, how many, at which station, and from what.
public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality)
    {
        return m_craftingStation;
    }
}

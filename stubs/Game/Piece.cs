// Stand-in for the game's build piece (not the real game code): what a placed object costs, where it may stand, who built it.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceUsage m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public int m_comfort;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public string m_freeBuildKey;
    public long m_creator;
    public bool m_invalidPlacementHighlight;

    protected void Awake()
    {
        s_allPieces.Add(this);
    }

    protected void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    /// <summary>
    /// The creator lives only in this field here, so it is neither synced nor saved with the
    /// object. The game stores it in the piece's ZDO.
    /// </summary>
    public void SetCreator(long uid)
    {
        m_creator = uid;
    }

    public long GetCreator()
    {
        return m_creator;
    }

    public bool IsPlacedByPlayer()
    {
        return m_creator != 0L;
    }

    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem != null && req.m_amount > 0 && req.m_recover)
            {
                ItemDrop drop = Instantiate(req.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                drop.m_itemData.m_stack = req.m_amount;
                drop.Save();
            }
        }
    }

    public string FreeBuildKey()
    {
        return m_freeBuildKey;
    }

    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        m_invalidPlacementHighlight = enabled;
    }

    [Flags]
    public enum PieceUsage
    {
        None = 0,
        Floor = 1,
        Wall = 2,
        Roof = 4
    }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

// Stand-in for the game's build-piece table (not the real game code): the pieces a tool can place and the one selected.
using System.Collections.Generic;
using UnityEngine;

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;

    public GameObject GetSelectedPrefab()
    {
        return m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece] : null;
    }

    public Piece GetSelectedPiece()
    {
        GameObject prefab = GetSelectedPrefab();
        return prefab != null ? prefab.GetComponent<Piece>() : null;
    }
}

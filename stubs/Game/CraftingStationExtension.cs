// Stand-in for the game's station extension (not the real game code): an add-on that raises the level of a nearby crafting station of its kind.
using System.Collections.Generic;
using UnityEngine;

public partial class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    protected void Awake()
    {
        m_allExtensions.Add(this);
    }

    protected void OnDestroy()
    {
        m_allExtensions.Remove(this);
    }
}

// Stand-in for the game's fermenter (not the real game code): one content item that turns into a product after a set time under a roof.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The content is stored in the ZDO as the hash of its prefab name, with the ZNet time it went
/// in; once m_fermentationDuration has passed it is ready (a tap yields m_producedItems products).
/// Without a roof (or when exposed) the timer starts over.
/// </summary>
public partial class Fermenter : MonoBehaviour, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status
    {
        Empty,
        Fermenting,
        Ready
    }

    public string m_name = "Fermenter";
    public ZNetView m_nview;
    public float m_fermentationDuration = 2400f;
    public bool m_hasRoof = true;
    public bool m_exposed;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return;
        }
        float cover;
        bool underRoof;
        Cover.GetCoverForPoint(transform.position, out cover, out underRoof);
        m_hasRoof = underRoof;
        m_exposed = cover < 0.7f;
        if (GetStatus() == Status.Fermenting && (!m_hasRoof || m_exposed))
        {
            m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        }
    }

    public string GetHoverText()
    {
        switch (GetStatus())
        {
            case Status.Ready:
                return m_name + " (Ready)";
            case Status.Fermenting:
                return m_name + " (Fermenting)";
            default:
                return m_name + " (Empty)";
        }
    }

    public string GetHoverName()
    {
        return m_name;
    }

    /// <summary>The hash of the content's prefab name; 0 when empty.</summary>
    public int GetContent()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_content, 0) : 0;
    }

    public ItemConversion GetItemConversion(int content)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name.GetStableHashCode() == content)
            {
                return conversion;
            }
        }
        return null;
    }

    /// <summary>Seconds since the content went in (or the timer last started over); -1 when empty.</summary>
    public double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
        if (start <= 0L || ZNet.instance == null)
        {
            return -1d;
        }
        return (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (GetContent() == 0)
        {
            return Status.Empty;
        }
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }
}

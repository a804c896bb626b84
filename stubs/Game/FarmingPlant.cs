// Stand-in for the game's growing plants and pickable resources (not the real game code).
using System;
using UnityEngine;

/// <summary>
/// A sapling or crop: planted at a ZNet time (s_plantTime); while healthy (right biome,
/// cultivated ground if needed, room to grow) it turns into one of m_grownPrefabs after m_growTime.
/// </summary>
public partial class Plant : MonoBehaviour, Hoverable
{
    /// <summary>Healthy is 0; the others say why the plant does not grow.</summary>
    public enum Status
    {
        Healthy,
        WrongBiome,
        NotCultivated,
        NotEnoughSpace
    }

    public string m_name = "Plant";
    public ZNetView m_nview;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public bool m_needCultivatedGround;
    public float m_growTime = 3000f;
    public float m_growRadius = 0.5f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && ZNet.instance != null
            && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        }
    }

    private void Update()
    {
        SUpdate();
    }

    /// <summary>The owner's growth tick: check health, then grow once the grow time has passed.</summary>
    public void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        double timeSincePlanted = TimeSincePlanted();
        UpdateHealth(timeSincePlanted);
        if (m_status == Status.Healthy && timeSincePlanted > GetGrowTime())
        {
            Grow();
        }
    }

    /// <summary>
    /// Sets m_status. Biome and ground are always checked; the room check starts once the plant
    /// has stood for ten seconds (a fresh plant does not count its neighbours' saplings yet).
    /// </summary>
    public void UpdateHealth(double timeSincePlanted)
    {
        Vector3 position = transform.position;
        Heightmap heightmap = Heightmap.FindHeightmap(position);
        if ((Heightmap.FindBiome(position) & m_biome) == Heightmap.Biome.None)
        {
            m_status = Status.WrongBiome;
        }
        else if (m_needCultivatedGround && (heightmap == null || !heightmap.IsCultivated(position)))
        {
            m_status = Status.NotCultivated;
        }
        else if (timeSincePlanted >= 10.0 && !HaveGrowSpace())
        {
            m_status = Status.NotEnoughSpace;
        }
        else
        {
            m_status = Status.Healthy;
        }
    }

    private bool HaveGrowSpace()
    {
        foreach (Plant other in FindObjectsByType<Plant>(FindObjectsSortMode.None))
        {
            if (other != null && other != this
                && Vector3.Distance(other.transform.position, transform.position) < m_growRadius + other.m_growRadius)
            {
                return false;
            }
        }
        return true;
    }

    public Status GetStatus()
    {
        return m_status;
    }

    public float GetGrowTime()
    {
        return m_growTime;
    }

    /// <summary>Seconds of ZNet time since planting.</summary>
    public double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return 0d;
        }
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L);
        return planted <= 0L ? 0d : (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    private void Grow()
    {
        if (m_grownPrefabs.Length > 0 && m_grownPrefabs[0] != null)
        {
            Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        }
        m_nview.Destroy();
    }

    public string GetHoverText()
    {
        return m_name + (m_status == Status.Healthy ? " (Healthy)" : " (" + m_status + ")");
    }

    public string GetHoverName()
    {
        return m_name;
    }
}

/// <summary>
/// Something picked by hand (berries, a grown crop): drops m_amount of m_itemPrefab. With a
/// respawn time it grows back that many minutes (ZNet time) later; otherwise it is removed.
/// </summary>
public partial class Pickable : MonoBehaviour, Hoverable
{
    public string m_overrideName = "";
    public ZNetView m_nview;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public bool m_picked;
    public bool m_pickedLocal;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);
        }
    }

    private void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return;
        }
        DateTime pickedTime = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L));
        if ((ZNet.instance.GetTime() - pickedTime).TotalMinutes >= m_respawnTimeMinutes)
        {
            SetPicked(false);
        }
    }

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        m_pickedLocal = picked;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_picked, picked);
        if (picked && ZNet.instance != null)
        {
            zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        }
    }

    public bool CanBePicked()
    {
        return !m_picked && m_nview != null && m_nview.IsValid();
    }

    public string GetHoverText()
    {
        return m_picked ? "" : GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick";
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName))
        {
            return m_overrideName;
        }
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : gameObject.name;
    }

    /// <summary>Picks it: drops the items, then waits for the respawn or removes itself.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked())
        {
            return false;
        }
        for (int i = 0; i < m_amount && m_itemPrefab != null; i++)
        {
            Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        }
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f)
        {
            m_nview.Destroy();
        }
        return true;
    }
}

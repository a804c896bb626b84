// Stand-in for the game's beehive and sap extractor (not the real game code): producers that fill up over ZNet time.
using System;
using UnityEngine;

/// <summary>
/// Banks production seconds (s_product) since s_lastTime while in a valid biome with free space;
/// every m_secPerUnit seconds one honey is added, up to m_maxHoney.
/// </summary>
public partial class Beehive : MonoBehaviour, Hoverable
{
    public string m_name = "Beehive";
    public ZNetView m_nview;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_spaceRadius = 1f;
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public GameObject m_beeEffect;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateBees();
    }

    private void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        if (!CheckBiome() || !HaveFreeSpace() || m_secPerUnit <= 0f)
        {
            return;
        }
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + (float)new TimeSpan(Math.Max(0L, now - last)).TotalSeconds;
        int level = GetHoneyLevel();
        while (product >= m_secPerUnit && level < m_maxHoney)
        {
            product -= m_secPerUnit;
            level++;
        }
        zdo.Set(ZDOVars.s_product, level >= m_maxHoney ? 0f : product);
        zdo.Set(ZDOVars.s_level, level);
    }

    public int GetHoneyLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
    }

    public bool CheckBiome()
    {
        return (Heightmap.FindBiome(transform.position) & m_biome) != Heightmap.Biome.None;
    }

    /// <summary>True when no other collider stands within m_spaceRadius of the hive.</summary>
    public bool HaveFreeSpace()
    {
        // This stub looks at every collider in the scene and measures the distance to its
        // transform's position. The game checks free space with a physics overlap query limited to
        // a layer mask.
        foreach (Collider collider in FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (collider != null && !collider.transform.IsChildOf(transform)
                && Vector3.Distance(collider.transform.position, transform.position) < m_spaceRadius)
            {
                return false;
            }
        }
        return true;
    }

    public string GetHoverText()
    {
        return m_name + " (" + GetHoneyLevel() + "/" + m_maxHoney + ")\n[<color=yellow><b>$KEY_Use</b></color>] Extract";
    }

    public string GetHoverName()
    {
        return m_name;
    }

    /// <summary>Drops all the honey next to the hive.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        // No build-permission check is made before extracting. The game's hive refuses extraction
        // inside a ward the player has no access to.
        if (repeat || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        int level = GetHoneyLevel();
        if (level <= 0)
        {
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        if (m_honeyItem != null)
        {
            GameObject honey = Instantiate(m_honeyItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
            honey.GetComponent<ItemDrop>().m_itemData.m_stack = level;
        }
        return true;
    }
}

/// <summary>
/// Sap: banks seconds (s_product) while its root can be drained; every m_secPerUnit seconds it
/// drains one unit from the root into its own level, up to m_maxLevel.
/// </summary>
public partial class SapCollector : MonoBehaviour, Hoverable
{
    public string m_name = "Sap extractor";
    public ZNetView m_nview;
    public ResourceRoot m_root;
    public float m_secPerUnit = 60f;
    public int m_maxLevel = 10;
    public float m_rootSearchRadius = 5f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_root = FindRoot();
    }

    private ResourceRoot FindRoot()
    {
        ResourceRoot closest = null;
        foreach (ResourceRoot root in FindObjectsByType<ResourceRoot>(FindObjectsSortMode.None))
        {
            float distance = Vector3.Distance(root.transform.position, transform.position);
            if (distance <= m_rootSearchRadius && (closest == null || distance < Vector3.Distance(closest.transform.position, transform.position)))
            {
                closest = root;
            }
        }
        return closest;
    }

    private void Update()
    {
        UpdateTick();
    }

    private void UpdateTick()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        if (m_root == null || !m_root.CanDrain(1f) || GetLevel() >= m_maxLevel)
        {
            return;
        }
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + (float)new TimeSpan(Math.Max(0L, now - last)).TotalSeconds;
        if (product > m_secPerUnit)
        {
            product -= m_secPerUnit;
            m_root.Drain(1f);
            zdo.Set(ZDOVars.s_level, GetLevel() + 1);
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    public int GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
    }

    public string GetHoverText()
    {
        return m_name + " (" + GetLevel() + "/" + m_maxLevel + ")";
    }

    public string GetHoverName()
    {
        return m_name;
    }
}

/// <summary>A root holding a limited amount of sap (s_level, starting full).</summary>
public partial class ResourceRoot : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_maxLevel = 100f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_level, m_maxLevel) : m_maxLevel;
    }

    public bool CanDrain(float amount)
    {
        return GetLevel() >= amount;
    }

    public bool Drain(float amount)
    {
        if (!CanDrain(amount))
        {
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, GetLevel() - amount);
        return true;
    }
}

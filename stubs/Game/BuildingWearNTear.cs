// Stand-in for the game's building wear, roof cover, terrain tools and trees (not the real game code).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The health of a built piece (s_health in the ZDO, starting at m_health). Pieces without a roof
/// above them wear in the rain.
/// </summary>
public partial class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public float m_lastRepair = -1000f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateWear(Time.deltaTime);
    }

    /// <summary>
    /// Rain wear: a piece outside (no roof over it) while it rains loses 5 health points per 100
    /// seconds.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        bool exposed = false;
        float damagePer100s = 0f;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        exposed = m_noRoofWear && IsWet();
        if (exposed)
        {
            damagePer100s += 5f;
        }
        if (damagePer100s > 0f)
        {
            ApplyDamage(damagePer100s * time / 100f);
        }
    }

    private bool IsWet()
    {
        if (EnvMan.instance == null || !EnvMan.instance.IsWet())
        {
            return false;
        }
        float cover;
        bool underRoof;
        Cover.GetCoverForPoint(transform.position, out cover, out underRoof);
        return !underRoof;
    }

    private void ApplyDamage(float damage)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_health, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_health, m_health) - damage));
    }

    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid() || m_health <= 0f)
        {
            return 1f;
        }
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }

    /// <summary>Restores full health; false when the piece was not damaged.</summary>
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealthPercentage() >= 1f)
        {
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        m_lastRepair = Time.time;
        return true;
    }
}

/// <summary>How sheltered a point is: rays cast up and up-sideways that hit something count as cover.</summary>
public static partial class Cover
{
    private static readonly Vector3[] s_rays =
    {
        Vector3.up,
        new Vector3(1f, 1f, 0f).normalized,
        new Vector3(-1f, 1f, 0f).normalized,
        new Vector3(0f, 1f, 1f).normalized,
        new Vector3(0f, 1f, -1f).normalized
    };

    /// <summary>coverPercentage: the share of rays blocked; underRoof: the straight-up ray is blocked.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        Vector3 origin = startPos + Vector3.up * offset;
        int blocked = 0;
        underRoof = false;
        for (int i = 0; i < s_rays.Length; i++)
        {
            RaycastHit hit;
            if (Physics.Raycast(origin, s_rays[i], out hit, 30f, -1))
            {
                blocked++;
                if (i == 0)
                {
                    underRoof = true;
                }
            }
        }
        coverPercentage = (float)blocked / s_rays.Length;
    }
}

/// <summary>A terrain tool's effect (level, raise, smooth, paint) and its radii.</summary>
public partial class TerrainOp : MonoBehaviour
{
    /// <summary>While set (by placement code), placing a terrain tool changes nothing.</summary>
    public static bool m_forceDisableTerrainOps;

    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared;
        public float m_paintRadius = 2f;
    }

    public Settings m_settings = new Settings();
}

/// <summary>A standing tree; when felled it leaves its stump (m_stubPrefab) at once.</summary>
public partial class TreeBase : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Spawns the stump and the falling log, then removes the tree.</summary>
    public void SpawnLog(Vector3 hitDir)
    {
        if (m_stubPrefab != null)
        {
            Instantiate(m_stubPrefab, transform.position, transform.rotation);
        }
        if (m_logPrefab != null)
        {
            Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
    }
}

/// <summary>A fixed hover text (stumps, signs without a writer).</summary>
public partial class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverText()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_text) : m_text;
    }

    public string GetHoverName()
    {
        return GetHoverText();
    }
}

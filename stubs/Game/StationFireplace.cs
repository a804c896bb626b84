// Stand-in for the game's fireplaces, campfires and lights (not the real game code): fuel that burns down over time.
using System;
using UnityEngine;

/// <summary>
/// Fuel (in the ZDO) burns one unit per m_secPerFuel seconds of ZNet time while the fire is on
/// (s_state 1), not blocked, not wet and not under water. Infinite-fuel fires never burn down.
/// </summary>
public partial class Fireplace : MonoBehaviour, Hoverable
{
    public string m_name = "Fire";
    public ZNetView m_nview;
    public Piece m_piece;
    public SmokeSpawner m_smokeSpawner;
    public GameObject m_enabledObject;
    public float m_startFuel = 1f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_checkWaterLevel;
    public WaterVolume m_previousWaterVolume;
    public bool m_blocked;
    public bool m_wet;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()
            && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
    }

    private void Update()
    {
        UpdateFireplace();
    }

    /// <summary>The owner burns the fuel for the ZNet time passed since the last update; everyone updates the flame.</summary>
    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_blocked = m_smokeSpawner != null && m_smokeSpawner.IsBlocked();
        if (m_nview.IsOwner() && ZNet.instance != null)
        {
            ZDO zdo = m_nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(ZDOVars.s_lastTime, now);
            zdo.Set(ZDOVars.s_lastTime, now);
            double seconds = new TimeSpan(Math.Max(0L, now - last)).TotalSeconds;
            if (IsBurning() && !m_infiniteFuel && m_secPerFuel > 0f)
            {
                float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f) - (float)(seconds / m_secPerFuel);
                zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel));
            }
        }
        if (m_enabledObject != null)
        {
            m_enabledObject.SetActive(IsBurning());
        }
    }

    public bool IsBurning()
    {
        if (m_nview == null || !m_nview.IsValid() || m_blocked || m_wet)
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_state, 1) != 1)
        {
            return false;
        }
        if (m_checkWaterLevel)
        {
            Vector3 position = m_enabledObject != null ? m_enabledObject.transform.position : transform.position;
            if (Floating.IsUnderWater(position, ref m_previousWaterVolume))
            {
                return false;
            }
        }
        return m_infiniteFuel || zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f;
    }

    public string GetHoverText()
    {
        float fuel = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        string text = m_infiniteFuel ? m_name : m_name + " (" + Mathf.CeilToInt(fuel) + "/" + m_maxFuel + ")";
        return text;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}

/// <summary>Releases a fire's smoke; blocked when something solid sits right above it.</summary>
public partial class SmokeSpawner : MonoBehaviour
{
    public float m_testDistance = 0.5f;

    public bool IsBlocked()
    {
        RaycastHit hit;
        return Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.up, out hit, m_testDistance, -1);
    }
}

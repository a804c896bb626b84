// Stand-in for small game helpers and world objects (not the real game code): ZDO keys, hashes, global keys, wards, effects, cursor, misc.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A string hash that is the same on every run and every machine (FNV-1a).</summary>
public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            for (int i = 0; i < str.Length; i++)
            {
                hash ^= str[i];
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}

/// <summary>The ZDO keys the game's objects share, as stable hashes of their names.</summary>
public static partial class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_spawnOre = "spawnOre".GetStableHashCode();
    public static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
    public static readonly int s_drops = "drops".GetStableHashCode();
}

/// <summary>World settings stored as global keys.</summary>
public enum GlobalKeys
{
    NoMap,
    KeepInventory,
    NoBones,
    NoTrinkets
}

/// <summary>An object that shows a text when the crosshair is on it.</summary>
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

/// <summary>A list of prefabs spawned together as one effect.</summary>
[Serializable]
public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns every enabled prefab (of the given variant, if one is given) at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
            {
                continue;
            }
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)
            {
                continue;
            }
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null)
            {
                instance.transform.SetParent(baseParent, true);
            }
            instance.transform.localScale = instance.transform.localScale * scale;
            created.Add(instance);
        }
        return created.ToArray();
    }
}

/// <summary>A ward: inside its radius only its creator and the permitted players have access.</summary>
public partial class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_creator;
    public List<long> m_permitted = new List<long>();
    public float m_lastFlashTime = -1f;

    private void Awake()
    {
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool IsInside(Vector3 point, float radius)
    {
        return Vector3.Distance(transform.position, point) < m_radius + radius;
    }

    public bool HaveLocalAccess()
    {
        if (Player.m_localPlayer == null)
        {
            return false;
        }
        long id = Player.m_localPlayer.GetPlayerID();
        return id == m_creator || m_permitted.Contains(id);
    }

    /// <summary>
    /// False when the point lies in an active ward the local player has no access to (with
    /// wardCheck, switched-off wards count too). With flash, the denying ward records the flash.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || (!area.m_enabled && !wardCheck) || !area.IsInside(point, radius))
            {
                continue;
            }
            if (!area.HaveLocalAccess())
            {
                if (flash)
                {
                    area.m_lastFlashTime = Time.time;
                }
                return false;
            }
        }
        return true;
    }
}

/// <summary>Which downloadable content is installed.</summary>
public partial class DLCMan : MonoBehaviour
{
    public static DLCMan instance;

    public List<string> m_installedDLCs = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsDLCInstalled(string name)
    {
        return string.IsNullOrEmpty(name) || m_installedDLCs.Contains(name);
    }
}

/// <summary>Where the special biomes lie: beyond the world's far south and far north edges.</summary>
public static partial class WorldGenerator
{
    public const float SpecialBiomeEdge = 8000f;

    public static bool IsAshlands(float x, float z)
    {
        return z < -SpecialBiomeEdge;
    }

    public static bool IsDeepnorth(float x, float z)
    {
        return z > SpecialBiomeEdge;
    }
}

/// <summary>The game's wrapper of the mouse cursor state.</summary>
public static partial class ZCursor
{
    public static CursorLockMode LockState
    {
        get { return Cursor.lockState; }
        set { Cursor.lockState = value; }
    }

    public static void Show()
    {
        Cursor.visible = true;
    }

    public static void Hide()
    {
        Cursor.visible = false;
    }
}

/// <summary>Writes the object's transform into its ZDO.</summary>
public partial class ZSyncTransform : MonoBehaviour
{
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SyncNow()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
    }
}

/// <summary>The full-screen text reader (signs, lore).</summary>
public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;

    public GameObject m_root;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsVisible()
    {
        return m_root != null && m_root.activeSelf;
    }
}

/// <summary>Lets a UI button be pressed with a gamepad button.</summary>
public partial class UIGamePad : MonoBehaviour
{
}

/// <summary>A body of water: its surface height.</summary>
public partial class WaterVolume : MonoBehaviour
{
    public float m_surfaceLevel;

    /// <summary>The surface height at the point; this water has no waves, so waveFactor changes nothing.</summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        return m_surfaceLevel;
    }
}

/// <summary>Recipes and pieces that are only available in their season.</summary>
[Serializable]
public partial class SeasonalItemGroup
{
    public List<Recipe> Recipes = new List<Recipe>();
    public List<GameObject> Pieces = new List<GameObject>();
}

/// <summary>A light that pushes the mist away within its force field's range.</summary>
public partial class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;

    private void Awake()
    {
        m_forceField = GetComponentInChildren<ParticleSystemForceField>();
    }
}

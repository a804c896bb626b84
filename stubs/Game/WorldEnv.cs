// Stand-in for the game's world, weather and map (not the real game code): day clock, environments, terrain patches, world keys, minimap.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>A weather environment and its fog densities for the four parts of the day.</summary>
public partial class EnvSetup
{
    public string m_name = "";
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityMorning = 0.01f;
    public float m_fogDensityDay = 0.01f;
    public float m_fogDensityEvening = 0.01f;
    public GameObject m_envObject;
    public GameObject[] m_psystems = new GameObject[0];
    public bool m_isWet;
}

/// <summary>One environment a biome may have, with its weight in the random pick.</summary>
public partial class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

/// <summary>The environments of one biome.</summary>
public partial class BiomeSector
{
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>
/// The day clock and weather. The world time comes from ZNet; each environment period of
/// m_environmentDuration seconds picks one of the current biome's environments by weight, with
/// Random seeded by the period number.
/// </summary>
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeSector> m_biomes = new List<BiomeSector>();
    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 20L;
    public long m_windPeriodDuration = 10L;
    public string m_forceEnv = "";
    public BiomeSector m_currentBiome;
    public EnvSetup m_currentEnv;
    public EnvSetup m_nextEnv;
    public long m_environmentPeriod = -1L;
    public double m_totalSeconds;
    public float m_smoothDayFraction;
    public float m_fogDensity;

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

    private void Update()
    {
        if (ZNet.instance == null)
        {
            return;
        }
        m_totalSeconds = ZNet.instance.GetTimeSeconds();
        m_smoothDayFraction = GetDayFraction();
        if (Player.m_localPlayer != null)
        {
            Heightmap.Biome biome = Heightmap.FindBiome(Player.m_localPlayer.transform.position);
            m_currentBiome = m_biomes.Find(sector => sector.m_biome == biome) ?? m_currentBiome;
        }
        UpdateEnvironment(m_totalSeconds, Time.deltaTime);
    }

    private void UpdateEnvironment(double sec, float dt)
    {
        if (!string.IsNullOrEmpty(m_forceEnv))
        {
            EnvSetup forced = GetEnv(m_forceEnv);
            if (forced != null)
            {
                SetEnv(forced, 1f, 0f, 0f, 0f, dt);
                return;
            }
        }
        long period = (long)(sec / m_environmentDuration);
        if (period != m_environmentPeriod && m_currentBiome != null)
        {
            m_environmentPeriod = period;
            Random.State state = Random.state;
            Random.InitState((int)period);
            m_nextEnv = SelectWeightedEnvironment(GetAvailableEnvironments(m_currentBiome));
            Random.state = state;
        }
        if (m_nextEnv != null)
        {
            EnvSetup next = m_nextEnv;
            m_nextEnv = null;
            m_currentEnv = next;
        }
        if (m_currentEnv != null)
        {
            float fraction = GetDayFraction();
            SetEnv(m_currentEnv, fraction >= 0.25f && fraction < 0.75f ? 1f : 0f, fraction >= 0.75f || fraction < 0.2f ? 1f : 0f,
                fraction >= 0.2f && fraction < 0.25f ? 1f : 0f, fraction >= 0.7f && fraction < 0.75f ? 1f : 0f, dt);
        }
    }

    /// <summary>Applies the environment: its fog density, blended by the parts of the day.</summary>
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_currentEnv = env;
        float total = dayInt + nightInt + morningInt + eveningInt;
        m_fogDensity = total <= 0f ? env.m_fogDensityDay :
            (env.m_fogDensityDay * dayInt + env.m_fogDensityNight * nightInt + env.m_fogDensityMorning * morningInt + env.m_fogDensityEvening * eveningInt) / total;
    }

    public bool IsWet()
    {
        return m_currentEnv != null && m_currentEnv.m_isWet;
    }

    public float GetDayFraction()
    {
        return (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);
    }

    public int GetDay(double time)
    {
        return (int)(time / m_dayLengthSec);
    }

    public int GetCurrentDay()
    {
        return GetDay(m_totalSeconds);
    }

    public static bool IsDaylight()
    {
        if (instance == null)
        {
            return true;
        }
        float fraction = instance.GetDayFraction();
        return fraction >= 0.25f && fraction < 0.75f;
    }

    /// <summary>Moves the world clock on to the next morning.</summary>
    public void SkipToMorning()
    {
        double morning = (GetDay(m_totalSeconds) + 1) * (double)m_dayLengthSec + m_dayLengthSec * 0.25;
        ZNet.instance.m_netTime = morning;
        m_totalSeconds = morning;
    }

    public EnvSetup GetEnv(string name)
    {
        return m_environments.Find(env => env.m_name == name);
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome)
    {
        return biome.m_environments.FindAll(entry => entry.m_env != null);
    }

    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry entry in environments)
        {
            total += entry.m_weight;
        }
        float pick = Random.Range(0f, total);
        foreach (EnvEntry entry in environments)
        {
            pick -= entry.m_weight;
            if (pick <= 0f)
            {
                return entry.m_env;
            }
        }
        return environments.Count > 0 ? environments[environments.Count - 1].m_env : null;
    }

    /// <summary>Adds one octave of wind, drawn from Random seeded by the octave's time slot.</summary>
    public void AddWindOctave(long timeSec, int octave, ref float angle, ref float intensity)
    {
        long slot = timeSec / Mathf.Max(1, (int)(m_windPeriodDuration / octave));
        Random.InitState((int)slot);
        angle += Random.value * 2f * Mathf.PI / octave;
        intensity += (Random.value - 0.5f) / octave;
    }
}

/// <summary>
/// A square patch of flat terrain of one biome, m_width metres wide, centred on its transform. Each
/// one-metre cell may be cultivated.
/// </summary>
public partial class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public Biome m_biome = Biome.Meadows;
    public bool[] m_cultivated;

    private void Awake()
    {
        m_cultivated = new bool[m_width * m_width];
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    private int CellIndex(Vector3 point)
    {
        Vector3 local = point - transform.position;
        int x = Mathf.FloorToInt(local.x + m_width / 2f);
        int z = Mathf.FloorToInt(local.z + m_width / 2f);
        return x >= 0 && z >= 0 && x < m_width && z < m_width ? z * m_width + x : -1;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap != null && heightmap.CellIndex(point) >= 0)
            {
                return heightmap;
            }
        }
        return null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        return heightmap != null ? heightmap.m_biome : Biome.None;
    }

    public float GetHeight(Vector3 point)
    {
        // The point is ignored here: every spot on the patch gets the height of the patch's
        // transform. The game's terrain, by contrast, varies in height from point to point.
        return transform.position.y;
    }

    public bool IsCultivated(Vector3 point)
    {
        int index = CellIndex(point);
        return index >= 0 && index < m_cultivated.Length && m_cultivated[index];
    }
}

/// <summary>World-wide state: the global keys set in this world and the ground height.</summary>
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();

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

    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeysEnums.Contains(key);
    }

    public float GetGroundHeight(Vector3 p)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        return heightmap != null ? heightmap.GetHeight(p) : 0f;
    }
}

/// <summary>
/// The map: a grid of explored cells (m_textureSize square, m_pixelSize metres each, centred on the
/// world origin) and pins. The shared map data is: version 3, cell count, one bool per cell, pin
/// count, then per pin owner, name, position, type, checked, author.
/// </summary>
public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
    }

    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot;
    public TMP_Text m_biomeNameSmall;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public BitArray m_explored;
    public List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
        }
    }

    /// <summary>Marks every cell within radius of p as explored.</summary>
    public void Explore(Vector3 p, float radius)
    {
        int cells = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.FloorToInt(p.x / m_pixelSize) + m_textureSize / 2;
        int cy = Mathf.FloorToInt(p.z / m_pixelSize) + m_textureSize / 2;
        for (int y = cy - cells; y <= cy + cells; y++)
        {
            for (int x = cx - cells; x <= cx + cells; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize)
                {
                    continue;
                }
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= cells * cells)
                {
                    m_explored[y * m_textureSize + x] = true;
                }
            }
        }
    }

    private static long LocalPlayerID()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
    }

    /// <summary>This map's explored cells (or-ed with oldMapData's when given) and pins.</summary>
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        BitArray explored = new BitArray(m_explored);
        if (oldMapData != null)
        {
            ZPackage old = new ZPackage(oldMapData);
            old.ReadInt();
            int count = old.ReadInt();
            for (int i = 0; i < count && i < explored.Length; i++)
            {
                explored[i] = explored[i] || old.ReadBool();
            }
        }
        ZPackage package = new ZPackage();
        package.Write(3);
        package.Write(explored.Length);
        for (int i = 0; i < explored.Length; i++)
        {
            package.Write(explored[i]);
        }
        package.Write(m_pins.Count);
        foreach (PinData pin in m_pins)
        {
            package.Write(pin.m_ownerID != 0L ? pin.m_ownerID : LocalPlayerID());
            package.Write(pin.m_name);
            package.Write(pin.m_pos);
            package.Write((int)pin.m_type);
            package.Write(pin.m_checked);
            package.Write(pin.m_author);
        }
        return package.GetArray();
    }

    /// <summary>
    /// Ors the explored cells into this map and replaces the shared pins (those of other owners)
    /// by the package's. Returns whether anything changed.
    /// </summary>
    public bool AddSharedMapData(byte[] dataArray)
    {
        ZPackage package = new ZPackage(dataArray);
        if (package.ReadInt() != 3)
        {
            return false;
        }
        bool changed = false;
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
        {
            bool explored = package.ReadBool();
            if (explored && i < m_explored.Length && !m_explored[i])
            {
                m_explored[i] = true;
                changed = true;
            }
        }
        long self = LocalPlayerID();
        changed |= m_pins.RemoveAll(pin => pin.m_ownerID != 0L && pin.m_ownerID != self) > 0;
        int pins = package.ReadInt();
        for (int i = 0; i < pins; i++)
        {
            PinData pin = new PinData();
            pin.m_ownerID = package.ReadLong();
            pin.m_name = package.ReadString();
            pin.m_pos = package.ReadVector3();
            pin.m_type = (PinType)package.ReadInt();
            pin.m_checked = package.ReadBool();
            pin.m_author = package.ReadString();
            if (pin.m_ownerID != self)
            {
                m_pins.Add(pin);
                changed = true;
            }
        }
        return changed;
    }
}

/// <summary>
/// The cartography table: its write switch stores the user's map on the table, its read switch
/// adds the table's map to the user's.
/// </summary>
public partial class MapTable : MonoBehaviour
{
    private const string DataKey = "data";

    public Switch m_readSwitch;
    public Switch m_writeSwitch;

    private ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_readSwitch.m_onUse = OnRead;
        m_writeSwitch.m_onUse = OnWrite;
    }

    private bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || Minimap.instance == null)
        {
            return false;
        }
        byte[] data = m_nview.GetZDO().GetByteArray(DataKey);
        if (data == null)
        {
            return false;
        }
        Minimap.instance.AddSharedMapData(Utils.Decompress(data));
        return true;
    }

    private bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || Minimap.instance == null)
        {
            return false;
        }
        byte[] old = m_nview.GetZDO().GetByteArray(DataKey);
        byte[] data = Minimap.instance.GetSharedMapData(old != null ? Utils.Decompress(old) : null);
        m_nview.GetZDO().Set(DataKey, Utils.Compress(data));
        return true;
    }
}

// Stand-in for the game's networked objects (not the real game code): ZDO store, views, prefab scene, packages.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>Id of a networked object: the session that created it and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0U;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID && Equals((ZDOID)obj);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ ID.GetHashCode();
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public partial class ZDOExtraData
{
    public enum ConnectionType
    {
        None = 0,
        Portal = 1,
        SyncTransform = 2,
        Target = 3
    }
}

/// <summary>
/// The networked data of one object: values by key hash (string keys are hashed), owner,
/// position, rotation, prefab and connections to other ZDOs.
/// </summary>
public partial class ZDO
{
    public ZDOID m_uid;

    /// <summary>
    /// All values share this one table keyed by hash, so setting a float under a hash replaces an
    /// int, string or other value stored under it. The game keeps a separate table for each value
    /// type, where the same hash can hold one value of each type.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    private static int Hash(string name)
    {
        return name.GetStableHashCode();
    }

    private T Get<T>(int hash, T defaultValue)
    {
        object value;
        return m_values.TryGetValue(hash, out value) && value is T ? (T)value : defaultValue;
    }

    /// <summary>
    /// Values are stored without raising the ZDO's data revision. The game counts each change that
    /// way so the changed ZDO is sent to peers.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        m_values[hash] = value;
    }

    public void Set(string name, int value)
    {
        Set(Hash(name), value);
    }

    public void Set(int hash, long value)
    {
        m_values[hash] = value;
    }

    public void Set(string name, long value)
    {
        Set(Hash(name), value);
    }

    public void Set(int hash, float value)
    {
        m_values[hash] = value;
    }

    public void Set(string name, float value)
    {
        Set(Hash(name), value);
    }

    public void Set(int hash, bool value)
    {
        m_values[hash] = value ? 1 : 0;
    }

    public void Set(string name, bool value)
    {
        Set(Hash(name), value);
    }

    public void Set(int hash, string value)
    {
        m_values[hash] = value;
    }

    public void Set(string name, string value)
    {
        Set(Hash(name), value);
    }

    public void Set(string name, ZDOID id)
    {
        m_values[Hash(name)] = id;
    }

    public void Set(string name, byte[] bytes)
    {
        m_values[Hash(name)] = bytes;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return Get(hash, defaultValue);
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return GetInt(Hash(name), defaultValue);
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return Get(hash, defaultValue);
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return GetLong(Hash(name), defaultValue);
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return Get(hash, defaultValue);
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(Hash(name), defaultValue);
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        return Get(hash, defaultValue ? 1 : 0) != 0;
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return Get(hash, defaultValue);
    }

    public string GetString(string name, string defaultValue = "")
    {
        return GetString(Hash(name), defaultValue);
    }

    public byte[] GetByteArray(string name)
    {
        return Get<byte[]>(Hash(name), null);
    }

    public ZDOID GetZDOID(string name)
    {
        return Get(Hash(name), ZDOID.None);
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        ZDOID id;
        return m_connections.TryGetValue(type, out id) ? id : ZDOID.None;
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone())
        {
            m_connections.Remove(type);
        }
        else
        {
            m_connections[type] = target;
        }
    }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
    }

    public bool IsValid()
    {
        return ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    }
}

/// <summary>Every ZDO of the session by id, and the session id of this process.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;

    /// <summary>
    /// The session id starts at a fixed 1 here. The game generates a random uid for its session
    /// when ZDOMan is created.
    /// </summary>
    private static long m_sessionID = 1L;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> m_portalObjects = new List<ZDO>();
    private uint m_nextUid = 1U;

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID()
    {
        return m_sessionID;
    }

    /// <summary>The host gives this process another uid (before objects are created).</summary>
    public static void SetSessionID(long uid)
    {
        m_sessionID = uid;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return !id.IsNone() && m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        m_portalObjects.Remove(zdo);
    }

    public void AddPortal(ZDO zdo)
    {
        if (!m_portalObjects.Contains(zdo))
        {
            m_portalObjects.Add(zdo);
        }
    }

    public List<ZDO> GetPortalList()
    {
        return new List<ZDO>(m_portalObjects);
    }

    /// <summary>All peers share this process's ZDOs, so there is nothing to send.</summary>
    public void ForceSendZDO(ZDOID id)
    {
    }
}

/// <summary>Binds a GameObject to its ZDO and carries the object's RPCs.</summary>
public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    public ZDO m_zdo;

    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        // A fresh ZDO is always made here. In the game, an object spawned for an existing ZDO is
        // bound to that ZDO instead of creating a new one.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public bool HasOwner()
    {
        return IsValid() && m_zdo.HasOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    /// <summary>
    /// Only the transform is scaled here. The game also writes the scale into the ZDO so other
    /// peers and later loads see it.
    /// </summary>
    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, p) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, p) => f(sender, ZRoutedRpc.Arg<T>(p[0]));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name] = (sender, p) => f(sender, ZRoutedRpc.Arg<T>(p[0]), ZRoutedRpc.Arg<U>(p[1]));
    }

    /// <summary>Sends the call to the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid())
        {
            InvokeRPC(m_zdo.GetOwner(), method, parameters);
        }
    }

    /// <summary>
    /// Every copy of the object lives in this process, so a call to everybody (0) or to this
    /// process's uid runs the handler here at once with this process as sender; a call to another
    /// uid is delivered to that peer in the next frame (see ZRoutedRpc.Deliver).
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (!IsValid())
        {
            return;
        }
        if (targetID == 0L || targetID == self)
        {
            HandleRPC(self, method, parameters);
        }
        else if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Post(targetID, () => HandleRPC(self, method, ZRoutedRpc.Received(parameters)));
        }
    }

    /// <summary>Runs the object's handler for method as a call from sender, while the object is still in the world.</summary>
    private void HandleRPC(long sender, string method, object[] parameters)
    {
        Action<long, object[]> handler;
        if (this != null && IsValid() && m_functions.TryGetValue(method, out handler))
        {
            handler(sender, parameters);
        }
    }

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy()
    {
        if (m_zdo != null && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>The prefabs networked objects are spawned from, by name and by name hash.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }

    public int GetPrefabHash(GameObject go)
    {
        return Utils.GetPrefabName(go).GetStableHashCode();
    }

    /// <summary>Every area of the one-process world is loaded.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        // The game answers this by checking whether the zone around the point is loaded and its
        // objects are created.
        return true;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null)
        {
            view.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(go);
        }
    }
}

/// <summary>A byte buffer that values are written to and read back from in the same order.</summary>
public partial class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data)
        : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void Write(int data)
    {
        m_writer.Write(data);
    }

    public void Write(long data)
    {
        m_writer.Write(data);
    }

    public void Write(float data)
    {
        m_writer.Write(data);
    }

    public void Write(bool data)
    {
        m_writer.Write(data);
    }

    public void Write(string data)
    {
        m_writer.Write(data ?? "");
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public long ReadLong()
    {
        return m_reader.ReadInt64();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public bool ReadBool()
    {
        return m_reader.ReadBoolean();
    }

    public string ReadString()
    {
        return m_reader.ReadString();
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public ZDOID ReadZDOID()
    {
        long userID = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(userID, id);
    }
}

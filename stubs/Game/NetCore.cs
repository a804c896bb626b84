// Stand-in for the game's network session (not the real game code): one process, other peers are uids.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The network session. Everything runs in one process: the host says whether this process is
/// the server, and other players are represented by peers (uid, character ZDO) and Player objects.
/// </summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer = true;
    public bool m_isDedicated;
    public double m_netTime;
    public Vector3 m_referencePosition;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null)
        {
            new ZDOMan();
        }
        if (ZRoutedRpc.instance == null)
        {
            new ZRoutedRpc();
        }
    }

    private void Update()
    {
        UpdateNetTime(Time.deltaTime);
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Deliver(this);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    /// <summary>The server advances the world clock while players are connected.</summary>
    public void UpdateNetTime(float dt)
    {
        if (IsServer() && GetNrOfPlayers() > 0)
        {
            m_netTime += dt;
        }
    }

    public static long GetUID()
    {
        return ZDOMan.GetSessionID();
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    /// <summary>Connected peers, plus this process's own player unless it is a dedicated server.</summary>
    public int GetNrOfPlayers()
    {
        return m_peers.Count + (m_isDedicated ? 0 : 1);
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid)
            {
                return peer;
            }
        }
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer)
        {
            return null;
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_server)
            {
                return peer;
            }
        }
        return null;
    }

    /// <summary>The character ZDOs of every player in the world.</summary>
    public List<ZDO> GetAllCharacterZDOS()
    {
        List<ZDO> result = new List<ZDO>();
        foreach (Player player in Player.GetAllPlayers())
        {
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
            {
                result.Add(view.GetZDO());
            }
        }
        return result;
    }

    public DateTime GetTime()
    {
        return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public void SetReferencePosition(Vector3 pos)
    {
        m_referencePosition = pos;
    }
}

/// <summary>Another process in the session, known by its uid and the ZDO of its character.</summary>
public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public bool m_server;

    public ZNetPeer(long uid, string playerName, bool server)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_server = server;
    }
}

/// <summary>
/// Routed calls by method name. All peers share this process, so a call addressed to everybody
/// or to this process's uid runs the handlers registered here at once with the sender's uid. A call
/// addressed to another peer (a routed call or an object's call) waits until ZNet's next frame
/// delivers it as that peer. Routed calls addressed to another uid are also kept in m_sent.
/// </summary>
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    public readonly List<RoutedRPCData> m_sent = new List<RoutedRPCData>();
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    private List<(long target, Action handle)> m_pending = new List<(long target, Action handle)>();
    // This process's uid while it delivers calls as other peers and is the server itself, else 0.
    private long m_deliveringServerUid;

    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public string m_methodName;
        public object[] m_parameters;
    }

    public ZRoutedRpc()
    {
        instance = this;
    }

    /// <summary>An argument as the handler's parameter type, as it would be read off the wire.</summary>
    internal static T Arg<T>(object value)
    {
        return value is T || value == null ? (T)value : (T)Convert.ChangeType(value, typeof(T));
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, p) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, p) => f(sender, Arg<T>(p[0]));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name] = (sender, p) => f(sender, Arg<T>(p[0]), Arg<U>(p[1]));
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name] = (sender, p) => f(sender, Arg<T>(p[0]), Arg<U>(p[1]), Arg<V>(p[2]));
    }

    /// <summary>
    /// Without a target the call goes to the server: the server peer, this process when it
    /// delivers as another peer while it is the server itself, or else this process.
    /// </summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        long target = server != null ? server.m_uid : m_deliveringServerUid != 0L ? m_deliveringServerUid : ZNet.GetUID();
        InvokeRoutedRPC(target, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (targetPeerID == Everybody || targetPeerID == self)
        {
            HandleRoutedRPC(self, methodName, parameters);
        }
        else
        {
            Post(targetPeerID, () => HandleRoutedRPC(self, methodName, parameters));
        }
        if (targetPeerID != self)
        {
            m_sent.Add(new RoutedRPCData { m_senderPeerID = self, m_targetPeerID = targetPeerID, m_methodName = methodName, m_parameters = parameters });
        }
    }

    /// <summary>Queues a call for another peer; the next frame's Deliver runs it as that peer.</summary>
    internal void Post(long targetPeerID, Action handle)
    {
        m_pending.Add((targetPeerID, handle));
    }

    /// <summary>
    /// Runs the calls queued for other peers before this frame, each as its target: the session
    /// uid is the target's, and this is the server while it runs when the target peer is the
    /// server, or is this process while it is the server; both are put back after. Calls to a uid
    /// that is neither a connected peer nor this process are lost, as over the wire. What the
    /// handlers send to other peers goes out on the next frame.
    /// </summary>
    internal void Deliver(ZNet net)
    {
        List<(long target, Action handle)> due = m_pending;
        m_pending = new List<(long target, Action handle)>();
        long home = ZDOMan.GetSessionID();
        bool homeIsServer = net.m_isServer;
        m_deliveringServerUid = homeIsServer ? home : 0L;
        foreach ((long target, Action handle) call in due)
        {
            ZNetPeer peer = net.GetPeer(call.target);
            if (peer == null && call.target != home)
            {
                continue;
            }
            ZDOMan.SetSessionID(call.target);
            net.m_isServer = peer != null ? peer.m_server : homeIsServer;
            try
            {
                call.handle();
            }
            finally
            {
                ZDOMan.SetSessionID(home);
                net.m_isServer = homeIsServer;
            }
        }
        m_deliveringServerUid = 0L;
    }

    /// <summary>
    /// Runs the handler registered for methodName as if the call came from sender. The host uses
    /// it to deliver a call from another peer. Packages are handed over as fresh copies, as they
    /// would arrive over the wire.
    /// </summary>
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        Action<long, object[]> handler;
        if (m_functions.TryGetValue(methodName, out handler))
        {
            handler(sender, Received(parameters));
        }
    }

    /// <summary>The parameters as they arrive over the wire: packages as fresh copies.</summary>
    internal static object[] Received(object[] parameters)
    {
        object[] received = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            ZPackage package = parameters[i] as ZPackage;
            received[i] = package != null ? new ZPackage(package.GetArray()) : parameters[i];
        }
        return received;
    }
}

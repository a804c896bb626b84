// Stand-in for the game's portals, switches, ships, carts and buoyancy (not the real game code).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A portal. Its tag lives in the ZDO; the owner links it to the one other portal with the same
/// tag. Walking into it teleports the local player to the exit in front of the linked portal.
/// </summary>
public partial class TeleportWorld : MonoBehaviour, Hoverable, TextReceiver
{
    public ZNetView m_nview;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public float m_activationRange = 5f;
    public bool m_hadTarget;
    public bool m_active;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDOMan.instance.AddPortal(m_nview.GetZDO());
        InvokeRepeating("UpdatePortal", 0.5f, 0.5f);
    }

    /// <summary>Links by tag and shows whether the local player could pass.</summary>
    private void UpdatePortal()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            string tag = GetText();
            ZDO match = null;
            int count = 0;
            foreach (ZDO other in ZDOMan.instance.GetPortalList())
            {
                if (other != zdo && other.GetString(ZDOVars.s_tag, "") == tag)
                {
                    match = other;
                    count++;
                }
            }
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, count == 1 ? match.m_uid : ZDOID.None);
        }
        m_hadTarget = TargetFound();
        Player player = Player.m_localPlayer;
        m_active = m_hadTarget && player != null &&
            Vector3.Distance(player.transform.position, transform.position) < m_activationRange &&
            (m_allowAllItems || player.IsTeleportable());
    }

    private bool TargetFound()
    {
        ZDOID target = m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return !target.IsNone() && ZDOMan.instance.GetZDO(target) != null;
    }

    private void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player != null && player == Player.m_localPlayer)
        {
            Teleport(player);
        }
    }

    public void Teleport(Player player)
    {
        if (m_nview == null || !m_nview.IsValid() || !TargetFound())
        {
            return;
        }
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Quaternion rotation = target.GetRotation();
        Vector3 position = target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(position, rotation, true);
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }
        if (TextInput.instance == null)
        {
            return false;
        }
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    }

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_tag, text);
    }

    public string GetHoverText()
    {
        string state = TargetFound() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return Localization.instance.Localize("$piece_portal_tag:\"" + GetText() + "\"  [" + state + "]\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize("$piece_portal");
    }
}

/// <summary>A lever or slot: using it calls m_onUse, its hover text comes from m_onHover.</summary>
public partial class Switch : MonoBehaviour, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_name = "";
    public string m_hoverText = "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null)
        {
            return false;
        }
        return m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_onUse != null && m_onUse(this, user, item);
    }

    public string GetHoverText()
    {
        if (m_onHover != null)
        {
            return m_onHover();
        }
        return Localization.instance.Localize(m_hoverText);
    }

    public string GetHoverName()
    {
        return m_name;
    }
}

/// <summary>A ship; players standing in its trigger are on board.</summary>
public partial class Ship : MonoBehaviour
{
    public List<Player> m_players = new List<Player>();

    private void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player != null && !m_players.Contains(player))
        {
            m_players.Add(player);
        }
    }

    private void OnTriggerExit(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player != null)
        {
            m_players.Remove(player);
        }
    }

    public bool HasPlayerOnboard()
    {
        m_players.RemoveAll(player => player == null);
        return m_players.Count > 0;
    }
}

/// <summary>The rudder of a ship; usable within m_maxUseRange of its attach point.</summary>
public partial class ShipControlls : MonoBehaviour, Hoverable
{
    public Ship m_ship;
    public Transform m_attachPoint;
    public float m_maxUseRange = 10f;
    public string m_hoverText = "$piece_ship_steer";

    private void Awake()
    {
        if (m_ship == null)
        {
            m_ship = GetComponentInParent<Ship>();
        }
    }

    public bool InUseDistance(Humanoid human)
    {
        Transform point = m_attachPoint != null ? m_attachPoint : transform;
        return Vector3.Distance(human.transform.position, point.position) < m_maxUseRange;
    }

    public string GetHoverText()
    {
        if (Player.m_localPlayer == null || !InUseDistance(Player.m_localPlayer))
        {
            return Localization.instance.Localize("<color=grey>$piece_toofar</color>");
        }
        return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_hoverText);
    }
}

/// <summary>
/// A cart. Using it asks to hitch or unhitch; the owner hitches the user when the user stands
/// within m_detachDistance of the attach point (offset by m_attachOffset). A hitched cart follows.
/// </summary>
public partial class Vagon : MonoBehaviour, Hoverable
{
    public string m_name = "$tool_cart";
    public ZNetView m_nview;
    public Container m_container;
    public Transform m_attachPoint;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public float m_detachDistance = 2f;
    public Humanoid m_useRequester;
    public GameObject m_attachedObject;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_container == null)
        {
            m_container = GetComponentInChildren<Container>();
        }
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        if (m_useRequester != null)
        {
            if (IsAttached())
            {
                m_attachedObject = null;
            }
            else if (CanAttach(m_useRequester.gameObject))
            {
                m_attachedObject = m_useRequester.gameObject;
            }
            m_useRequester = null;
        }
        if (IsAttached() && m_attachPoint != null)
        {
            transform.position += m_attachedObject.transform.position + m_attachOffset - m_attachPoint.position;
        }
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        m_useRequester = character;
        return true;
    }

    public bool IsAttached()
    {
        return m_attachedObject != null;
    }

    public bool CanAttach(GameObject go)
    {
        if (m_attachPoint == null || transform.up.y < 0.1f)
        {
            return false;
        }
        Humanoid humanoid = go.GetComponent<Humanoid>();
        if (humanoid != null && (humanoid.InDodge() || humanoid.IsTeleporting()))
        {
            return false;
        }
        return Vector3.Distance(go.transform.position + m_attachOffset, m_attachPoint.position) < m_detachDistance;
    }

    public string GetHoverText()
    {
        string action = IsAttached() ? "$piece_cart_detach" : "$piece_cart_attach";
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }
}

public enum LiquidType
{
    Water = 0,
    Tar = 1,
    All = 10
}

/// <summary>
/// Buoyancy: each physics step the liquid level at the object is set, and below it the body is
/// pushed up. A repeating terrain check lifts objects that fell under the ground.
/// </summary>
public partial class Floating : MonoBehaviour
{
    public float m_force = 0.5f;
    public float m_forceDistance = 1f;
    public float m_damping = 0.05f;

    private Rigidbody m_body;
    private Collider m_collider;
    private float m_waterLevel = -10000f;
    private LiquidType m_liquidType;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponentInChildren<Collider>();
        InvokeRepeating("TerrainCheck", Random.Range(10f, 30f), 30f);
    }

    private void TerrainCheck()
    {
        if (ZoneSystem.instance == null)
        {
            return;
        }
        Vector3 position = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(position);
        if (position.y < ground)
        {
            position.y = ground + 1f;
            transform.position = position;
            if (m_body != null)
            {
                m_body.position = position;
                m_body.linearVelocity = Vector3.zero;
            }
        }
    }

    private void FixedUpdate()
    {
        SetLiquidLevel(GetLiquidLevel(transform.position, 1f, LiquidType.Water), LiquidType.Water, null);
        if (m_body == null || m_waterLevel <= -10000f)
        {
            return;
        }
        float depth = m_waterLevel - transform.position.y;
        if (depth <= 0f)
        {
            return;
        }
        Vector3 velocity = m_body.linearVelocity * (1f - m_damping);
        velocity.y += m_force * Mathf.Clamp01(depth / m_forceDistance);
        m_body.linearVelocity = velocity;
    }

    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type != LiquidType.Water && type != LiquidType.Tar)
        {
            return;
        }
        m_waterLevel = level;
        m_liquidType = type;
    }

    /// <summary>The surface of the water volume p lies in, or -10000 outside any liquid.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        // This stub always treats tar as no liquid. In the game, tar has its own surface level
        // that objects float in.
        if (type == LiquidType.Tar)
        {
            return -10000f;
        }
        WaterVolume volume = FindVolume(p);
        return volume != null ? volume.GetWaterSurface(p, waveFactor) : -10000f;
    }

    public static bool IsUnderWater(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut == null || !Contains(previousAndOut, p))
        {
            previousAndOut = FindVolume(p);
        }
        return previousAndOut != null && p.y < previousAndOut.GetWaterSurface(p, 1f);
    }

    private static bool Contains(WaterVolume volume, Vector3 p)
    {
        Collider collider = volume.GetComponent<Collider>();
        return collider == null || collider.bounds.Contains(p);
    }

    private static WaterVolume FindVolume(Vector3 p)
    {
        foreach (WaterVolume volume in Object.FindObjectsOfType<WaterVolume>())
        {
            if (Contains(volume, p))
            {
                return volume;
            }
        }
        return null;
    }
}

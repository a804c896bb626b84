// Stand-in for the game's storage container (not the real game code): a chest holding an Inventory, opened and emptied through owner-checked RPCs.
using System;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    public Inventory m_inventory;
    public bool m_inUse;
    public Action m_onTakeAllSuccess;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
            m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
            m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllResponse);
            byte[] items = m_nview.GetZDO().GetByteArray("items");
            if (items != null)
            {
                m_inventory.Load(new ZPackage(items));
            }
        }
        m_inventory.m_onChanged = Save;
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetArray());
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return m_name + (m_inventory.NrOfItems() == 0 ? " (empty)" : "") + "\n[E] Open";
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    }

    public bool CheckAccess(long playerID)
    {
        // Every player is let in here, while Valheim's container checks its privacy setting
        // against the asking player.
        return true;
    }

    public bool IsInUse()
    {
        return m_inUse;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        Player player = character as Player;
        if (player == null || !CheckAccess(player.GetPlayerID()))
        {
            return false;
        }
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool TakeAll(Humanoid character)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        Player player = character as Player;
        if (player == null || !CheckAccess(player.GetPlayerID()))
        {
            return false;
        }
        m_nview.InvokeRPC("RequestTakeAll", player.GetPlayerID());
        return true;
    }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        bool granted = m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0 && CheckAccess(playerID);
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        if (!granted)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "In use");
            return;
        }
        m_nview.ClaimOwnership();
        InventoryGui.instance.Show(this);
    }

    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        bool granted = m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0 && CheckAccess(playerID);
        if (granted)
        {
            SetInUse(true);
        }
        m_nview.InvokeRPC(uid, "TakeAllRespons", granted);
    }

    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        if (!granted)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "In use");
            return;
        }
        m_nview.ClaimOwnership();
        Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
        SetInUse(false);
        if (m_onTakeAllSuccess != null)
        {
            m_onTakeAllSuccess();
        }
    }
}

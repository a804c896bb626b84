// Stand-in for the game's grave (not the real game code): the container a dead player's items go to, marked with its owner and time of death.
using UnityEngine;

public partial class TombStone : MonoBehaviour, Hoverable
{
    public string m_text = "Grave";
    public ZNetView m_nview;
    public Container m_container;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        if (m_container != null)
        {
            m_container.m_onTakeAllSuccess = OnTakeAllSuccess;
        }
    }

    public void Setup(string ownerName, long ownerUID)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_owner, ownerUID);
        zdo.Set("ownerName", ownerName);
        zdo.Set(ZDOVars.s_timeOfDeath, ZNet.instance.GetTime().Ticks);
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public string GetOwnerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName", "") : "";
    }

    public bool IsOwner()
    {
        return Game.instance != null && Game.instance.GetPlayerProfile() != null
            && GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID();
    }

    public string GetHoverText()
    {
        return m_text + " " + GetOwnerName() + "\n[E] Open";
    }

    public string GetHoverName()
    {
        return m_text;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null)
        {
            return false;
        }
        return m_container.Interact(character, false, alt);
    }

    public void OnTakeAllSuccess()
    {
        if (m_container.GetInventory().NrOfItems() == 0 && m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

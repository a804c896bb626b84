// Stand-in for the game's cooking stations (not the real game code): slots of raw food that cook over a fire or on fuel.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each slot keeps its item, cooked seconds and status in the ZDO. While the station is active
/// (fire lit, or fuel left), the owner adds the ZNet time passed since s_startTime to every slot.
/// </summary>
public partial class CookingStation : MonoBehaviour, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public string m_name = "Cooking station";
    public ZNetView m_nview;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_canOvercookItems = true;
    public bool m_requireFire = true;
    public float m_fireCheckRadius = 1.5f;
    public bool m_useFuel;
    public bool m_useFueldWhileEmpty;
    public float m_secPerFuel = 5000f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateCooking();
    }

    private void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long start = zdo.GetLong(ZDOVars.s_startTime, now);
        zdo.Set(ZDOVars.s_startTime, now);
        float dt = (float)new TimeSpan(Math.Max(0L, now - start)).TotalSeconds;
        bool active = m_requireFire ? IsFireLit() : m_useFuel && GetFuel() > 0f && (m_useFueldWhileEmpty || HaveUncookedItem());
        if (!active || dt <= 0f)
        {
            return;
        }
        if (m_useFuel)
        {
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
        }
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            string itemName;
            float cookedTime;
            Status status;
            bool ready;
            GetSlot(slot, out itemName, out cookedTime, out status, out ready);
            if (string.IsNullOrEmpty(itemName) || status == Status.Burnt)
            {
                continue;
            }
            ItemConversion conversion = GetItemConversion(itemName);
            cookedTime += dt;
            if (conversion != null && cookedTime > conversion.m_cookTime)
            {
                status = m_canOvercookItems && cookedTime > conversion.m_cookTime * 2f ? Status.Burnt : Status.Done;
            }
            SetSlot(slot, itemName, cookedTime, status);
        }
    }

    public string GetHoverText()
    {
        return HoverText();
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string HoverText()
    {
        int used = 0;
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            if (!string.IsNullOrEmpty(m_nview.GetZDO().GetString("slot" + slot, "")))
            {
                used++;
            }
        }
        return m_name + " (" + used + "/" + m_slots.Length + ")";
    }

    /// <summary>The slot's item prefab name ("" when empty), cooked seconds and status; ready is true once it can be taken out.</summary>
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool ready)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot + "_time", 0f);
        status = (Status)zdo.GetInt("slot" + slot + "_status", 0);
        ready = !string.IsNullOrEmpty(itemName) && status != Status.NotDone;
    }

    private void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot + "_time", cookedTime);
        zdo.Set("slot" + slot + "_status", (int)status);
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return conversion;
            }
        }
        return null;
    }

    public bool HaveUncookedItem()
    {
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            string itemName;
            float cookedTime;
            Status status;
            bool ready;
            GetSlot(slot, out itemName, out cookedTime, out status, out ready);
            if (!string.IsNullOrEmpty(itemName) && status == Status.NotDone)
            {
                return true;
            }
        }
        return false;
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    /// <summary>True when a burning fireplace is within m_fireCheckRadius.</summary>
    public bool IsFireLit()
    {
        foreach (Fireplace fireplace in FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
        {
            if (fireplace != null && Vector3.Distance(fireplace.transform.position, transform.position) <= m_fireCheckRadius
                && fireplace.IsBurning())
            {
                return true;
            }
        }
        return false;
    }
}

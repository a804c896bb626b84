// Stand-in for the game's smelters, kilns and windmill-driven processors (not the real game code).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A processor: ore is queued in the ZDO ("item0".."itemN"), fuel is a float, and each
/// m_secPerProduct seconds of burning turns the first queued ore into its product.
/// </summary>
public partial class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ZNetView m_nview;
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack;
    public bool m_requiresRoof;
    public bool m_haveRoof = true;
    public bool m_blockedSmoke;
    public Windmill m_windmill;
    public EffectList m_produceEffects = new EffectList();
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
        if (m_emptyOreSwitch != null)
        {
            m_emptyOreSwitch.m_onUse = OnEmpty;
            m_emptyOreSwitch.m_onHover = OnHoverEmptyOre;
        }
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
    }

    private void Update()
    {
        UpdateSmelter();
    }

    public string OnHoverAddOre()
    {
        return m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[<color=yellow><b>$KEY_Use</b></color>] Add ore";
    }

    public string OnHoverAddFuel()
    {
        return m_name + " (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")\n[<color=yellow><b>$KEY_Use</b></color>] Add fuel";
    }

    public string OnHoverEmptyOre()
    {
        return m_name + " (" + GetProcessedQueueSize() + " ready)\n[<color=yellow><b>$KEY_Use</b></color>] Empty";
    }

    /// <summary>Takes one ore the smelter accepts (the given item, or the first one carried) and queues it.</summary>
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        if (item == null)
        {
            foreach (ItemConversion conversion in m_conversion)
            {
                item = inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name);
                if (item != null)
                {
                    break;
                }
            }
        }
        if (item == null || item.m_dropPrefab == null || GetItemConversion(item.m_dropPrefab.name) == null)
        {
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            return false;
        }
        inventory.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, false);
        return true;
    }

    /// <summary>Takes one fuel item from the user and adds it.</summary>
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        Inventory inventory = user.GetInventory();
        if (item != null && item.m_shared.m_name != fuelName)
        {
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            return false;
        }
        item = item ?? inventory.GetItem(fuelName);
        if (item == null)
        {
            return false;
        }
        inventory.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    /// <summary>Hands out the products kept back when m_spawnStack is set.</summary>
    public bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetProcessedQueueSize() <= 0)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_EmptyProcessed");
        return true;
    }

    private void RPC_AddOre(long sender, string name, bool ignoreLimit)
    {
        if (!m_nview.IsOwner() || GetItemConversion(name) == null)
        {
            return;
        }
        QueueOre(name, ignoreLimit);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        SetFuel(GetFuel() + 1f);
    }

    private void RPC_EmptyProcessed(long sender)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        string ore = zdo.GetString(ZDOVars.s_spawnOre, "");
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
        zdo.Set(ZDOVars.s_spawnOre, "");
        zdo.Set(ZDOVars.s_spawnAmount, 0);
        if (amount > 0)
        {
            Spawn(ore, amount);
        }
    }

    /// <summary>Appends the ore to the queue, unless the queue is full and the limit applies.</summary>
    public void QueueOre(string name, bool ignoreLimit)
    {
        int queued = GetQueueSize();
        if (!ignoreLimit && queued >= m_maxOre)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
    }

    private void RemoveOneOre()
    {
        int queued = GetQueueSize();
        if (queued <= 0)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < queued - 1; i++)
        {
            zdo.Set("item" + i, zdo.GetString("item" + (i + 1), ""));
        }
        zdo.Set("item" + (queued - 1), "");
        zdo.Set(ZDOVars.s_queued, queued - 1);
    }

    public int GetQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0) : 0;
    }

    public string GetQueuedOre()
    {
        return GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0", "") : "";
    }

    public int GetProcessedQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_spawnAmount, 0) : 0;
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    private void SetFuel(float fuel)
    {
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    public float GetBakeTimer()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_bakeTimer, 0f) : 0f;
    }

    private void SetBakeTimer(float time)
    {
        m_nview.GetZDO().Set(ZDOVars.s_bakeTimer, time);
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

    /// <summary>
    /// The owner burns fuel and bakes the first queued ore (at the windmill's power, if driven by
    /// one); a finished ore becomes its product.
    /// </summary>
    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        // The roof and smoke flags are only read here and nothing in this stub sets them, so they
        // keep whatever value was assigned; the game's smelter refreshes both from its own roof
        // and smoke checks.
        if ((m_requiresRoof && !m_haveRoof) || m_blockedSmoke || GetQueueSize() <= 0)
        {
            return;
        }
        float fuel = GetFuel();
        if (m_maxFuel > 0 && fuel <= 0f)
        {
            return;
        }
        float power = m_windmill != null ? m_windmill.GetPowerOutput() : 1f;
        // Baking advances by Time.deltaTime, so this stub finishes at most one ore per frame and
        // makes no progress while the object is not being updated; the game's smelter instead
        // measures elapsed network time kept in the ZDO and catches up on it.
        float bakeTimer = GetBakeTimer() + Time.deltaTime * power;
        if (bakeTimer >= m_secPerProduct)
        {
            bakeTimer = 0f;
            string ore = GetQueuedOre();
            RemoveOneOre();
            if (m_maxFuel > 0)
            {
                SetFuel(Mathf.Max(0f, fuel - m_fuelPerProduct));
            }
            QueueProcessed(ore);
        }
        SetBakeTimer(bakeTimer);
    }

    private void QueueProcessed(string ore)
    {
        if (!m_spawnStack)
        {
            Spawn(ore, 1);
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        string queuedOre = zdo.GetString(ZDOVars.s_spawnOre, "");
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
        if (amount > 0 && queuedOre != ore)
        {
            Spawn(queuedOre, amount);
            amount = 0;
        }
        zdo.Set(ZDOVars.s_spawnOre, ore);
        zdo.Set(ZDOVars.s_spawnAmount, amount + 1);
    }

    /// <summary>Drops a stack of the ore's product at the output point and plays the produce effect.</summary>
    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || conversion.m_to == null || stack <= 0)
        {
            return;
        }
        Transform output = m_outputPoint != null ? m_outputPoint : transform;
        m_produceEffects.Create(output.position, output.rotation);
        GameObject product = Instantiate(conversion.m_to.gameObject, output.position, output.rotation);
        ItemDrop drop = product.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.m_itemData.m_stack = stack;
        }
    }
}

/// <summary>Drives a processor with wind: its power is the wind intensity, when it has a roof-free sky.</summary>
public partial class Windmill : MonoBehaviour
{
    public float m_minWindSpeed = 0.1f;
    public float m_windIntensity = 1f;
    public bool m_covered;

    /// <summary>0 when covered or the wind is below the minimum, otherwise the wind intensity (0..1).</summary>
    public float GetPowerOutput()
    {
        if (m_covered || m_windIntensity < m_minWindSpeed)
        {
            return 0f;
        }
        return Mathf.Clamp01(m_windIntensity);
    }
}

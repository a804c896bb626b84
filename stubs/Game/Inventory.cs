// Stand-in for the game's inventory (not the real game code): a width x height grid of ItemData that adds, stacks, moves, counts and removes items.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width;
    public int m_height;
    public float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName()
    {
        return m_name;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public void SetHeight(int height)
    {
        m_height = height;
        Changed();
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public float GetTotalWeight()
    {
        return m_totalWeight;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        // The top row is the hotbar: unless asked for it first, it is searched last.
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : (i + 1) % m_height;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    private static bool TopFirst(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow
            || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Tool
            || type == ItemDrop.ItemData.ItemType.Torch;
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == (int)worldLevel
                && item.m_stack < item.m_shared.m_maxStackSize)
            {
                return item;
            }
        }
        return null;
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
            {
                space += item.m_shared.m_maxStackSize - item.m_stack;
            }
        }
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        int space = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
        int emptySlots = 0;
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    emptySlots++;
                }
            }
        }
        return space + (long)emptySlots * Math.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack))
        {
            return false;
        }
        int remaining = item.m_stack;
        while (remaining > 0)
        {
            ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (stack == null)
            {
                break;
            }
            int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, remaining);
            stack.m_stack += moved;
            remaining -= moved;
        }
        while (remaining > 0)
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x < 0)
            {
                break;
            }
            int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
            ItemDrop.ItemData placed = remaining > maxStack ? item.Clone() : item;
            placed.m_stack = Math.Min(remaining, maxStack);
            placed.m_gridPos = slot;
            m_inventory.Add(placed);
            remaining -= placed.m_stack;
        }
        Changed();
        return remaining == 0;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        return AddItem(item, item.m_stack, pos.x, pos.y, true);
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowStack)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData occupant = GetItemAt(x, y);
        if (occupant == null)
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
            Changed();
            return true;
        }
        if (!allowStack || occupant.m_shared.m_name != item.m_shared.m_name || occupant.m_quality != item.m_quality
            || occupant.m_stack + amount > occupant.m_shared.m_maxStackSize)
        {
            return false;
        }
        occupant.m_stack += amount;
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool notify = true)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, false, notify);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool cheated, bool notify)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null)
        {
            return null;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        item.m_durability = item.GetMaxDurability();
        if (position.x >= 0 && GetItemAt(position.x, position.y) == null)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
        }
        else if (!AddItem(item))
        {
            return null;
        }
        if (notify)
        {
            Changed();
        }
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack)
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
            {
                continue;
            }
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        return CountItems(name, -1, matchWorldLevel) > 0;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string itemName = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : null) : item.m_shared.m_name;
            if (itemName == name && (quality < 0 || item.m_quality == quality))
            {
                return item;
            }
        }
        return null;
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        // Only ammo (and consumables used as ammo) is picked, never the weapon that names the type.
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            bool ammo = type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable
                || type == ItemDrop.ItemData.ItemType.Consumable;
            if (ammo && item.m_shared.m_ammoType == ammoName
                && (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)))
            {
                return item;
            }
        }
        return null;
    }

    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_buildPieces != null && !tables.Contains(item.m_shared.m_buildPieces))
            {
                tables.Add(item.m_shared.m_buildPieces);
            }
        }
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item.Clone()))
        {
            return false;
        }
        fromInventory.RemoveItem(item);
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (fromInventory == this && amount == item.m_stack && GetItemAt(x, y) == null)
        {
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        if (!AddItem(item, amount, x, y, true))
        {
            return false;
        }
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y, false))
            {
                fromInventory.RemoveItem(item);
            }
            else if (AddItem(item.Clone()))
            {
                fromInventory.RemoveItem(item);
            }
        }
        Changed();
        fromInventory.Changed();
    }

    public int StackAll(Inventory fromInventory, bool message)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (item.m_equipped || CountItems(item.m_shared.m_name) == 0)
            {
                continue;
            }
            ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            while (stack != null && item.m_stack > 0)
            {
                int count = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
                stack.m_stack += count;
                item.m_stack -= count;
                moved += count;
                stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            }
            if (item.m_stack <= 0)
            {
                fromInventory.m_inventory.Remove(item);
            }
        }
        if (message && moved > 0 && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Stacked " + moved);
        }
        Changed();
        fromInventory.Changed();
        return moved;
    }

    public void Save(ZPackage pkg)
    {
        // The count comes first, with no version number ahead of it, unlike the game's Save, which
        // writes a version before the items. Packages written by this stub and by the game
        // therefore cannot be read back by each other.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            int dataCount = pkg.ReadInt();
            for (int j = 0; j < dataCount; j++)
            {
                customData[pkg.ReadString()] = pkg.ReadString();
            }
            ItemDrop.ItemData item = AddItem(name, stack, quality, variant, crafterID, crafterName, pos, pickedUp, false, false);
            if (item != null)
            {
                item.m_durability = durability;
                item.m_equipped = equipped;
                item.m_worldLevel = worldLevel;
                item.m_customData = customData;
            }
        }
        Changed();
    }

    public void Changed()
    {
        Changed(true, true);
    }

    public void Changed(bool updateWeight, bool notify)
    {
        if (updateWeight)
        {
            m_totalWeight = 0f;
            foreach (ItemDrop.ItemData item in m_inventory)
            {
                m_totalWeight += item.GetWeight();
            }
        }
        if (notify && m_onChanged != null)
        {
            m_onChanged();
        }
    }
}

// Stand-in for the game's inventory grid widget (not the real game code): one element per cell of an Inventory, reporting clicks and taking dropped items.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public RectTransform m_tooltipAnchor;
    public float m_elementSpace = 70f;
    public int m_width = 4;
    public int m_height = 4;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Inventory m_inventory;
    public InventoryElement m_hoveredElement;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public InventoryElement GetHoveredElement()
    {
        return m_hoveredElement;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (m_gridRoot == null)
        {
            m_gridRoot = GetComponent<RectTransform>();
        }
        if (m_width != inventory.GetWidth() || m_height != inventory.GetHeight() || m_elements.Count != m_width * m_height)
        {
            foreach (InventoryElement old in m_elements)
            {
                Destroy(old.gameObject);
            }
            m_elements.Clear();
            m_width = inventory.GetWidth();
            m_height = inventory.GetHeight();
            for (int y = 0; y < m_height; y++)
            {
                for (int x = 0; x < m_width; x++)
                {
                    GameObject go = new GameObject("Element " + x + "," + y);
                    go.transform.SetParent(m_gridRoot, false);
                    InventoryElement element = go.AddComponent<InventoryElement>();
                    element.Setup(this, new Vector2i(x, y));
                    element.GetElementRectTransform().anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    m_elements.Add(element);
                }
            }
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_icon.gameObject.SetActive(item != null);
            element.m_icon.sprite = item != null ? item.GetIcon() : null;
            element.m_icon.color = item != null && item == dragItem ? Color.grey : Color.white;
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            element.m_equiped.enabled = item != null && player != null && player.IsItemEquiped(item);
            if (item != null)
            {
                CreateItemTooltip(item, element.m_tooltip);
            }
        }
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1), m_tooltipAnchor, Vector2.zero);
    }

    public void OnLeftClick(InventoryElement element)
    {
        Modifier mod = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? Modifier.Move : Modifier.Select;
        if (m_onSelected != null)
        {
            m_onSelected(this, m_inventory.GetItemAt(element.Position.x, element.Position.y), element.Position, mod);
        }
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData itemAt = m_inventory.GetItemAt(pos.x, pos.y);
        if (itemAt == item)
        {
            return true;
        }
        bool stackable = itemAt != null && itemAt.m_shared.m_name == item.m_shared.m_name && itemAt.m_quality == item.m_quality
            && itemAt.m_shared.m_maxStackSize > 1;
        if (itemAt != null && !stackable)
        {
            // A whole stack dropped on a different item swaps the two.
            if (amount != item.m_stack)
            {
                return false;
            }
            Vector2i from = item.m_gridPos;
            fromInventory.m_inventory.Remove(item);
            m_inventory.m_inventory.Remove(itemAt);
            itemAt.m_gridPos = from;
            item.m_gridPos = pos;
            fromInventory.m_inventory.Add(itemAt);
            m_inventory.m_inventory.Add(item);
            fromInventory.Changed();
            m_inventory.Changed();
            return true;
        }
        if (stackable)
        {
            amount = Mathf.Min(amount, itemAt.m_shared.m_maxStackSize - itemAt.m_stack);
            if (amount <= 0)
            {
                return false;
            }
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    public enum Modifier
    {
        Select,
        Move
    }
}

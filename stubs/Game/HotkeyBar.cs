// Stand-in for the game's hotbar (not the real game code): shows the items in the top inventory row, one element per slot.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    /// <summary>
    /// When no element prefab is assigned, this stub builds a bare one out of empty child objects.
    /// The game's hotbar relies on its assigned prefab.
    /// </summary>
    public float m_elementSpace = 70f;
    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    protected void Awake()
    {
        if (m_elementPrefab == null)
        {
            m_elementPrefab = new GameObject("HotkeyElement", typeof(RectTransform));
            AddChild(m_elementPrefab, "icon").AddComponent<Image>();
            AddChild(m_elementPrefab, "amount").AddComponent<TextMeshProUGUI>();
            AddChild(m_elementPrefab, "binding").AddComponent<TextMeshProUGUI>();
            AddChild(m_elementPrefab, "selected");
            AddChild(m_elementPrefab, "durability");
            AddChild(m_elementPrefab, "equiped");
            AddChild(m_elementPrefab, "queued");
            m_elementPrefab.SetActive(false);
        }
    }

    private static GameObject AddChild(GameObject parent, string name)
    {
        GameObject child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    protected void Update()
    {
        Player player = Player.m_localPlayer;
        m_items.Clear();
        if (player == null || player.IsDead())
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        int width = inventory.GetWidth();
        while (m_elements.Count < width)
        {
            GameObject go = Instantiate(m_elementPrefab, transform);
            go.SetActive(true);
            go.GetComponent<RectTransform>().anchoredPosition = new Vector2(m_elements.Count * m_elementSpace, 0f);
            ElementData element = new ElementData();
            element.m_go = go;
            element.m_icon = go.transform.Find("icon").GetComponent<Image>();
            element.m_amount = go.transform.Find("amount").GetComponent<TMP_Text>();
            element.m_equiped = go.transform.Find("equiped").gameObject;
            element.m_go.transform.Find("binding").GetComponent<TMP_Text>().text = (m_elements.Count + 1).ToString();
            m_elements.Add(element);
        }
        // Only the icon, the stack count and the equipped marker are kept current here. The
        // "selected", "durability" and "queued" children are never touched, while the game's
        // hotbar also shows the selection and item wear.
        for (int x = 0; x < m_elements.Count; x++)
        {
            ElementData element = m_elements[x];
            ItemDrop.ItemData item = inventory.GetItemAt(x, 0);
            element.m_used = item != null;
            element.m_icon.gameObject.SetActive(item != null);
            element.m_icon.sprite = item != null ? item.GetIcon() : null;
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            element.m_equiped.SetActive(item != null && player.IsItemEquiped(item));
            if (item != null)
            {
                m_items.Add(item);
            }
        }
    }

    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public GameObject m_equiped;
    }
}

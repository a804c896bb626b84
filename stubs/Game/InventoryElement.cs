// Stand-in for one cell of the game's inventory grid widget (not the real game code): a button with the item's icon, amount and equipped mark.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class InventoryElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public InventoryGrid m_grid;
    public Button m_button;
    public Image m_icon;
    public TMP_Text m_amount;
    public Image m_equiped;
    public UITooltip m_tooltip;

    public Vector2i Position { get; private set; }

    public void Setup(InventoryGrid grid, Vector2i position)
    {
        m_grid = grid;
        Position = position;
        if (GetComponent<RectTransform>() == null)
        {
            gameObject.AddComponent<RectTransform>();
        }
        m_button = gameObject.AddComponent<Button>();
        m_button.onClick.AddListener(() => m_grid.OnLeftClick(this));
        m_tooltip = gameObject.AddComponent<UITooltip>();
        GameObject icon = new GameObject("icon");
        icon.transform.SetParent(transform, false);
        m_icon = icon.AddComponent<Image>();
        GameObject amount = new GameObject("amount");
        amount.transform.SetParent(transform, false);
        m_amount = amount.AddComponent<TextMeshProUGUI>();
        GameObject binding = new GameObject("binding", typeof(RectTransform));
        binding.transform.SetParent(transform, false);
        binding.AddComponent<TextMeshProUGUI>();
        GameObject equiped = new GameObject("equiped");
        equiped.transform.SetParent(transform, false);
        m_equiped = equiped.AddComponent<Image>();
        m_equiped.enabled = false;
    }

    public RectTransform GetElementRectTransform()
    {
        return GetComponent<RectTransform>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        m_grid.m_hoveredElement = this;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_grid.m_hoveredElement == this)
        {
            m_grid.m_hoveredElement = null;
        }
    }
}

// Stand-in for the game's HUD (not the real game code): crosshair text, status effects, build panel, death screen, messages.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The in-game HUD. Each frame it shows the hover text of what the local player looks at, one row
/// per status effect, the selected piece while building, and fades the black screen in while the
/// player is dead.
/// </summary>
public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public GameObject m_healthPanel;
    public TMP_Text m_healthText;
    public GameObject m_actionBarRoot;
    public TMP_Text m_hoverName;
    public Image m_crosshair;
    public CanvasGroup m_loadingScreen;
    public GameObject m_buildHud;
    public GameObject m_pieceSelectionWindow;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public GameObject[] m_requirementItems = new GameObject[0];
    public GameObject m_shipHudRoot;
    public RectTransform m_shipWindIndicatorRoot;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_statusEffectTemplate;
    public float m_statusEffectSpacing = 55f;
    public int m_effectsPerRow = 4;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();

    public void Awake()
    {
        instance = this;
        if (m_loadingScreen != null)
        {
            m_loadingScreen.alpha = 1f;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        UpdateBlackScreen(player, Time.deltaTime);
        if (player == null)
        {
            return;
        }
        // The bow draw is always passed as zero, and UpdateCrosshair ignores it anyway. The game's
        // HUD uses it to draw the bow-charge indicator around the crosshair.
        UpdateCrosshair(player, 0f);
        UpdateStatusEffects(player.GetSEMan().GetStatusEffects());
        Piece selected = player.GetSelectedPiece();
        if (m_buildHud != null)
        {
            m_buildHud.SetActive(selected != null);
        }
        if (selected != null)
        {
            SetupPieceInfo(selected);
        }
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_buildHud != null && instance.m_buildHud.activeSelf &&
            instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;
    }

    /// <summary>The black screen fades in while the player is missing or dead and out once alive.</summary>
    public void UpdateBlackScreen(Player player, float dt)
    {
        if (m_loadingScreen == null)
        {
            return;
        }
        bool dark = player == null || player.IsDead();
        m_loadingScreen.alpha = Mathf.Clamp01(m_loadingScreen.alpha + (dark ? dt : -dt));
        m_loadingScreen.gameObject.SetActive(m_loadingScreen.alpha > 0f);
    }

    /// <summary>Shows the hover text of the object under the crosshair and tints the crosshair.</summary>
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hoverObject = player.GetHoverObject();
        Hoverable hoverable = hoverObject != null ? hoverObject.GetComponentInParent<Hoverable>() : null;
        string text = hoverable != null ? hoverable.GetHoverText() : "";
        if (m_hoverName != null)
        {
            m_hoverName.text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        }
        if (m_crosshair != null)
        {
            m_crosshair.color = hoverable != null ? Color.yellow : new Color(1f, 1f, 1f, 0.5f);
        }
    }

    /// <summary>One row per effect, laid out m_effectsPerRow to a row, m_statusEffectSpacing apart.</summary>
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        if (m_statusEffectTemplate == null || m_statusEffectListRoot == null)
        {
            return;
        }
        while (m_statusEffects.Count > statusEffects.Count)
        {
            RectTransform last = m_statusEffects[m_statusEffects.Count - 1];
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
            Object.Destroy(last.gameObject);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            RectTransform row = Object.Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            row.gameObject.SetActive(true);
            m_statusEffects.Add(row);
        }
        int perRow = Mathf.Max(1, m_effectsPerRow);
        // Each row only gets its position and localized name. The game's status effect list also
        // shows each effect's icon and remaining time.
        for (int i = 0; i < statusEffects.Count; i++)
        {
            RectTransform row = m_statusEffects[i];
            row.anchoredPosition = new Vector2(i % perRow * -m_statusEffectSpacing, i / perRow * -m_statusEffectSpacing);
            TMP_Text name = row.GetComponentInChildren<TMP_Text>();
            if (name != null)
            {
                name.text = Localization.instance != null ? Localization.instance.Localize(statusEffects[i].m_name) : statusEffects[i].m_name;
            }
        }
    }

    /// <summary>Name, description and one requirement row per resource of the selected piece.</summary>
    public void SetupPieceInfo(Piece piece)
    {
        if (m_buildSelection != null)
        {
            m_buildSelection.text = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
        }
        if (m_pieceDescription != null)
        {
            m_pieceDescription.text = Localization.instance != null ? Localization.instance.Localize(piece.m_description) : piece.m_description;
        }
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            if (i < piece.m_resources.Length)
            {
                m_requirementItems[i].SetActive(true);
                InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], Player.m_localPlayer, false, 0, 1);
            }
            else
            {
                m_requirementItems[i].SetActive(false);
            }
        }
    }
}

/// <summary>Short messages: the latest one per screen position and the text shown.</summary>
public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public readonly List<string> m_messages = new List<string>();

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// The icon, showInLog and replace arguments are ignored in this stub. Every call at once
    /// overwrites the target text and adds to m_messages. The game's message HUD queues top-left
    /// messages with their icons and shows them in turn.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showInLog = false, bool replace = false)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1)
        {
            shown = shown + " x" + amount;
        }
        m_messages.Add(shown);
        TMP_Text target = type == MessageType.Center ? m_messageCenterText : m_messageText;
        if (target != null)
        {
            target.text = shown;
        }
    }
}

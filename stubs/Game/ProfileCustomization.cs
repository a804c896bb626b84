// Stand-in for the game's character customization screen (not the real game code): hair row and sex toggles.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The customization panel of the character creation screen. Its parts are children found by
/// path: "CusomizationPanel" holds "bkg", the hair row "HairPanel" (Topic, Selected, Left, Right)
/// and "SexPanel" (MaleToggle, FemaleToggle, each with a "Label"). Awake builds them when absent.
/// </summary>
public partial class PlayerCustomizaton : MonoBehaviour
{
    public string[] m_hairs = { "No hair", "Hair 1", "Hair 2", "Hair 3" };
    public int m_hairIndex;
    public TMP_Text m_selectedHair;
    public Toggle m_maleToggle;
    public Toggle m_femaleToggle;

    private void Awake()
    {
        Transform panel = transform.Find("CusomizationPanel");
        if (panel == null)
        {
            panel = CreateChild(transform, "CusomizationPanel");
            ((RectTransform)CreateChild(panel, "bkg")).sizeDelta = new Vector2(300f, 200f);
            Transform hair = CreateChild(panel, "HairPanel");
            CreateText(hair, "Topic", "Hair");
            CreateText(hair, "Selected", "");
            CreateChild(hair, "Left").gameObject.AddComponent<Button>();
            CreateChild(hair, "Right").gameObject.AddComponent<Button>();
            Transform sex = CreateChild(panel, "SexPanel");
            ToggleGroup group = sex.gameObject.AddComponent<ToggleGroup>();
            CreateToggle(sex, "MaleToggle", "Male", group, true);
            CreateToggle(sex, "FemaleToggle", "Female", group, false);
        }
        m_selectedHair = panel.Find("HairPanel/Selected").GetComponent<TMP_Text>();
        m_maleToggle = panel.Find("SexPanel/MaleToggle").GetComponent<Toggle>();
        m_femaleToggle = panel.Find("SexPanel/FemaleToggle").GetComponent<Toggle>();
        panel.Find("HairPanel/Left").GetComponent<Button>().onClick.AddListener(delegate { SetHair(m_hairIndex - 1); });
        panel.Find("HairPanel/Right").GetComponent<Button>().onClick.AddListener(delegate { SetHair(m_hairIndex + 1); });
    }

    private static Transform CreateChild(Transform parent, string name)
    {
        GameObject child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent, false);
        return child.transform;
    }

    private static void CreateText(Transform parent, string name, string text)
    {
        TextMeshProUGUI label = CreateChild(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
    }

    private static void CreateToggle(Transform parent, string name, string label, ToggleGroup group, bool isOn)
    {
        Transform toggleTransform = CreateChild(parent, name);
        CreateText(toggleTransform, "Label", label);
        Toggle toggle = toggleTransform.gameObject.AddComponent<Toggle>();
        toggle.group = group;
        toggle.isOn = isOn;
    }

    private void SetHair(int index)
    {
        m_hairIndex = (index % m_hairs.Length + m_hairs.Length) % m_hairs.Length;
    }

    /// <summary>Shows the selected hair while a player is being customized.</summary>
    private void Update()
    {
        if (GetPlayer() == null)
        {
            return;
        }
        m_selectedHair.text = m_hairs[m_hairIndex];
    }

    /// <summary>The preview player of the start screen this panel sits on (or the local player in game).</summary>
    public Player GetPlayer()
    {
        FejdStartup startup = GetComponentInParent<FejdStartup>();
        return startup != null ? startup.GetPreviewPlayer() : Player.m_localPlayer;
    }
}

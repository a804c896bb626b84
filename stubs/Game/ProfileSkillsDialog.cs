// Stand-in for the game's skills screen (not the real game code): one row per skill and the total.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Lists a player's skills as rows (name and level) under m_listRoot, with the sum in m_totalSkillText.</summary>
public partial class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public TMP_Text m_totalSkillText;

    /// <summary>Builds the screen's parts when none were given: a scroll view holding the list, and the total.</summary>
    private void Awake()
    {
        if (m_listRoot == null)
        {
            GameObject scroll = new GameObject("SkillsScroll", typeof(RectTransform), typeof(ScrollRect));
            scroll.transform.SetParent(transform, false);
            GameObject list = new GameObject("SkillElements", typeof(RectTransform));
            list.transform.SetParent(scroll.transform, false);
            m_listRoot = (RectTransform)list.transform;
        }
        if (m_totalSkillText == null)
        {
            GameObject total = new GameObject("TotalSkill", typeof(RectTransform), typeof(TextMeshProUGUI));
            total.transform.SetParent(transform, false);
            m_totalSkillText = total.GetComponent<TMP_Text>();
        }
    }

    /// <summary>Rebuilds the rows from Skills.GetSkillList() and shows the dialog.</summary>
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        for (int i = m_listRoot.childCount - 1; i >= 0; i--)
        {
            Transform old = m_listRoot.GetChild(i);
            old.SetParent(null, false);
            Destroy(old.gameObject);
        }
        float total = 0f;
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            GameObject row = m_elementPrefab != null ? Instantiate(m_elementPrefab, m_listRoot) : CreateRow();
            row.transform.Find("name").GetComponent<TMP_Text>().text =
                Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLower());
            row.transform.Find("level").GetComponent<TMP_Text>().text = ((int)skill.m_level).ToString();
            total += skill.m_level;
        }
        m_totalSkillText.text = ((int)total).ToString();
    }

    private GameObject CreateRow()
    {
        GameObject row = new GameObject("element", typeof(RectTransform));
        row.transform.SetParent(m_listRoot, false);
        GameObject name = new GameObject("name", typeof(RectTransform), typeof(TextMeshProUGUI));
        name.transform.SetParent(row.transform, false);
        GameObject level = new GameObject("level", typeof(RectTransform), typeof(TextMeshProUGUI));
        level.transform.SetParent(row.transform, false);
        return row;
    }
}

// Stand-in for the game's equipment visuals (not the real game code): shows the items a humanoid holds or carries on its back as child objects at the body's attach points.
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_backMelee;
    public Transform m_backTool;
    public SkinnedMeshRenderer m_bodyModel;
    public ZNetView m_nview;
    public bool m_isPlayer;
    public string m_rightItem = "";
    public string m_leftItem = "";
    public string m_rightBackItem = "";
    public string m_leftBackItem = "";
    public int m_currentRightItemHash;
    public int m_currentLeftItemHash;
    public int m_currentRightBackItemHash;
    public int m_currentLeftBackItemHash;
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
    public GameObject m_rightBackItemInstance;
    public GameObject m_leftBackItemInstance;

    protected void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_isPlayer = GetComponentInParent<Player>() != null;
        if (m_rightHand == null)
        {
            m_rightHand = transform;
        }
        if (m_leftHand == null)
        {
            m_leftHand = transform;
        }
        if (m_backMelee == null)
        {
            m_backMelee = transform;
        }
        if (m_backTool == null)
        {
            m_backTool = transform;
        }
    }

    public void SetRightItem(string name)
    {
        m_rightItem = name;
        UpdateVisuals();
    }

    public void SetLeftItem(string name)
    {
        m_leftItem = name;
        UpdateVisuals();
    }

    public void SetRightBackItem(string name)
    {
        m_rightBackItem = name;
        UpdateVisuals();
    }

    public void SetLeftBackItem(string name)
    {
        m_leftBackItem = name;
        UpdateVisuals();
    }

    /// <summary>Re-attaches every slot whose item changed; the left back item goes first so a pair shares the back.</summary>
    public void UpdateVisuals()
    {
        int rightHash = Hash(m_rightItem);
        if (rightHash != m_currentRightItemHash)
        {
            Object.Destroy(m_rightItemInstance);
            m_currentRightItemHash = rightHash;
            m_rightItemInstance = rightHash != 0 ? AttachItem(rightHash, 0, m_rightHand, true, false, 0) : null;
        }
        int leftHash = Hash(m_leftItem);
        if (leftHash != m_currentLeftItemHash)
        {
            Object.Destroy(m_leftItemInstance);
            m_currentLeftItemHash = leftHash;
            m_leftItemInstance = leftHash != 0 ? AttachItem(leftHash, 0, m_leftHand, true, false, 0) : null;
        }
        int leftBackHash = Hash(m_leftBackItem);
        int rightBackHash = Hash(m_rightBackItem);
        if (leftBackHash != m_currentLeftBackItemHash || rightBackHash != m_currentRightBackItemHash)
        {
            Object.Destroy(m_leftBackItemInstance);
            Object.Destroy(m_rightBackItemInstance);
            m_leftBackItemInstance = null;
            m_rightBackItemInstance = null;
            m_currentLeftBackItemHash = leftBackHash;
            m_currentRightBackItemHash = rightBackHash;
            if (leftBackHash != 0)
            {
                m_leftBackItemInstance = AttachItem(leftBackHash, 0, GetBackJoint(leftBackHash), false, true, 0);
            }
            if (rightBackHash != 0)
            {
                m_rightBackItemInstance = AttachItem(rightBackHash, 0, GetBackJoint(rightBackHash), false, true, 0);
            }
        }
    }

    /// <summary>Hangs a marker object named after the item's prefab on the joint.</summary>
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false, int layer = 0)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null)
        {
            return null;
        }
        // Only an empty object named after the prefab is hung on the joint, and variant,
        // enableEquipEffects, backAttach and layer go unused; the game's AttachItem places a copy
        // of the item's model there instead.
        GameObject instance = new GameObject(prefab.name);
        instance.transform.SetParent(joint, false);
        return instance;
    }

    private Transform GetBackJoint(int itemHash)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop != null && (drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
            || drop.m_itemData.m_shared.m_skillType == Skills.SkillType.Knives))
        {
            return m_backTool;
        }
        return m_backMelee;
    }

    private static int Hash(string name)
    {
        return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    }
}

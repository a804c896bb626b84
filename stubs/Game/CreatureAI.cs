// Stand-in for the game's creature AI (not the real game code): targeting, following and regeneration.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The shared AI of creatures. Each frame it runs UpdateAI and UpdateRegeneration; every live
/// AI is listed in BaseAIInstances.
/// </summary>
public partial class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();

    public ZNetView m_nview;
    public Character m_character;
    public float m_viewRange = 50f;
    public float m_hearRange = 20f;
    public float m_regenInterval = 10f;
    public bool m_alerted;

    private float m_regenTimer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        BaseAIInstances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        BaseAIInstances.Remove(this);
    }

    protected virtual void Update()
    {
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        UpdateAI(Time.deltaTime);
        UpdateRegeneration(Time.deltaTime);
    }

    /// <summary>The plain AI only watches: it is alerted while it can see an enemy.</summary>
    public virtual void UpdateAI(float dt)
    {
        m_alerted = FindEnemy() != null;
    }

    /// <summary>Heals 1% of the maximum health every m_regenInterval seconds while hurt.</summary>
    public void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer < m_regenInterval)
        {
            return;
        }
        m_regenTimer = 0f;
        if (m_character.GetHealth() < m_character.GetMaxHealth())
        {
            m_character.Heal(m_character.GetMaxHealth() * 0.01f, false);
        }
    }

    /// <summary>The nearest living enemy this AI can see, or null.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == m_character || other.IsDead() || !IsEnemy(m_character, other) || !CanSeeTarget(other))
            {
                continue;
            }
            float distance = Vector3.Distance(transform.position, other.transform.position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = other;
            }
        }
        return best;
    }

    /// <summary>Players and tamed creatures are on one side, wild creatures on the other.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        bool aFriendly = a.IsPlayer() || a.IsTamed();
        bool bFriendly = b.IsPlayer() || b.IsTamed();
        return aFriendly != bFriendly;
    }

    public virtual Character GetTargetCreature()
    {
        return null;
    }

    public bool CanSeeTarget(Character target)
    {
        return target != null && Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;
    }

    public bool CanHearTarget(Character target)
    {
        return target != null && Vector3.Distance(transform.position, target.transform.position) <= m_hearRange;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }
}

/// <summary>A monster's AI: keeps a target creature, and otherwise walks after its follow target.</summary>
public partial class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public GameObject m_follow;
    public float m_followDistance = 3f;

    /// <summary>Drops a dead target, picks a new one unless the character may not target others, else follows.</summary>
    public override void UpdateAI(float dt)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead())
        {
            m_targetCreature = null;
        }
        if (m_targetCreature == null && !m_character.m_aiCannotTargetOthers)
        {
            m_targetCreature = FindEnemy();
        }
        m_alerted = m_targetCreature != null;
        Vector3 toFollow = m_follow != null ? m_follow.transform.position - transform.position : Vector3.zero;
        if (m_targetCreature == null && toFollow.magnitude > m_followDistance)
        {
            m_character.SetMoveDir(toFollow.normalized);
        }
        else
        {
            m_character.SetMoveDir(Vector3.zero);
        }
    }

    public override Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }
}

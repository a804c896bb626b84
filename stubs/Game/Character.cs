// Stand-in for the game's living character (not the real game code): health, level, status effects, movement state and the damage a hit deals.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour, Hoverable
{
    public static List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public int m_level = 1;
    public bool m_tamed;
    public bool m_aiCannotTargetOthers;
    public Transform m_eye;
    public GameObject m_ragdoll;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public CapsuleCollider m_collider;
    public Rigidbody m_body;
    public SEMan m_seman;
    public Vector3 m_moveDir;
    public bool m_walk;
    public bool m_onGround = true;
    public bool m_swimming;
    public bool m_inAttack;
    public bool m_inDodge;
    public bool m_knockedBack;
    public bool m_staggering;
    public bool m_dead;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_collider = GetComponent<CapsuleCollider>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        if (m_eye == null)
        {
            m_eye = transform;
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    /// <summary>A tame creature shows its Tameable's hover text; any other character its name.</summary>
    public virtual string GetHoverText()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverText() : m_name;
    }

    public virtual string GetHoverName()
    {
        return m_name;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    /// <summary>
    /// This stub only changes the local field, while Valheim keeps the tame flag in the character's
    /// ZDO so that other clients see it.
    /// </summary>
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public float GetHealth()
    {
        return m_health;
    }

    public void SetHealth(float health)
    {
        m_health = Mathf.Clamp(health, 0f, GetMaxHealth());
    }

    public float GetMaxHealth()
    {
        return m_maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_health > health)
        {
            m_health = health;
        }
    }

    public void Heal(float hp, bool showText = true)
    {
        if (IsDead() || hp <= 0f)
        {
            return;
        }
        SetHealth(GetHealth() + hp);
    }

    public bool IsDead()
    {
        return m_dead;
    }

    /// <summary>A hit that is not blocked lowers health by its total damage; health at zero is death.</summary>
    public void Damage(HitData hit)
    {
        // The hit lands at once on this instance, whoever owns it, while Valheim's Damage sends
        // the hit to the owner through an RPC before health changes.
        if (IsDead())
        {
            return;
        }
        if (hit.m_blockable && BlockAttack(hit, hit.GetAttacker()))
        {
            return;
        }
        hit.ApplyResistance(GetDamageModifiers());
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    public virtual HitData.DamageModifiers GetDamageModifiers()
    {
        // This stub gives every damage type Normal, so ApplyResistance leaves the hit unscaled,
        // while Valheim returns the character's own damage modifiers.
        return default(HitData.DamageModifiers);
    }

    public virtual bool BlockAttack(HitData hit, Character attacker)
    {
        return false;
    }

    /// <summary>A dead character leaves a ragdoll carrying its loot, or drops the loot at once when it has none.</summary>
    public virtual void OnDeath()
    {
        CharacterDrop characterDrop = GetComponent<CharacterDrop>();
        if (m_ragdoll != null)
        {
            GameObject ragdoll = Object.Instantiate(m_ragdoll, transform.position, transform.rotation);
            ragdoll.GetComponent<Ragdoll>().Setup(m_moveDir, characterDrop);
        }
        else if (characterDrop != null)
        {
            CharacterDrop.DropItems(characterDrop.GenerateDropList(), GetCenterPoint(), 0.5f);
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    public virtual Skills GetSkills()
    {
        return null;
    }

    public float GetSkillLevel(Skills.SkillType skillType)
    {
        Skills skills = GetSkills();
        return skills != null ? skills.GetSkillLevel(skillType) : 0f;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        Skills skills = GetSkills();
        if (skills != null)
        {
            skills.RaiseSkill(skill, value);
        }
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public CapsuleCollider GetCollider()
    {
        return m_collider;
    }

    public Vector3 GetCenterPoint()
    {
        // This stub uses a fixed point one unit above the root, while Valheim takes the centre of
        // the collider's bounds.
        return transform.position + Vector3.up;
    }

    public Vector3 GetTopPoint()
    {
        return transform.position + Vector3.up * 2f;
    }

    public bool IsSwimming()
    {
        return m_swimming;
    }

    public bool IsOnGround()
    {
        return m_onGround;
    }

    public bool InAttack()
    {
        return m_inAttack;
    }

    public bool InDodge()
    {
        return m_inDodge;
    }

    public bool IsKnockedBack()
    {
        return m_knockedBack;
    }

    public bool IsStaggering()
    {
        return m_staggering;
    }

    public Vector3 GetMoveDir()
    {
        return m_moveDir;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public bool GetWalk()
    {
        return m_walk;
    }

    public void StopMovement()
    {
        m_moveDir = Vector3.zero;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public void OnAutoJump(Vector3 dir, float upVel, float forwardVel)
    {
        if (!IsOnGround() || IsDead() || InAttack() || InDodge() || IsKnockedBack())
        {
            return;
        }
        transform.position += Vector3.up * upVel * 0.1f + dir * forwardVel * 0.1f;
    }
}

// Stand-in for the game's status effects (not the real game code): timed effects on a character, the per-character manager that runs them, and the rested effect with its comfort search.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public StatusAttribute m_attributes;
    public Character m_character;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public StatusEffect Clone()
    {
        return (StatusEffect)MemberwiseClone();
    }

    [Flags]
    public enum StatusAttribute
    {
        None = 0,
        ColdResistance = 1,
        DoubleImpactDamage = 2,
        SailingPower = 4,
        TamingBoost = 8
    }
}

public partial class SE_Stats : StatusEffect
{
}

public partial class SE_Rested : SE_Stats
{
    /// <summary>Comfort pieces within ten metres of the point.</summary>
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(point, 10f, pieces);
        pieces.RemoveAll(piece => piece.m_comfort <= 0);
        return pieces;
    }
}

public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();

    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    public ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect effect = statusEffect.Clone();
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            if (m_statusEffects[i].NameHash() == nameHash)
            {
                m_statusEffects.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect.NameHash() == nameHash)
            {
                return effect;
            }
        }
        return null;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if ((effect.m_attributes & value) != 0)
            {
                return true;
            }
        }
        return false;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect effect = m_statusEffects[i];
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_statusEffects.RemoveAt(i);
            }
        }
    }
}

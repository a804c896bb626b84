// Stand-in for the game's weapon attack (not the real game code): the costs and animation of one swing, started by a humanoid and triggered once.
using System;
using UnityEngine;

[Serializable]
public partial class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public int m_currentAttackCainLevel;
    public int m_nextAttackChainLevel;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_reloadTime = 2f;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    /// <summary>Begins the swing: a chain continues from the previous attack when it follows quickly; the cost is paid up front.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack)
    {
        m_character = character;
        m_weapon = weapon;
        if (m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation && timeSinceLastAttack < 0.2f)
        {
            m_currentAttackCainLevel = previousAttack.m_nextAttackChainLevel;
        }
        else
        {
            m_currentAttackCainLevel = 0;
        }
        m_nextAttackChainLevel = m_attackChainLevels > 0 ? (m_currentAttackCainLevel + 1) % m_attackChainLevels : 0;
        Player player = character as Player;
        if (player != null)
        {
            if (!player.HaveStamina(m_attackStamina))
            {
                return false;
            }
            player.UseStamina(m_attackStamina);
        }
        return true;
    }

    /// <summary>The moment the swing lands: it trains the weapon's skill.</summary>
    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null)
        {
            return;
        }
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }
}

// Stand-in for the game's hit record (not the real game code): the damage of one hit by type, who dealt it, and the resistances that scale it.
using System;
using System.Collections.Generic;

public partial class HitData
{
    public DamageTypes m_damage;
    public HitType m_hitType;
    public bool m_blockable = true;
    public Character m_attackerCharacter;

    public Character GetAttacker()
    {
        // This stub keeps the attacker as a direct Character reference, while Valheim's HitData
        // stores its ZDOID and looks the character up by it.
        return m_attackerCharacter;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void ApplyResistance(DamageModifiers modifiers)
    {
        m_damage.m_blunt *= modifiers.GetFactor(modifiers.m_blunt);
        m_damage.m_slash *= modifiers.GetFactor(modifiers.m_slash);
        m_damage.m_pierce *= modifiers.GetFactor(modifiers.m_pierce);
        m_damage.m_fire *= modifiers.GetFactor(modifiers.m_fire);
        m_damage.m_frost *= modifiers.GetFactor(modifiers.m_frost);
        m_damage.m_lightning *= modifiers.GetFactor(modifiers.m_lightning);
        m_damage.m_poison *= modifiers.GetFactor(modifiers.m_poison);
        m_damage.m_spirit *= modifiers.GetFactor(modifiers.m_spirit);
    }

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite,
        Catapult,
        CinderFire,
        AshlandsOcean
    }

    [Flags]
    public enum DamageType
    {
        Damage = 1,
        Blunt = 2,
        Slash = 4,
        Pierce = 8,
        Chop = 16,
        Pickaxe = 32,
        Fire = 64,
        Frost = 128,
        Lightning = 256,
        Poison = 512,
        Spirit = 1024,
        Physical = Blunt | Slash | Pierce | Chop | Pickaxe,
        Elemental = Fire | Frost | Lightning
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        /// <summary>A pair replaces a modifier only when it is stronger, as worn armour does.</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null)
            {
                return;
            }
            foreach (DamageModPair pair in modifiers)
            {
                if ((pair.m_type & DamageType.Blunt) != 0) ApplyIfMultiplier(pair.m_modifier, ref m_blunt);
                if ((pair.m_type & DamageType.Slash) != 0) ApplyIfMultiplier(pair.m_modifier, ref m_slash);
                if ((pair.m_type & DamageType.Pierce) != 0) ApplyIfMultiplier(pair.m_modifier, ref m_pierce);
                if ((pair.m_type & DamageType.Chop) != 0) ApplyIfMultiplier(pair.m_modifier, ref m_chop);
                if ((pair.m_type & DamageType.Pickaxe) != 0) ApplyIfMultiplier(pair.m_modifier, ref m_pickaxe);
                if ((pair.m_type & DamageType.Fire) != 0) ApplyIfMultiplier(pair.m_modifier, ref m_fire);
                if ((pair.m_type & DamageType.Frost) != 0) ApplyIfMultiplier(pair.m_modifier, ref m_frost);
                if ((pair.m_type & DamageType.Lightning) != 0) ApplyIfMultiplier(pair.m_modifier, ref m_lightning);
                if ((pair.m_type & DamageType.Poison) != 0) ApplyIfMultiplier(pair.m_modifier, ref m_poison);
                if ((pair.m_type & DamageType.Spirit) != 0) ApplyIfMultiplier(pair.m_modifier, ref m_spirit);
            }
        }

        public float GetFactor(DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune: return 0f;
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        private void ApplyIfMultiplier(DamageModifier modifier, ref DamageModifier current)
        {
            if (current == DamageModifier.Ignore || current == DamageModifier.Immune)
            {
                return;
            }
            if (modifier == DamageModifier.Ignore || modifier == DamageModifier.Immune || GetFactor(modifier) < GetFactor(current))
            {
                current = modifier;
            }
        }
    }
}

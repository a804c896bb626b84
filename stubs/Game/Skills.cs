// Stand-in for the game's skills component (not the real game code): the skill definitions a character can learn and the levels it has reached.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public List<SkillDef> m_skills = new List<SkillDef>();
    [NonSerialized]
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    protected virtual void Awake()
    {
        m_player = GetComponent<Player>();
    }

    /// <summary>Every skill the character has started, in no particular order.</summary>
    public List<Skill> GetSkillList()
    {
        return new List<Skill>(m_skillData.Values);
    }

    public float GetSkillLevel(SkillType skillType)
    {
        Skill skill;
        if (m_skillData.TryGetValue(skillType, out skill))
        {
            return skill.m_level;
        }
        return 0f;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return GetSkillLevel(skillType) / 100f;
    }

    public Skill GetSkill(SkillType skillType)
    {
        Skill skill;
        if (m_skillData.TryGetValue(skillType, out skill))
        {
            return skill;
        }
        SkillDef def = GetSkillDef(skillType);
        if (def == null)
        {
            return null;
        }
        skill = new Skill(def);
        m_skillData[skillType] = skill;
        return skill;
    }

    public SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef def in m_skills)
        {
            if (def.m_skill == type)
            {
                return def;
            }
        }
        return null;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }
        Skill skill = GetSkill(skillType);
        if (skill == null)
        {
            return;
        }
        skill.Raise(factor);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (Skill skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = pkg.ReadSingle();
            Skill skill = GetSkill(type);
            if (skill != null)
            {
                skill.m_level = level;
                skill.m_accumulator = accumulator;
            }
        }
    }

    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        /// <summary>Each raise adds the definition's step times the factor; a full point lifts the level by one, up to 100.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }
            m_accumulator += m_info.m_increseStep * factor;
            // The level goes up whenever the accumulator reaches one point, at every level. The
            // game's class works differently: there, the amount needed for the next level grows as
            // the level rises.
            if (m_accumulator >= 1f)
            {
                m_level = Mathf.Min(m_level + 1f, 100f);
                m_accumulator = 0f;
                return true;
            }
            return false;
        }
    }
}

// Stand-in for the game, written for this plug-in: Skills.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public const float c_maxLevel = 100f;

    /// <summary>Part of every level lost on death.</summary>
    public float m_DeathLowerFactor = 0.25f;
    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public void Awake()
    {
        m_player = GetComponent<Player>();
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill))
        {
            return skill;
        }
        SkillDef def = m_skills.Find(d => d.m_skill == skillType);
        if (def == null)
        {
            // A skill type added by a mod has no definition here; it gets a plain one.
            def = new SkillDef { m_skill = skillType };
            m_skills.Add(def);
        }
        skill = new Skill(def);
        m_skillData[skillType] = skill;
        return skill;
    }

    public List<Skill> GetSkillList()
    {
        return new List<Skill>(m_skillData.Values);
    }

    public float GetSkillLevel(SkillType skillType)
    {
        return skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    }

    /// <summary>The level as a fraction of the highest level, 0 to 1.</summary>
    public float GetSkillFactor(SkillType skillType)
    {
        return Mathf.Clamp01(GetSkillLevel(skillType) / c_maxLevel);
    }

    /// <summary>Practice: fills the skill's accumulator and raises the level when it is full. All raises every skill known.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }
        if (m_player != null)
        {
            m_player.GetSEMan().ModifyRaiseSkill(skillType, ref factor);
        }
        if (skillType == SkillType.All)
        {
            foreach (Skill each in GetSkillList())
            {
                each.Raise(factor);
            }
            return;
        }
        GetSkill(skillType).Raise(factor);
    }

    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }

    public void OnDeath()
    {
        LowerAllSkills(m_DeathLowerFactor);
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

        /// <summary>Practice needed to pass the current level; it grows with the level.</summary>
        public float GetNextLevelRequirement()
        {
            return Mathf.Pow(Mathf.Floor(m_level) + 1f, 1.5f) * 0.5f + 0.5f;
        }

        /// <summary>Adds practice; true when a new level was reached.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= c_maxLevel)
            {
                return false;
            }
            m_accumulator += m_info.m_increseStep * factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need)
            {
                return false;
            }
            m_level = Mathf.Min(c_maxLevel, Mathf.Floor(m_level) + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public float m_increseStep = 1f;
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
        Crossbows = 14,
        Sneak = 101,
        Run = 102,
        All = 999,
    }
}

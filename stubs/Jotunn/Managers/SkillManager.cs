// Stand-in for Jotunn, written for this plug-in: SkillManager.
using System;
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    /// <summary>
    /// Mods' skills: each gets the SkillType of its identifier's stable hash, and its definition
    /// joins the skill definitions of each Skills component that wakes.
    /// </summary>
    public class SkillManager
    {
        private static SkillManager s_instance;
        public static SkillManager Instance => s_instance ?? (s_instance = new SkillManager());

        internal readonly Dictionary<Skills.SkillType, SkillConfig> CustomSkills = new Dictionary<Skills.SkillType, SkillConfig>();

        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier))
                throw new ArgumentException("A skill needs an identifier", nameof(skillConfig));
            var type = (Skills.SkillType)Math.Abs(skillConfig.Identifier.GetStableHashCode());
            if (!CustomSkills.ContainsKey(type)) CustomSkills.Add(type, skillConfig);
            return type;
        }

        /// <summary>Adds the definitions of the mods' skills to a waking Skills component.</summary>
        internal void AddSkillDefs(Skills skills)
        {
            foreach (KeyValuePair<Skills.SkillType, SkillConfig> custom in CustomSkills)
            {
                if (skills.m_skills.Exists(d => d.m_skill == custom.Key)) continue;
                skills.m_skills.Add(new Skills.SkillDef { m_skill = custom.Key, m_increseStep = custom.Value.IncreaseStep });
            }
        }
    }
}

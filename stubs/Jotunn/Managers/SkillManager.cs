// Stand-in for Jotunn, written for this plug-in: SkillManager.
using System;
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    /// <summary>
    /// Mods' skills: each gets the SkillType of its identifier's stable hash, and its definition
    /// joins the game's skill definitions when a Skills component wakes.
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

        /// <summary>The game's definition of a mod's skill; null for the game's own skills.</summary>
        internal Skills.SkillDef GetSkillDef(Skills.SkillType type)
        {
            if (!CustomSkills.TryGetValue(type, out SkillConfig config)) return null;
            return new Skills.SkillDef { m_skill = type, m_increseStep = config.IncreaseStep };
        }
    }
}

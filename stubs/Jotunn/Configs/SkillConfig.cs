// Stand-in for Jotunn, written for this plug-in: SkillConfig.
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>A custom skill; its SkillType is the stable hash of Identifier.</summary>
    public class SkillConfig
    {
        public string Identifier;
        public string Name;
        public string Description;
        public Sprite Icon;
        public float IncreaseStep = 1f;
    }
}

// Stand-in for Jotunn, written for this plug-in: CustomStatusEffect.
namespace Jotunn.Entities
{
    /// <summary>A mod's status effect for the game's ObjectDB (ItemManager.AddStatusEffect).</summary>
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }
}

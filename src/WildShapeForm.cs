/*
 * Describes an animal form's health and damage modifiers, and the status effect that forces them
 * onto the wearer, with extra swimming rules when Species is "seal".
 */
namespace FairyRace
{
    // Health and damage modifiers of an animal form.
    public struct CreatureStats
    {
        public readonly float Health;
        public readonly HitData.DamageModifier Blunt;
        public readonly HitData.DamageModifier Slash;
        public readonly HitData.DamageModifier Pierce;
        public readonly HitData.DamageModifier Chop;
        public readonly HitData.DamageModifier Pickaxe;
        public readonly HitData.DamageModifier Fire;
        public readonly HitData.DamageModifier Frost;
        public readonly HitData.DamageModifier Lightning;
        public readonly HitData.DamageModifier Poison;
        public readonly HitData.DamageModifier Spirit;

        /// <summary>
        /// Omits spirit, which then defaults to Immune.
        /// </summary>
        public CreatureStats(float health, HitData.DamageModifier blunt, HitData.DamageModifier slash, HitData.DamageModifier pierce, HitData.DamageModifier fire, HitData.DamageModifier frost, HitData.DamageModifier lightning, HitData.DamageModifier poison)
            : this(health, blunt, slash, pierce, fire, frost, lightning, poison, HitData.DamageModifier.Immune)
        {
        }

        public CreatureStats(float health, HitData.DamageModifier blunt, HitData.DamageModifier slash, HitData.DamageModifier pierce, HitData.DamageModifier fire, HitData.DamageModifier frost, HitData.DamageModifier lightning, HitData.DamageModifier poison, HitData.DamageModifier spirit)
        {
            Health = health;
            Blunt = blunt;
            Slash = slash;
            Pierce = pierce;
            // Chop and pickaxe are always Immune, whichever constructor is used.
            Chop = HitData.DamageModifier.Immune;
            Pickaxe = HitData.DamageModifier.Immune;
            Fire = fire;
            Frost = frost;
            Lightning = lightning;
            Poison = poison;
            Spirit = spirit;
        }
    }

    // Status effect worn while in an animal form.
    public class SE_WildShapeForm : StatusEffect
    {
        /// <summary>
        /// Species is compared with the exact string "seal", case included.
        /// </summary>
        public CreatureStats Stats;
        public string Species;
        private const float SealSwimStaminaRegenMultiplier = 3f;

        /// <summary>
        /// Overwrites all ten modifiers with the form's values instead of combining them, so
        /// whatever modifiers were passed in are replaced.
        /// </summary>
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            modifiers.m_blunt = Stats.Blunt;
            modifiers.m_slash = Stats.Slash;
            modifiers.m_pierce = Stats.Pierce;
            modifiers.m_chop = Stats.Chop;
            modifiers.m_pickaxe = Stats.Pickaxe;
            modifiers.m_fire = Stats.Fire;
            modifiers.m_frost = Stats.Frost;
            modifiers.m_lightning = Stats.Lightning;
            modifiers.m_poison = Stats.Poison;
            modifiers.m_spirit = Stats.Spirit;
        }

        // Seals swim for free.
        public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            if (Species == "seal")
                staminaUse = 0f;
        }

        /// <summary>
        /// Stamina regen triples only while a seal form is swimming, so 6 becomes 18. Other
        /// species, and seals out of the water, are unchanged.
        /// </summary>
        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            if (Species == "seal" && m_character != null && m_character.IsSwimming())
                staminaRegen *= SealSwimStaminaRegenMultiplier;
        }
    }
}

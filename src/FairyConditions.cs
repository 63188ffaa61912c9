/*
 * Builds the mod's custom conditions once as status-effect objects. Each is registered with
 * Jotunn's ItemManager and kept as a local template keyed by the stable hash of its name. Apply
 * and Has work by those hashes through a character's SEMan. The Frightened patch replaces a
 * monster's AI update with fleeing from the nearest player while FefCond reports the Frightened
 * condition.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Custom conditions as status effects.
    /// </summary>
    public static class FairyStatusEffects
    {
        /// <summary>
        /// Template and Apply find the effect registered below only if this hash equals the stable
        /// hash of "SE_FairyDeityBlessing".
        /// </summary>
        public static readonly int DeityBlessing = FairyDeities.BlessingHash;
        /// <summary>
        /// Each of these is the hash of the id string passed to Stats or Ward below, so the two
        /// must change together.
        /// </summary>
        public static readonly int GroveFavor = StringExtensionMethods.GetStableHashCode("SE_FairyGroveFavor");
        public static readonly int ArcaneInsight = StringExtensionMethods.GetStableHashCode("SE_FairyArcaneInsight");
        public static readonly int Prone = StringExtensionMethods.GetStableHashCode("SE_FairyProne");
        public static readonly int Frightened = StringExtensionMethods.GetStableHashCode("SE_FairyFrightened");
        public static readonly int Restrained = StringExtensionMethods.GetStableHashCode("SE_FairyRestrained");
        public static readonly int Striding = StringExtensionMethods.GetStableHashCode("SE_FairyBootsStriding");
        public static readonly int FeatherFall = StringExtensionMethods.GetStableHashCode("SE_FairyRingFeatherFall");
        public static readonly int Elvenkind = StringExtensionMethods.GetStableHashCode("SE_FairyCloakElvenkind");
        public static readonly int Inspired = StringExtensionMethods.GetStableHashCode("SE_FairyInspired");
        public static readonly int LordlyMight = StringExtensionMethods.GetStableHashCode("SE_FairyLordlyMight");
        public static readonly int RodWard = StringExtensionMethods.GetStableHashCode("SE_FairyRodWard");

        /// <summary>
        /// Keyed the same way Add computes its key, from the effect's name.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, StatusEffect> s_templates =
            new System.Collections.Generic.Dictionary<int, StatusEffect>();

        /// <summary>
        /// Set before the try block, so a registration that throws partway is not retried, and
        /// effects added before the failure stay registered.
        /// </summary>
        private static bool s_done;

        public static void Register()
        {
            if (s_done) return;
            s_done = true;

            try
            {
                // In Valheim's base StatusEffect a ttl of 0 sets no timer, so Downed and the item
                // effects last until they are removed.
                Add(Stats("SE_FairyDeityBlessing", "Divine Blessing", "Your deity's boon is doubled.", 600f, null,
                    s => { }));

                Add(Stats("SE_FairyGroveFavor", "Grove's Favor", "Faster health and stamina regeneration.", 600f,
                    "icon_spell_goodberry", s =>
                    {
                        s.m_healthRegenMultiplier = 1.5f;
                        s.m_staminaRegenMultiplier = 1.5f;
                    }));

                Add(Stats("SE_FairyArcaneInsight", "Arcane Insight", "Faster Eitr regeneration.", 600f, "icon_spell_magearmor",
                    s => { s.m_eitrRegenMultiplier = 1.6f; }));

                // A -0.85 speed modifier leaves about 15% of normal speed; Downed and Restrained
                // use -1 to stop movement.
                Add(Stats("SE_FairyProne", "Prone", "Knocked flat: barely able to move.", 2f, null,
                    s => { s.m_speedModifier = -0.85f; }));
                Add(Stats("SE_FairyFrightened", "Frightened", "Fleeing in terror.", 5f, null, s => { }));
                Add(Stats("SE_FairyDowned", "Downed", "At 0 health: making death saving throws. Any healing gets you back up.", 0f, null,
                    s =>
                    {
                        s.m_speedModifier = -1f;
                        s.m_healthRegenMultiplier = 0f;
                        s.m_staminaRegenMultiplier = 0f;
                    }));
                Add(Stats("SE_FairyRestrained", "Restrained", "Held fast: can't move.", 4f, null,
                    s => { s.m_speedModifier = -1f; }));
                Add(Stats("SE_FairyInspired", "Inspired", "A bard's song drives you on: +10% damage and faster stamina recovery.", 30f, null,
                    s =>
                    {
                        // With the skill set to All, the damage multiplier applies to attacks with
                        // any skill: 1.10 here and 1.25 for Lordly Might.
                        s.m_modifyAttackSkill = Skills.SkillType.All;
                        s.m_damageModifier = 1.10f;
                        s.m_staminaRegenMultiplier = 1.2f;
                    }));

                Add(Stats("SE_FairyBootsStriding", "Boots of Striding and Springing", "+15% movement speed and higher jumps.", 0f, null,
                    s =>
                    {
                        s.m_speedModifier = 0.15f;
                        s.m_jumpModifier = new Vector3(0f, 0.3f, 0f);
                    }));
                Add(Stats("SE_FairyRingFeatherFall", "Ring of Feather Falling", "You take no fall damage.", 0f, null,
                    s =>
                    {
                        // -1 cancels fall damage, and fall speed is capped at 10.
                        s.m_fallDamageModifier = -1f;
                        s.m_maxMaxFallSpeed = 10f;
                    }));
                Add(Stats("SE_FairyCloakElvenkind", "Cloak of Elvenkind", "Harder to see and hear.", 0f, null,
                    s =>
                    {
                        s.m_stealthModifier = -0.30f;
                        s.m_noiseModifier = -0.30f;
                    }));
                Add(Stats("SE_FairyLordlyMight", "Lordly Might", "The rod's surge of might: +25% damage.", 60f, null,
                    s =>
                    {
                        s.m_modifyAttackSkill = Skills.SkillType.All;
                        s.m_damageModifier = 1.25f;
                    }));
                // Ward sets only the name, tooltip and a 30 second ttl on a shield effect.
                Add(Ward("SE_FairyRodWard", "Rod of Absorption", "A ward soaks up the next 100 damage.", 30f));
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("FairyStatusEffects: registration failed: " + e);
            }
        }

        /// <summary>
        /// se.name must be the id, because Add derives the lookup hash from it; setup runs last so
        /// it can override any default.
        /// </summary>
        private static SE_Stats Stats(string id, string name, string tooltip, float ttl, string icon,
            System.Action<SE_Stats> setup)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = id;
            se.m_name = name;
            se.m_tooltip = tooltip;
            se.m_ttl = ttl;
            if (icon != null) se.m_icon = FairyEmbeddedIcons.GetSprite(icon);
            setup(se);
            return se;
        }

        /// <summary>
        /// A shield effect with its timing set, for wards that soak up damage.
        /// </summary>
        private static SE_Shield Ward(string id, string name, string tooltip, float ttl)
        {
            var se = ScriptableObject.CreateInstance<SE_Shield>();
            se.name = id;
            se.m_name = name;
            se.m_tooltip = tooltip;
            se.m_ttl = ttl;
            return se;
        }

        /// <summary>
        /// Returns null for an unknown hash or before Register has run.
        /// </summary>
        public static StatusEffect Template(int hash)
        {
            return s_templates.TryGetValue(hash, out var se) ? se : null;
        }

        /// <summary>
        /// A repeated name overwrites the local template; the false argument skips Jotunn's
        /// mock-reference fixing.
        /// </summary>
        private static void Add(StatusEffect se)
        {
            s_templates[StringExtensionMethods.GetStableHashCode(se.name)] = se;
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }

        /// <summary>
        /// The default ttl of -1 keeps the template's duration. resetTime restarts an effect that
        /// is already present. A positive ttl, for example Prone at 2, overrides the duration on
        /// the returned effect.
        /// </summary>
        public static void Apply(Character c, int hash, float ttl = -1f)
        {
            var sem = c != null ? c.GetSEMan() : null;
            if (sem == null) return;
            var se = sem.AddStatusEffect(hash, resetTime: true);
            if (se != null && ttl > 0f) se.m_ttl = ttl;
        }

        /// <summary>
        /// A null character or missing SEMan counts as not having the effect.
        /// </summary>
        public static bool Has(Character c, int hash) => c != null && c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(hash);
    }

    /// <summary>Frightened makes a creature run from the closest player.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class FairyCondition_Frightened_Patch
    {
        /// <summary>
        /// Returning false skips the original UpdateAI, and __result true reports the update as
        /// handled; with no player within 60 m the normal AI runs.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            var c = __instance.m_character;
            if (c == null || !FefCond.Has(c, Cond.Frightened)) return true;
            var player = Player.GetClosestPlayer(c.transform.position, 60f);
            if (player == null) return true;
            __instance.Flee(dt, player.transform.position);
            __result = true;
            return false;
        }
    }
}

using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The thirteen 5e damage types on the game's damage fields. Types with a field of their own keep
    /// it (fire, cold as frost, lightning, poison, radiant as spirit, and the three weapon types);
    /// acid shares poison, thunder shares blunt, and force, necrotic and psychic ride the plain damage
    /// field. A hit can be tagged with its 5e type so the traits that care (a creature's resistances,
    /// Thought Shield, Protection from Energy) can tell which it is.
    /// </summary>
    public static class FefDamage
    {
        /// <summary>5e resistances, immunities and vulnerabilities for the types the game has no field for.</summary>
        public static ConfigEntry<bool> TrueTypes;

        private sealed class Tag
        {
            public Dmg5 Type;
            public bool Saved;
        }

        private static readonly ConditionalWeakTable<HitData, Tag> s_tags = new ConditionalWeakTable<HitData, Tag>();

        public static void Init(ConfigFile cfg)
        {
            TrueTypes = cfg.Bind("2 House Rules", "TrueDamageTypes", true, FairyRacePlugin.AdminOnly(
                "Acid, thunder, force, necrotic and psychic damage follow the creature's 5e resistances, immunities and vulnerabilities " +
                "(the game itself only knows its own damage types)."));
        }

        /// <summary>Lower-case name, as a rules text writes it.</summary>
        public static string Name(Dmg5 t)
        {
            return t == Dmg5.None ? "untyped" : t.ToString().ToLowerInvariant();
        }

        public static Color Tint(Dmg5 t)
        {
            switch (t)
            {
                case Dmg5.Acid: return new Color(0.55f, 0.95f, 0.2f);
                case Dmg5.Cold: return new Color(0.55f, 0.85f, 1f);
                case Dmg5.Fire: return new Color(1f, 0.5f, 0.15f);
                case Dmg5.Force: return new Color(0.65f, 0.45f, 1f);
                case Dmg5.Lightning: return new Color(0.7f, 0.8f, 1f);
                case Dmg5.Necrotic: return new Color(0.35f, 0.75f, 0.35f);
                case Dmg5.Poison: return new Color(0.45f, 0.8f, 0.2f);
                case Dmg5.Psychic: return new Color(1f, 0.45f, 0.85f);
                case Dmg5.Radiant: return new Color(1f, 0.9f, 0.45f);
                case Dmg5.Thunder: return new Color(0.45f, 0.55f, 1f);
                case Dmg5.Bludgeoning:
                case Dmg5.Piercing:
                case Dmg5.Slashing: return new Color(0.85f, 0.85f, 0.85f);
                default: return Color.white;
            }
        }

        /// <summary>Adds an amount of a 5e type to the field that carries it.</summary>
        public static void Add(ref HitData.DamageTypes d, Dmg5 t, float amount)
        {
            switch (t)
            {
                case Dmg5.Acid:
                case Dmg5.Poison: d.m_poison += amount; break;
                case Dmg5.Bludgeoning:
                case Dmg5.Thunder: d.m_blunt += amount; break;
                case Dmg5.Cold: d.m_frost += amount; break;
                case Dmg5.Fire: d.m_fire += amount; break;
                case Dmg5.Lightning: d.m_lightning += amount; break;
                case Dmg5.Piercing: d.m_pierce += amount; break;
                case Dmg5.Radiant: d.m_spirit += amount; break;
                case Dmg5.Slashing: d.m_slash += amount; break;
                default: d.m_damage += amount; break;
            }
        }

        public static HitData.DamageTypes Make(Dmg5 t, float amount)
        {
            var d = new HitData.DamageTypes();
            Add(ref d, t, amount);
            return d;
        }

        /// <summary>Multiplies the field that carries a 5e type.</summary>
        public static void Scale(ref HitData.DamageTypes d, Dmg5 t, float mult)
        {
            switch (t)
            {
                case Dmg5.None: return;
                case Dmg5.Acid:
                case Dmg5.Poison: d.m_poison *= mult; break;
                case Dmg5.Bludgeoning:
                case Dmg5.Thunder: d.m_blunt *= mult; break;
                case Dmg5.Cold: d.m_frost *= mult; break;
                case Dmg5.Fire: d.m_fire *= mult; break;
                case Dmg5.Lightning: d.m_lightning *= mult; break;
                case Dmg5.Piercing: d.m_pierce *= mult; break;
                case Dmg5.Radiant: d.m_spirit *= mult; break;
                case Dmg5.Slashing: d.m_slash *= mult; break;
                default: d.m_damage *= mult; break;
            }
        }

        private static float Amount(HitData.DamageTypes d, Dmg5 t)
        {
            // The field's own amount: scaling a copy to nothing and measuring what went.
            HitData.DamageTypes one = d;
            float before = one.GetTotalDamage();
            Scale(ref one, t, 0f);
            return before - one.GetTotalDamage();
        }

        /// <summary>Marks a hit as this 5e type.</summary>
        public static void TagHit(HitData hit, Dmg5 t)
        {
            if (hit == null)
            {
                return;
            }
            s_tags.GetOrCreateValue(hit).Type = t;
        }

        /// <summary>The type a hit was tagged with, or None.</summary>
        public static Dmg5 TagOf(HitData hit)
        {
            return hit != null && s_tags.TryGetValue(hit, out Tag tag) ? tag.Type : Dmg5.None;
        }

        /// <summary>Marks a hit whose target made its save (the damage is already cut).</summary>
        public static void MarkSaved(HitData hit)
        {
            if (hit != null)
            {
                s_tags.GetOrCreateValue(hit).Saved = true;
            }
        }

        /// <summary>The hit's 5e type: its tag, else the type of its biggest damage field.</summary>
        public static Dmg5 FromHit(HitData hit)
        {
            if (hit == null)
            {
                return Dmg5.None;
            }
            Dmg5 tag = TagOf(hit);
            if (tag != Dmg5.None)
            {
                return tag;
            }
            HitData.DamageTypes d = hit.m_damage;
            Dmg5 best = Dmg5.None;
            float most = 0f;
            void Try(float v, Dmg5 t)
            {
                if (v > most)
                {
                    most = v;
                    best = t;
                }
            }
            Try(d.m_blunt, Dmg5.Bludgeoning);
            Try(d.m_slash, Dmg5.Slashing);
            Try(d.m_pierce, Dmg5.Piercing);
            Try(d.m_fire, Dmg5.Fire);
            Try(d.m_frost, Dmg5.Cold);
            Try(d.m_lightning, Dmg5.Lightning);
            Try(d.m_poison, Dmg5.Poison);
            Try(d.m_spirit, Dmg5.Radiant);
            Try(d.m_damage, Dmg5.Force);
            return best;
        }

        /// <summary>A spell's damage type: its data row, else what its name says.</summary>
        public static Dmg5 SpellType(FairyAbility a)
        {
            if (FefSpellData.TryGet(a, out FefSpell sd) && sd.Damage != Dmg5.None)
            {
                return sd.Damage;
            }
            string n = a.ToString();
            if (Has(n, "Fire", "Flame", "Burn", "Scorch", "Meteor", "Inferno")) return Dmg5.Fire;
            if (Has(n, "Frost", "Ice", "Cold", "Snow", "Freez")) return Dmg5.Cold;
            if (Has(n, "Lightning", "Shock", "Storm", "Call")) return Dmg5.Lightning;
            if (Has(n, "Thunder", "Shatter")) return Dmg5.Thunder;
            if (Has(n, "Acid")) return Dmg5.Acid;
            if (Has(n, "Poison", "Venom", "Cloudkill")) return Dmg5.Poison;
            if (Has(n, "Necro", "Blight", "Chill", "Vampir", "Harm", "Finger")) return Dmg5.Necrotic;
            if (Has(n, "Psychic", "Mind", "Mockery", "Dissonant")) return Dmg5.Psychic;
            if (Has(n, "Sacred", "Radiant", "Divine", "Sun", "Guiding", "Dawn", "Holy", "Smite")) return Dmg5.Radiant;
            if (Has(n, "Magic", "Eldritch", "Force", "Disintegrate", "Arcane")) return Dmg5.Force;
            return Dmg5.None;
        }

        private static bool Has(string n, params string[] parts)
        {
            foreach (string p in parts)
            {
                if (n.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The types the game has no damage field of its own for.</summary>
        private static bool Shared(Dmg5 t)
        {
            return t == Dmg5.Acid || t == Dmg5.Thunder || t == Dmg5.Force || t == Dmg5.Necrotic || t == Dmg5.Psychic;
        }

        /// <summary>
        /// A creature's 5e resistance, immunity or vulnerability against a type that shares a field:
        /// the part of the hit in that field is halved, zeroed or doubled. Returns the note to show,
        /// or null when nothing applied.
        /// </summary>
        public static string ApplyTrueDamageTraits(Character target, HitData hit, Dmg5 t)
        {
            if (target == null || hit == null || !Shared(t) || (TrueTypes != null && !TrueTypes.Value))
            {
                return null;
            }
            FefProfile p = FefCreatures.Of(target);
            if (p == null)
            {
                return null;
            }
            if (p.Immune.Contains(t))
            {
                Scale(ref hit.m_damage, t, 0f);
                return "immune to " + Name(t);
            }
            if (p.Resist.Contains(t))
            {
                Scale(ref hit.m_damage, t, 0.5f);
                return "resists " + Name(t);
            }
            if (p.Vuln.Contains(t))
            {
                Scale(ref hit.m_damage, t, 2f);
                return "vulnerable to " + Name(t);
            }
            return null;
        }

        /// <summary>
        /// Radiant rides the game's spirit field, which only undead feel. Against anything else the
        /// radiant part moves to the plain damage field, so radiant hurts the living as 5e has it.
        /// Returns a note when radiant met a creature resisting or immune to it.
        /// </summary>
        public static string ApplyRadiantBonus(Character target, HitData hit, Dmg5 t)
        {
            if (target == null || hit == null || t != Dmg5.Radiant || hit.m_damage.m_spirit <= 0f)
            {
                return null;
            }
            FefProfile p = FefCreatures.Of(target);
            if (p != null && p.Immune.Contains(Dmg5.Radiant))
            {
                hit.m_damage.m_spirit = 0f;
                return "immune to radiant";
            }
            if (FefCreatures.IsUndead(target))
            {
                return null;
            }
            float r = hit.m_damage.m_spirit * (p != null && p.Resist.Contains(Dmg5.Radiant) ? 0.5f : 1f);
            hit.m_damage.m_spirit = 0f;
            hit.m_damage.m_damage += r;
            return p != null && p.Resist.Contains(Dmg5.Radiant) ? "resists radiant" : null;
        }

        /// <summary>
        /// The local player's 5e defences against a hit: immunity to a damage type from a worn item
        /// (a periapt against poison and the like), and resistance to all damage while petrified.
        /// </summary>
        public static void ApplyPlayerResistances(Player p, HitData hit)
        {
            if (p == null || hit == null)
            {
                return;
            }
            foreach (SrdItemDef d in FefSrdItems.Active(p))
            {
                foreach (string im in d.Immune)
                {
                    if (FefCreatures.TryDmg(im, out Dmg5 t) && Amount(hit.m_damage, t) > 0f)
                    {
                        Scale(ref hit.m_damage, t, 0f);
                    }
                }
            }
            if (FefCond.Has(p, Cond.Petrified))
            {
                hit.m_damage.Modify(0.5f);
            }
        }
    }
}

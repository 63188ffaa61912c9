/*
 * Gives each subclass one high-level passive effect and applies those effects to the local
 * player's combat and health. The All table holds one Cap per subclass; For returns the player's
 * entry only once their level reaches PlayerLevel.Phb of the listed level. A Harmony prefix on
 * Character.Damage scales the local player's hits on non-players through OutMult. OnHurt scales
 * incoming damage, deals melee retaliation and keeps the player at 1 health under Rage Beyond
 * Death. A Player.Update postfix runs Tick for the local player only, about once a second, for
 * regeneration and the Tactician's superiority die. Timers and counters are static, so every
 * player shares them.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // One high-level passive effect per subclass.
    public static class FefSubclassCapstones
    {
        /// <summary>
        /// Counts how often each effect has fired; they only increase.
        /// </summary>
        public static int Undyings;
        public static int Thorns;
        public static int Regens;
        /// <summary>
        /// Starts far in the past so the first lethal hit can trigger Undying straight away.
        /// </summary>
        static float s_undyingAt = -999f;   // one Undying per half-minute, even under a burst of hits

        /// <summary>
        /// Decides which hook reads Amount: multipliers for Out, Spell and In, a flat bonus for
        /// Check, the lowest crit roll for Crit, health a second for Regen, and a damage share for
        /// Thorns.
        /// </summary>
        public enum Fx { Out, Spell, In, Thorns, Regen, Undying, Check, Crit, Regain }
        /// <summary>
        /// Extra condition an effect needs before it applies; Always never blocks.
        /// </summary>
        public enum Gate { Always, Raging, Ranged, Weapon }

        /// <summary>
        /// Level is the listed book level, mapped through PlayerLevel.Phb wherever it is compared
        /// with the player's level.
        /// </summary>
        public class Cap
        {
            public string Sub, Name, Text;
            public int Level;
            public Fx Effect;
            public float Amount;
            public Gate When;
            public Cap(string sub, int level, string name, Fx fx, float amount, string text, Gate gate = Gate.Always)
            {
                Sub = sub; Level = level; Name = name; Effect = fx; Amount = amount; Text = text; When = gate;
            }
        }

        // Level is mapped through PlayerLevel.Phb before it is compared with the player's level.
        public static readonly Cap[] All = new[]
        {
            new Cap("Berserker",     14, "Retaliation",            Fx.Thorns, 0.25f, "a quarter of each melee hit you take is dealt back to the attacker"),
            new Cap("BearSpirit",    14, "Totemic Attunement",     Fx.In,     0.85f, "while raging, you take 15% less damage - your foes can't look away from you", Gate.Raging),
            new Cap("Fervent",       14, "Rage Beyond Death",      Fx.Undying,1f,    "while raging, a blow that would drop you leaves you standing at 1 health (once every 30 s)", Gate.Raging),
            new Cap("EagleSpirit",   14, "Eagle's Swoop",          Fx.Out,    1.2f,  "while raging, your hits deal 20% more - you fall on your prey from above", Gate.Raging),
            new Cap("WolfSpirit",    14, "Totemic Attunement",     Fx.Out,    1.15f, "while raging, your hits deal 15% more - the pack runs with you", Gate.Raging),
            new Cap("Lore",          14, "Peerless Skill",         Fx.Check,  4f,    "+4 to every ability check (a Bardic Inspiration die, always)"),
            new Cap("Skald",         14, "Battle Magic",           Fx.Out,    1.10f, "your weapon hits deal 10% more", Gate.Weapon),
            new Cap("Life",          17, "Supreme Healing",        Fx.Regen,  3f,    "below half health, you regain 3 health a second"),
            new Cap("Light",         17, "Corona of Light",        Fx.Spell,  1.15f, "your spells burn 15% hotter"),
            new Cap("Tempest",       17, "Stormborn",              Fx.In,     0.85f, "you take 15% less damage - the storm carries you"),
            new Cap("LoreDomain",    17, "Visions of the Past",    Fx.Check,  5f,    "+5 to every ability check"),
            new Cap("WildDomain",    17, "Master of Nature",       Fx.Spell,  1.15f, "your spells deal 15% more"),
            new Cap("GuileDomain",   17, "Improved Duplicity",     Fx.Out,    1.10f, "your hits deal 10% more"),
            new Cap("BattleDomain",  17, "Avatar of Battle",       Fx.In,     0.80f, "you take 20% less damage"),
            new Cap("Moon",          14, "Thousand Forms",         Fx.In,     0.90f, "you take 10% less damage"),
            new Cap("Land",          14, "Nature's Sanctuary",     Fx.In,     0.90f, "beasts and plants hesitate to harm you: 10% less damage taken"),
            new Cap("Champion",      15, "Superior Critical",      Fx.Crit,   18f,   "your weapon attacks crit on 18-20; Survivor (18): below half health, regain 5 health a second"),
            new Cap("Tactician",     15, "Relentless",             Fx.Regain, 1f,    "a fight that starts with no superiority dice left gives you one back"),
            new Cap("Spellblade",    18, "Improved War Magic",     Fx.Spell,  1.15f, "your spells deal 15% more"),
            new Cap("OpenHand",      17, "Quivering Palm",         Fx.Out,    1.15f, "your hits deal 15% more"),
            new Cap("Shadow",        17, "Opportunist",            Fx.Out,    1.10f, "your hits deal 10% more"),
            new Cap("Elements",      17, "Elemental Mastery",      Fx.Spell,  1.15f, "your elemental disciplines deal 15% more"),
            new Cap("Devotion",      20, "Holy Nimbus",            Fx.Out,    1.15f, "your hits blaze with radiance: 15% more"),
            new Cap("Ancients",      20, "Elder Champion",         Fx.Regen,  5f,    "below half health, you regain 5 health a second"),
            new Cap("Vengeance",     20, "Avenging Angel",         Fx.Out,    1.15f, "your hits deal 15% more"),
            new Cap("Hunter",        15, "Superior Hunter's Defense", Fx.In,  0.85f, "you take 15% less damage"),
            new Cap("BeastWarden",   15, "Share Spells",           Fx.Out,    1.10f, "your hits deal 10% more"),
            new Cap("NightWarden",   15, "Shadowy Dodge",          Fx.In,     0.85f, "you take 15% less damage"),
            new Cap("Thief",         17, "Thief's Reflexes",       Fx.Out,    1.10f, "your hits deal 10% more"),
            new Cap("Assassin",      17, "Death Strike",           Fx.Out,    1.20f, "your hits deal 20% more"),
            new Cap("Spellthief",    17, "Spell Thief",            Fx.Spell,  1.15f, "your spells deal 15% more"),
            new Cap("Draconic",      18, "Draconic Presence",      Fx.Out,    1.10f, "your hits and spells deal 10% more"),
            new Cap("ChaosSorcery",  18, "Spell Bombardment",      Fx.Spell,  1.15f, "your spells deal 15% more"),
            new Cap("Fiend",         14, "Hurl Through Hell",      Fx.Out,    1.15f, "your hits and spells deal 15% more"),
            new Cap("FeyPatron",     14, "Dark Delirium",          Fx.Spell,  1.10f, "your spells deal 10% more"),
            new Cap("DeepDreamer",   14, "Create Thrall",          Fx.Spell,  1.10f, "your spells deal 10% more"),
            new Cap("Genie",         14, "Limited Wish",           Fx.Check,  3f,    "+3 to every ability check"),
            new Cap("Undead",        14, "Indestructible Life",    Fx.Regen,  3f,    "below half health, you regain 3 health a second"),
            new Cap("Evocation",     14, "Overchannel",            Fx.Spell,  1.20f, "your spells deal 20% more"),
            new Cap("Abjuration",    14, "Spell Resistance",       Fx.In,     0.85f, "you take 15% less damage"),
            new Cap("Conjuration",   14, "Durable Summons",        Fx.In,     0.90f, "you take 10% less damage"),
            new Cap("Divination",    14, "Greater Portent",        Fx.Check,  3f,    "+3 to every ability check"),
            new Cap("Enchantment",   14, "Alter Memories",         Fx.Spell,  1.10f, "your spells deal 10% more"),
            new Cap("Illusion",      14, "Illusory Reality",       Fx.Spell,  1.10f, "your spells deal 10% more"),
            new Cap("Necromancy",    14, "Command Undead",         Fx.Spell,  1.10f, "your spells deal 10% more"),
            new Cap("Alchemist",     15, "Chemical Mastery",       Fx.Regen,  3f,    "below half health, you regain 3 health a second"),
            new Cap("Siegesmith",    15, "Fortified Position",     Fx.Out,    1.15f, "your ranged hits deal 15% more", Gate.Ranged),
            new Cap("ForgeWarden",   15, "Improved Defender",      Fx.Out,    1.10f, "your hits deal 10% more"),
        };

        // What the current build's capstone is, if it has reached its level.
        public static Cap For(Player p)
        {
            if (p == null) return null;
            string sub = Subclass.Get(p);
            if (string.IsNullOrEmpty(sub)) return null;
            // Only the first entry for a subclass is used, so a later duplicate in All would never
            // apply.
            var cap = All.FirstOrDefault(x => x.Sub == sub);
            // Example: a Berserker's 14 is passed through Phb before the comparison, so the effect
            // starts at whatever level that maps to.
            return cap != null && PlayerLevel.Level(p) >= PlayerLevel.Phb(cap.Level) ? cap : null;
        }

        static bool Raging(Player p)
        {
            // A player without FairyClassState is treated as not raging.
            var fab = p.GetComponent<FairyClassState>();
            return fab != null && fab.RageActive;
        }

        static bool Gated(Player p, Cap c, HitData hit)
        {
            switch (c.When)
            {
                case Gate.Raging: return Raging(p);
                // A null hit can never pass the Ranged gate.
                case Gate.Ranged: return hit != null && hit.m_ranged;
                // Weapon means no spell is currently being cast; the hit itself is not inspected.
                case Gate.Weapon: return !FairyCombat.CurrentSpell.HasValue;
                default: return true;
            }
        }

        // Outgoing-damage factor for this hit, by what kind of hit it is.
        public static float OutMult(Player p, HitData hit)
        {
            var c = For(p);
            if (c == null || !Gated(p, c, hit)) return 1f;
            bool spell = FairyCombat.CurrentSpell.HasValue;
            // Out applies to weapon and spell hits alike, once the gate passes.
            if (c.Effect == Fx.Out) return c.Amount;
            // Spell effects only scale hits while a spell is being cast. Example: Evocation 1.20
            // on a 50-damage spell gives 60.
            if (c.Effect == Fx.Spell && spell) return c.Amount;
            return 1f;
        }

        public static float InMult(Player p, HitData hit)
        {
            var c = For(p);
            // Example: Tempest 0.85 on a 40-damage hit leaves 34.
            return c != null && c.Effect == Fx.In && Gated(p, c, hit) ? c.Amount : 1f;
        }

        // Flat bonus to every ability check.
        public static int CheckBonus(Player p)
        {
            var c = For(p);
            // Amounts are whole numbers, so rounding just turns 4f into 4.
            return c != null && c.Effect == Fx.Check ? Mathf.RoundToInt(c.Amount) : 0;
        }

        // Lowest natural roll that counts as a crit - a Champion's weapon attacks crit on 18-20.
        public static int CritRange(Player p)
        {
            var c = For(p);
            // Anyone without a Crit capstone keeps the usual natural 20.
            return c != null && c.Effect == Fx.Crit ? Mathf.RoundToInt(c.Amount) : 20;
        }

        // Health a second below half health from a Regen capstone; the Champion's own
        // Survivor gives 5.
        public static float RegenPerSecond(Player p)
        {
            var c = For(p);
            if (c == null) return 0f;
            if (c.Effect == Fx.Regen) return c.Amount;
            // The Champion's own effect is Crit, so Survivor is handled here separately and needs
            // the later mapped level 18.
            if (c.Sub == "Champion" && PlayerLevel.Level(p) >= PlayerLevel.Phb(18)) return 5f;  // Survivor (PHB 18)
            return 0f;
        }

        public static void OnHurt(Player p, HitData hit)
        {
            var c = For(p);
            // No capstone or no hit means nothing to change.
            if (c == null || hit == null) return;
            float im = InMult(p, hit);
            // The reduction runs first, so both retaliation and Undying below work on the reduced
            // damage.
            if (im < 1f) hit.m_damage.Modify(im);
            var att = hit.GetAttacker();
            // Retaliation needs a melee hit from another character that still deals damage.
            if (c.Effect == Fx.Thorns && att != null && att != p && !hit.m_ranged && hit.GetTotalDamage() > 0f)
            {
                // A flat share of the blow, not a scaled-down hit: the retaliation is part of
                // the same incoming attack and would otherwise run the full weapon pipeline
                // (graze roll included) all over again.
                var back = new HitData { m_point = att.GetCenterPoint() };
                // Example: Berserker 0.25 on a 40-damage blow sends 10 back.
                back.m_damage.m_damage = hit.GetTotalDamage() * c.Amount;
                back.SetAttacker(p);
                // Set just before and cleared just after the counter-hit, so only this one Damage
                // call sees it.
                FefSkipRoll.Next = true;
                att.Damage(back);
                FefSkipRoll.Next = false;
                Thorns++;
            }
            // Needs the 30-second cooldown to have run out, a blow that would drop the player, and
            // more than 1 health left.
            if (c.Effect == Fx.Undying && Gated(p, c, hit) && Time.time - s_undyingAt > 30f
                && hit.GetTotalDamage() >= p.GetHealth() && p.GetHealth() > 1f)
            {
                float over = p.GetHealth() - 1f, total = hit.GetTotalDamage();
                // Scales the whole blow so exactly 1 health remains. Example: 20 health and a
                // 50-damage hit give 19 / 50, so 19 damage gets through.
                if (total > 0f) hit.m_damage.Modify(over / total);
                s_undyingAt = Time.time;
                Undyings++;
                p.Message(MessageHud.MessageType.Center, FefLoc.L(c.Name + "!"));
            }
        }

        static float s_next;
        static bool s_inFight;
        public static void Tick(Player p)
        {
            // Throttles the whole tick to once a second, so a Regen Amount heals that much a
            // second.
            if (Time.time < s_next || p == null || p.IsDead()) return;
            s_next = Time.time + 1f;
            float r = RegenPerSecond(p);
            // Heals only below half of maximum health.
            if (r > 0f && p.GetHealth() < p.GetMaxHealth() * 0.5f)
            {
                p.Heal(r, false);
                Regens++;
            }
            // Tactician (Relentless): a fight that starts dry gives one die back.
            var cap = For(p);
            // A fight counts as going on if combat is active globally or near the player's
            // position.
            bool fight = FefCombat.Active || FefCombat.InFight(p.transform.position);
            // s_inFight catches the moment a fight starts, so the die is given once per fight,
            // only when none is left and the player has superiority dice at all.
            if (fight && !s_inFight && cap != null && cap.Effect == Fx.Regain
                && FifthEd.ResourceLeft(p, "Superiority") == 0 && FifthEd.ResourceMax(p, "Superiority") > 0)
                FefClassFeatures20.Give(p, "Superiority", 1);
            // Updated on every tick, even without a capstone, so the start of the next fight is
            // still caught.
            s_inFight = fight;
        }

        public static System.Collections.Generic.IEnumerable<string> SheetLines(Player p)
        {
            var c = For(p);
            // Shows the listed book level, not the mapped one; yields nothing without a reached
            // capstone.
            if (c != null)
                yield return c.Name + " (" + c.Level + "): " + c.Text;
        }
    }

    /// <summary>
    /// Runs before any character takes damage, so the multiplier is already in place when the
    /// damage is applied.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefSubclassCapstones_Damage_Patch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                var me = Player.m_localPlayer;
                if (me == null) return;
                // Only the local player's hits on non-player characters are boosted.
                if (hit.GetAttacker() == me && !(__instance is Player))
                {
                    float m = FefSubclassCapstones.OutMult(me, hit);
                    // Only factors above 1 are applied.
                    if (m > 1f) hit.m_damage.Modify(m);
                }
            }
            catch { }
        }
    }

    // Tick the passives on the local player.
    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefSubclassCapstones_Tick_Patch
    {
        /// <summary>
        /// The state in FefSubclassCapstones is static, so only the local player is ticked.
        /// </summary>
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // An exception is discarded so Player.Update carries on normally.
            try { FefSubclassCapstones.Tick(__instance); } catch { }
        }
    }
}

/*
 * Matches a player's subclass to a single capstone record and applies its effect while the game
 * runs. For() finds the first subclass whose capstone is unlocked, and every query method begins
 * from that lookup. A Harmony prefix on Character.Damage scales the local player's outgoing hits.
 * OnHurt scales incoming hits and carries out Thorns and Rage Beyond Death. A postfix on
 * Player.Update drives Tick about once a second for regeneration and the superiority die refund.
 * Static fields hold the Rage Beyond Death cooldown, the tick timer, the last fight state and the
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The subclass capstones (level 14 and up). Each subclass has at most one: a damage multiplier
    /// dealt or taken, Thorns, Rage Beyond Death, an ability check bonus, a wider critical range,
    /// regeneration below half health, or a superiority die back at the start of a fight. The rest
    /// are character-sheet text whose effects live with the features that use them.
    /// </summary>
    public static class FefSubclassCapstones
    {
        /// <summary>
        /// Shows which method reads each effect. Out, Spell and In go to the damage multipliers.
        /// Thorns and Undying go to OnHurt, Check to CheckBonus, Crit to CritRange, Regen to
        /// RegenPerSecond and Regain to Tick. None of these methods reads Sheet; it only reaches
        /// SheetLines as text.
        /// </summary>
        public enum Fx { Out, Spell, In, Thorns, Regen, Undying, Check, Crit, Regain, Sheet }
        /// <summary>Only-when conditions the capstones carry.</summary>
        public enum Gate { Always, Raging, Ranged, Weapon }

        /// <summary>
        /// Amount means something different for each Effect: a multiplier for Out, Spell and In, a
        /// share of damage for Thorns, a flat bonus for Check, the lowest crit roll for Crit, and
        /// health a second for Regen. The shown methods do not read it for Undying, Regain or
        /// Sheet.
        /// </summary>
        public class Cap
        {
            public string Sub, Name, Text; public int Level; public Fx Effect; public float Amount; public Gate When;
            /// <summary>
            /// The gate defaults to Always, so only entries given a gate are limited by rage, range
            /// or weapon use.
            /// </summary>
            public Cap(string sub, int level, string name, Fx fx, float amount, string text, Gate gate = Gate.Always)
            { Sub = sub; Level = level; Name = name; Effect = fx; Amount = amount; Text = text; When = gate; }
        }

        /// <summary>
        /// For() looks entries up by Sub with FirstOrDefault, so if a Sub were listed twice, only
        /// its first entry would ever apply. Level is a PHB level that goes through PlayerLevel.Phb
        /// before it is compared.
        /// </summary>
        public static readonly Cap[] All = new Cap[]
        {
            new Cap("Berserker", 14, "Retaliation", Fx.Thorns, 0.25f, "a quarter of each melee hit you take is dealt back to the attacker"),
            new Cap("BearSpirit", 14, "Totemic Attunement", Fx.In, 0.85f, "while raging, you take 15% less damage - your foes can't look away from you", Gate.Raging),
            new Cap("Fervent", 14, "Rage Beyond Death", Fx.Undying, 1f, "while raging, a blow that would drop you leaves you standing at 1 health (once every 30 s)", Gate.Raging),
            new Cap("EagleSpirit", 14, "Totemic Attunement", Fx.Sheet, 0f, "while raging, you can fly (flight key)"),
            new Cap("WolfSpirit", 14, "Totemic Attunement", Fx.Sheet, 0f, "while raging, your melee hits knock creatures prone (STR save)"),
            new Cap("Lore", 14, "Peerless Skill", Fx.Check, 4f, "+4 to every ability check (a Bardic Inspiration die, always)"),
            new Cap("Skald", 14, "Battle Magic", Fx.Out, 1.1f, "your weapon hits deal 10% more", Gate.Weapon),
            new Cap("Life", 17, "Supreme Healing", Fx.Sheet, 0f, "your healing spells heal their maximum (x1.7)"),
            new Cap("Light", 17, "Corona of Light", Fx.Sheet, 0f, "creatures within 18 m save with disadvantage against your fire and radiant spells"),
            new Cap("Tempest", 17, "Stormborn", Fx.Sheet, 0f, "you can fly outdoors (flight key)"),
            new Cap("LoreDomain", 17, "Visions of the Past", Fx.Sheet, 0f, "G: read the place around you - who built here and who fell here"),
            new Cap("WildDomain", 17, "Master of Nature", Fx.Sheet, 0f, "the creatures you charm take 20% more from your hits"),
            new Cap("GuileDomain", 17, "Improved Duplicity", Fx.Sheet, 0f, "Invoke Duplicity works against every creature"),
            new Cap("BattleDomain", 17, "Avatar of Battle", Fx.In, 0.8f, "you take 20% less damage"),
            new Cap("Moon", 14, "Thousand Forms", Fx.In, 0.9f, "you take 10% less damage"),
            new Cap("Land", 14, "Nature's Sanctuary", Fx.Sheet, 0f, "a beast or plant must pass a WIS save to hurt you"),
            new Cap("Champion", 15, "Superior Critical", Fx.Crit, 18f, "your weapon attacks crit on 18-20; Survivor (18): below half health, regain 5 health a second"),
            new Cap("Tactician", 15, "Relentless", Fx.Regain, 1f, "a fight that starts with no superiority dice left gives you one back"),
            new Cap("Spellblade", 18, "Improved War Magic", Fx.Sheet, 0f, "after any spell, your next weapon hit within 6 s deals double damage"),
            new Cap("OpenHand", 17, "Quivering Palm", Fx.Sheet, 0f, "G, 3 ki: your next unarmed strike - CON save or the creature drops"),
            new Cap("Shadow", 17, "Opportunist", Fx.Sheet, 0f, "once per 6 s, your hit on a creature someone else just hit deals double"),
            new Cap("Elements", 17, "Elemental Mastery", Fx.Spell, 1.15f, "your elemental disciplines deal 15% more"),
            new Cap("Devotion", 20, "Holy Nimbus", Fx.Sheet, 0f, "G, once per long rest: a minute of radiance - creatures within 9 m take 10 radiant every 6 s"),
            new Cap("Ancients", 20, "Elder Champion", Fx.Regen, 5f, "below half health, you regain 5 health a second"),
            new Cap("Vengeance", 20, "Avenging Angel", Fx.Sheet, 0f, "G, once per long rest: a minute of wings and a fear aura (9 m)"),
            new Cap("Hunter", 15, "Superior Hunter's Defense", Fx.In, 0.85f, "you take 15% less damage"),
            new Cap("BeastWarden", 15, "Share Spells", Fx.Sheet, 0f, "a spell that heals you also heals your companion within 9 m"),
            new Cap("NightWarden", 15, "Shadowy Dodge", Fx.In, 0.85f, "you take 15% less damage"),
            new Cap("Thief", 17, "Thief's Reflexes", Fx.Sheet, 0f, "when a fight starts you get a free Action Surge"),
            new Cap("Assassin", 17, "Death Strike", Fx.Sheet, 0f, "a creature that hasn't noticed you makes a CON save or takes double damage"),
            new Cap("Spellthief", 17, "Spell Thief", Fx.Sheet, 0f, "once per long rest, steal a creature's magic: the hit does nothing and your next spell needs no slot"),
            new Cap("Draconic", 18, "Draconic Presence", Fx.Sheet, 0f, "G, 5 sorcery points: creatures within 18 m make a WIS save or are frightened"),
            new Cap("ChaosSorcery", 18, "Spell Bombardment", Fx.Spell, 1.15f, "your spells deal 15% more"),
            new Cap("Fiend", 14, "Hurl Through Hell", Fx.Sheet, 0f, "G, once per long rest: your next hit banishes the creature for 6 s and deals 10d10 x2 psychic"),
            new Cap("FeyPatron", 14, "Dark Delirium", Fx.Sheet, 0f, "G, once per short rest: the creature you face makes a WIS save or is charmed for a minute"),
            new Cap("DeepDreamer", 14, "Create Thrall", Fx.Sheet, 0f, "G: a helpless or charmed humanoid you face is charmed by you for an hour"),
            new Cap("Genie", 14, "Limited Wish", Fx.Sheet, 0f, "G, once per long rest: cast the spell you picked (6th level or lower, any class) with no slot"),
            new Cap("Undead", 14, "Spirit Projection", Fx.Sheet, 0f, "G, once per long rest: a minute of flight and half damage from weapons"),
            new Cap("Evocation", 14, "Overchannel", Fx.Spell, 1.2f, "your spells deal 20% more"),
            new Cap("Abjuration", 14, "Spell Resistance", Fx.In, 0.85f, "you take 15% less damage"),
            new Cap("Conjuration", 14, "Durable Summons", Fx.Sheet, 0f, "creatures you conjure have 30% more health and deal 20% more damage"),
            new Cap("Divination", 14, "Greater Portent", Fx.Sheet, 0f, "three portent dice each day"),
            new Cap("Enchantment", 14, "Alter Memories", Fx.Sheet, 0f, "a creature you charmed loses track of you when the charm ends"),
            new Cap("Illusion", 14, "Illusory Reality", Fx.Sheet, 0f, "G, once per long rest: the creature you face is restrained by an illusion made real"),
            new Cap("Necromancy", 14, "Command Undead", Fx.Sheet, 0f, "G, once per short rest: the undead you face makes a CHA save or becomes your ally"),
            new Cap("Alchemist", 15, "Chemical Mastery", Fx.Sheet, 0f, "poison and acid damage halved; you can't be poisoned"),
            new Cap("Siegesmith", 15, "Fortified Position", Fx.Sheet, 0f, "the Z key fires two cannonballs and you get +2 AC (half cover) for 6 s"),
            new Cap("ForgeWarden", 15, "Improved Defender", Fx.Out, 1.1f, "your hits deal 10% more")
        };
        /// <summary>
        /// Starts far in the past so that the 30 s test in OnHurt passes on the first lethal blow,
        /// even just after the game starts.
        /// </summary>
        private static float s_undyingAt = -999f;

        /// <summary>
        /// Each counter goes up by one every time its effect fires, and nothing here resets it.
        /// </summary>
        public static int Undyings, Thorns, Regens;

        /// <summary>
        /// Walks the subclasses in the order Subclass.All gives and returns the first one that has
        /// a table entry and a subclass level of at least PlayerLevel.Phb(Level). A player with two
        /// subclasses therefore gets at most one capstone, and a null player gets null.
        /// </summary>
        public static Cap For(Player p)
        {
            if (p == null) return null;
            foreach (string sub in Subclass.All(p))
            {
                Cap c = All.FirstOrDefault(x => x.Sub == sub);
                if (c != null && FefPhbGates.SubLvl(p, sub) >= PlayerLevel.Phb(c.Level)) return c;
            }
            return null;
        }

        /// <summary>
        /// A player without a FairyClassState component counts as not raging.
        /// </summary>
        private static bool Raging(Player p) { FairyClassState c = p.GetComponent<FairyClassState>(); return c != null && c.RageActive; }
        /// <summary>
        /// Weapon does not look at the hit at all: it passes whenever FairyCombat.CurrentSpell is
        /// null. Ranged needs a non-null hit with m_ranged set. A failed Raging gate falls to the
        /// last line and returns false.
        /// </summary>
        private static bool Gated(Player p, Cap c, HitData hit)
        {
            if (c.When == Gate.Always) return true;
            if (c.When == Gate.Raging && Raging(p)) return true;
            if (c.When == Gate.Ranged && hit != null && hit.m_ranged) return true;
            return c.When == Gate.Weapon && FairyCombat.CurrentSpell == null;
        }

        /// <summary>The attacker's multiplier for the hit they're making (OutgoingDamageMod).</summary>
        public static float OutMult(Player p, HitData hit)
        {
            // A missing capstone or a failed gate gives 1, which leaves the damage unchanged.
            Cap c = For(p); if (c == null || !Gated(p, c, hit)) return 1f;
            bool spell = FairyCombat.CurrentSpell != null;
            // Out scales every hit that passes the gate. With the Weapon gate, Skald's 1.1 applies
            // only while no spell is current; ForgeWarden's 1.1 applies to every hit.
            if (c.Effect == Fx.Out) return c.Amount;
            // Spell needs a current spell, so Evocation turns 100 spell damage into 120, while its
            // weapon hits stay at 1.
            if (c.Effect == Fx.Spell && spell) return c.Amount;
            return 1f;
        }

        /// <summary>The defender's multiplier when they're the one taking it (IncomingDamageMod).</summary>
        public static float InMult(Player p, HitData hit)
        {
            // Only In effects count. For example, BearSpirit gives 0.85 while raging and 1
            // otherwise.
            Cap c = For(p); return c != null && c.Effect == Fx.In && Gated(p, c, hit) ? c.Amount : 1f;
        }

        /// <summary>
        /// Lore's Amount of 4 rounds to +4; every other capstone gives 0.
        /// </summary>
        public static int CheckBonus(Player p) { Cap c = For(p); return c != null && c.Effect == Fx.Check ? Mathf.RoundToInt(c.Amount) : 0; }
        /// <summary>The lowest d20 roll that crits (20 normally) - Champion's Superior Critical.</summary>
        public static int CritRange(Player p) { Cap c = For(p); return c != null && c.Effect == Fx.Crit ? Mathf.RoundToInt(c.Amount) : 20; }
        /// <summary>Health a second the capstone buys (Elder Champion, Champion survivor).</summary>
        public static float RegenPerSecond(Player p)
        {
            // Champion's own Amount (18) is its crit range, so the survivor regen is a fixed 5.
            // Its Fighter level must reach PlayerLevel.Phb(18), which is higher than the
            // capstone's unlock at Phb(15).
            Cap c = For(p);
            return c == null ? 0f : c.Effect == Fx.Regen ? c.Amount
                 : c.Sub == "Champion" && FefPhbGates.Lvl(p, "Fighter") >= PlayerLevel.Phb(18) ? 5f : 0f;
        }

        /// <summary>What the hurt path owes: the damage reduction and Thorns.</summary>
        public static void OnHurt(Player p, HitData hit)
        {
            // Both the player and the hit must be present, or nothing is reduced or reflected.
            Cap c = For(p); if (c == null || hit == null) return;
            float f = InMult(p, hit);
            // Modify scales all of the hit's damage types. Only factors below 1 are applied here,
            // so this path never raises damage.
            if (f < 1f) hit.m_damage.Modify(f);
            Character attacker = hit.GetAttacker();
            // Thorns needs a living attacker other than the player, a melee hit and damage above
            // zero. Damage is measured after the reduction above, but a Thorns capstone is never
            // In, so that reduction is always 1.
            if (c.Effect == Fx.Thorns && attacker != null && attacker != p && !hit.m_ranged && hit.GetTotalDamage() > 0f)
            {
                HitData back = new HitData { m_point = attacker.GetCenterPoint() };
                // A 40-damage melee hit sends 40 × 0.25 = 10 back. It is put in the plain damage
                // field, whatever types the original hit had.
                back.m_damage.m_damage = hit.GetTotalDamage() * c.Amount;
                back.SetAttacker(p);
                // The flag is raised only for the reflected Damage call and lowered right after,
                // so later hits are not affected. The reflected hit also passes through the Damage
                // prefix, but OutMult gives 1 for a Thorns capstone, so the quarter stands.
                FefSkipRoll.Next = true; attacker.Damage(back); FefSkipRoll.Next = false;
                Thorns++;
            }
            // Needs rage, 30 s since the last save, a blow at least as large as current health,
            // and more than 1 health, so a player already at 1 is not saved.
            if (c.Effect == Fx.Undying && Gated(p, c, hit) && Time.time - s_undyingAt > 30f
                && hit.GetTotalDamage() >= p.GetHealth() && p.GetHealth() > 1f)
            {
                float save = p.GetHealth() - 1f, before = hit.GetTotalDamage();
                // With 30 health and a 50-damage blow, save is 29 and the factor is 29/50 = 0.58.
                // The blow becomes 29, which leaves the player at 1.
                if (before > 0f) hit.m_damage.Modify(save / before);
                s_undyingAt = Time.time; Undyings++;
                // The centre-screen message is the capstone name with "!" added, passed through
                // FefLoc.L.
                p.Message(MessageHud.MessageType.Center, FefLoc.L(c.Name + "!"));
            }
        }

        /// <summary>Survivor and Elder Champion - the regen they buy, once a second.</summary>
        public static void Tick(Player p)
        {
            // When the player is dead, this early return also skips updating s_inFight, so the
            // last fight state is kept until the next tick that runs.
            if (Time.time < s_next || p == null || p.IsDead()) return;
            s_next = Time.time + 1f;
            float r = RegenPerSecond(p);
            // Heals only below half of max health. With a max of 200, health 90 gains 5, while
            // health 100 is not below 100 and gains nothing.
            if (r > 0f && p.GetHealth() < p.GetMaxHealth() * 0.5f) { p.Heal(r, false); Regens++; }
            // Relentless - a fight that starts with no superiority dice left gives you one back
            Cap tactician = For(p);
            // Either the global FefCombat.Active flag or a fight near the player's position counts
            // as fighting.
            bool fighting = FefCombat.Active || FefCombat.InFight(p.transform.position);
            // Fires only on the tick where fighting turns true, and only if the player has some
            // superiority dice (max above 0) and none are left. It gives one die per fight start.
            if (fighting && !s_inFight && tactician != null && tactician.Effect == Fx.Regain
                && FifthEd.ResourceLeft(p, "Superiority") == 0 && FifthEd.ResourceMax(p, "Superiority") > 0)
                FefClassFeatures20.Give(p, "Superiority", 1);
            // Stored so the next tick can spot the start of a fight.
            s_inFight = fighting;
        }
        private static bool s_inFight = false;

        /// <summary>
        /// Zero, so the first Update call after loading runs a tick right away.
        /// </summary>
        private static float s_next = 0f;

        /// <summary>
        /// Yields one line, or none without a capstone. Example: "Retaliation (14): a quarter of
        /// each melee hit you take is dealt back to the attacker". The level shown is the table's
        /// unconverted level.
        /// </summary>
        public static IEnumerable<string> SheetLines(Player p)
        {
            Cap c = For(p);
            if (c != null) yield return $"{c.Name} ({c.Level}): {c.Text}";
        }
    }

    // The outgoing multiplier on the hit the local player lands.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class FefSubclassCapstones_Damage_Patch
    {
        /// <summary>
        /// Runs before every Character.Damage call. It changes only hits the local player makes on
        /// creatures that are not players.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            // Any exception is swallowed so that Damage still runs, with the hit left as it was.
            try
            {
                if (hit == null) return;
                Player p = Player.m_localPlayer; if (p == null) return;
                if (hit.GetAttacker() == p && !(__instance is Player))
                {
                    float m = FefSubclassCapstones.OutMult(p, hit);
                    // Only factors above 1 are applied; an In factor never comes back from
                    // OutMult.
                    if (m > 1f) hit.m_damage.Modify(m);
                }
            }
            catch { }
        }
    }
    /// <summary>
    /// Player.Update runs for every Player each frame; the check below limits the work to the local
    /// player.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefSubclassCapstones_Tick_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // The three ticks share one try, so an exception in Tick skips both ladder ticks for
            // that frame.
            try { FefSubclassCapstones.Tick(__instance); FefSubclassLadder.MartialTick(__instance); FefSubclassLadder.ArcaneTick(__instance); }
            catch { }
        }
    }
}

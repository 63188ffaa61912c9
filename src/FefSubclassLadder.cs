/*
 * Keeps the subclass feature ladder: the row tables list each feature with the class level that
 * unlocks it, and At checks a player's subclass and that class's level gate, which every mechanic
 * below calls again on its own. Game hooks call in from several sides. Attacker and the victim
 * methods (MartialVictim, Victim, ArcaneVictim) change HitData in place, the tick methods run
 * periodic effects, and AddFeatures builds the activatable features whose Use delegates spend
 * resources, run saves and apply conditions. ResourceMax and ResourceLabel pass a resource id down
 * the martial, arcane and wizard switches until one knows it. Timed effects sit in static
 * Time.time deadlines, so most of them track only the local player; per-creature state is kept in
 * dictionaries keyed by Character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Every subclass feature, one by one, gated on the subclass and the PHB
    /// level of its class: the primal and bardic paths, the martial subclasses
    /// and oaths, the cleric domains and druid circles, the arcane patrons and
    /// bloodlines, and the wizard schools and artificer specialists.
    /// </summary>
    public static class FefSubclassLadder
    {
        /// <summary>
        /// One sheet entry: the subclass id, the class level where it unlocks, a display name and a
        /// short text. Rows only drive the sheet lines; each mechanic checks its own At gate, so
        /// changing a row's Level does not move when the mechanic starts working.
        /// </summary>
        public class Row
        {
            public string Sub;
            public string Name;
            public string Text;
            public int Level;
            /// <summary>
            /// The constructor takes (sub, level, name, text), which is not the order of the
            /// fields, and every table entry below relies on this argument order.
            /// </summary>
            public Row(string sub, int level, string name, string text)
            {
                Sub = sub; Level = level; Name = name; Text = text;
            }
        }

        /// <summary>
        /// Primal and bardic rows. SheetLinesOf lists them in table order, and Extra appends live
        /// values by matching Name, so renaming "Bonus Proficiencies" or "Circle Spells" drops its
        /// suffix. Spirit Walker is listed once per spirit subclass so that each of them shows it.
        /// </summary>
        public static readonly List<Row> Rows = new List<Row>
        {
            new Row("Berserker", 6, "Mindless Rage", "you can't be charmed or frightened while raging"),
            new Row("Berserker", 10, "Intimidating Presence", "G: frighten the creature you face (WIS save each 6 s)"),
            new Row("BearSpirit", 6, "Aspect of the Bear", "+300 carry weight"),
            new Row("EagleSpirit", 6, "Aspect of the Eagle", "advantage on Perception checks"),
            new Row("WolfSpirit", 6, "Aspect of the Wolf", "advantage on Survival checks (tracking)"),
            new Row("BearSpirit", 10, "Spirit Walker", "G: Commune with Nature"),
            new Row("EagleSpirit", 10, "Spirit Walker", "G: Commune with Nature"),
            new Row("WolfSpirit", 10, "Spirit Walker", "G: Commune with Nature"),
            new Row("Fervent", 6, "Fanatical Focus", "while raging, reroll a failed save (once per rage)"),
            new Row("Fervent", 10, "Zealous Presence", "G, once per long rest: you and allies within 18 m get advantage on attack rolls and saves for 6 s"),
            new Row("Lore", 3, "Bonus Proficiencies", "three more skills"),
            new Row("Lore", 6, "Additional Magical Secrets", "two spells from any class's list (class picks tab)"),
            new Row("Skald", 3, "Combat Inspiration", "your Bardic Inspiration die also adds to the ally's next weapon damage; medium armour and shields"),
            new Row("Skald", 14, "Battle Magic", "after a spell, your next weapon hit within 6 s deals double damage"),
        };

        /// <summary>
        /// Martial rows get no suffix on the sheet. Some martial mechanics, such as Quivering Palm,
        /// Holy Nimbus and Avenging Angel, are offered by AddMartialFeatures without a row here, so
        /// they never appear on the sheet.
        /// </summary>
        public static readonly List<Row> MartialRows = new List<Row>
        {
            new Row("Champion", 7, "Remarkable Athlete", "+ half your proficiency on STR/DEX/CON checks you aren't proficient in"),
            new Row("Champion", 10, "Additional Fighting Style", "a second fighting style (Features tab)"),

            new Row("Tactician", 7, "Know Your Enemy", "G: size up the creature you face"),

            new Row("Spellblade", 3, "Weapon Bond", "G: bond the weapon in your hand, or call it back to your hand; you can't be disarmed of it"),
            new Row("Spellblade", 7, "War Magic", "after a cantrip, your next weapon hit within 6 s deals double damage"),
            new Row("Spellblade", 10, "Eldritch Strike", "a creature you hit has disadvantage on its next save against your spell"),
            new Row("Spellblade", 15, "Arcane Charge", "Action Surge also teleports you 9 m forward"),

            new Row("OpenHand", 11, "Tranquility", "after a long rest you are under Sanctuary until you attack"),
            new Row("Shadow", 11, "Cloak of Shadows", "G: in darkness, turn invisible until you attack"),
            new Row("Elements", 11, "Disciple of the Elements", "a third discipline: Fireball"),

            new Row("Devotion", 3, "Sacred Weapon / Turn the Unholy", "G: Channel Divinity options"),
            new Row("Devotion", 7, "Aura of Devotion", "you and allies near you can't be charmed"),
            new Row("Devotion", 15, "Purity of Spirit", "always under Protection from Evil and Good"),
            new Row("Ancients", 3, "Nature's Wrath / Turn the Faithless", "G: Channel Divinity options"),
            new Row("Ancients", 7, "Aura of Warding", "25% less elemental and spirit damage"),
            new Row("Ancients", 15, "Undying Sentinel", "once per long rest a blow that would drop you leaves you at 1 health"),
            new Row("Vengeance", 3, "Vow of Enmity / Abjure Enemy", "G: Channel Divinity options"),
            new Row("Vengeance", 7, "Relentless Avenger", "hitting a frightened or turned creature: +25% speed for 3 s"),
            new Row("Vengeance", 15, "Soul of Vengeance", "when your vow's creature hits you, your next hit on it within 3 s deals double"),

            new Row("Hunter", 7, "Defensive Tactics", "Multiattack Defense: after a creature hits you, +4 AC for 6 s"),
            new Row("Hunter", 11, "Multiattack", "G: Whirlwind Attack - every creature within 3 m takes your weapon's damage"),

            new Row("BeastWarden", 7, "Exceptional Training", "your companion's attacks count as magical (+10%)"),
            new Row("NightWarden", 7, "Iron Mind", "proficiency in Wisdom saves"),
            new Row("NightWarden", 11, "Stalker's Flurry", "once per 6 s, a missed weapon attack is rolled again"),
        };

        /// <summary>
        /// SheetLinesOf joins ArcaneRows and WizardRows and runs both through ArcaneExtra. That
        /// method adds the dragon damage type, the chosen fiendish resistance, today's Portent dice
        /// and the elixirs left by matching these Name strings.
        /// </summary>
        public static readonly List<Row> ArcaneRows = new List<Row>
        {
            new Row("Thief", 9, "Supreme Sneak", "crouched, creatures notice you much later; advantage on Stealth checks"),
            new Row("Thief", 13, "Use Magic Device", "you can attune to one more magic item"),
            new Row("Assassin", 9, "Infiltration Expertise", "a trusted false identity: advantage on Persuasion checks"),
            new Row("Assassin", 13, "Impostor", "advantage on Deception checks"),
            new Row("Spellthief", 9, "Magical Ambush", "crouched or invisible, creatures save against your spells with disadvantage"),
            new Row("Spellthief", 13, "Versatile Trickster", "casting Mage Hand distracts the creature you face: attacks on it have advantage for 6 s"),
            new Row("Draconic", 1, "Dragon Ancestor", "your ancestor's damage type (class picks tab)"),
            new Row("ChaosSorcery", 6, "Bend Luck", "G, 2 sorcery points: the creature you face subtracts 1d4 from its next save"),
            new Row("ChaosSorcery", 14, "Controlled Chaos", "a Wild Magic Surge rolls twice and keeps the roll that isn't a mishap"),
            new Row("Fiend", 6, "Dark One's Own Luck", "once per short rest, a d10 on a check or save that falls short"),
            new Row("Fiend", 10, "Fiendish Resilience", "resistance to the damage type you pick (class picks tab, after a rest)"),
            new Row("FeyPatron", 1, "Fey Presence", "G, once per short rest: creatures within 4.5 m make a WIS save or are charmed for 6 s"),
            new Row("FeyPatron", 6, "Misty Escape", "dropping below 30% health teleports you away, invisible for 5 s"),
            new Row("FeyPatron", 10, "Beguiling Defenses", "you can't be charmed"),
            new Row("DeepDreamer", 10, "Thought Shield", "psychic damage halved; the creature that dealt it takes as much"),
            new Row("Genie", 6, "Elemental Gift", "thunder damage halved; G: fly for 10 minutes (proficiency bonus uses per long rest)"),
        };

        /// <summary>
        /// Besides the cleric domains, this table holds the druid Land and Moon circle rows. Extra
        /// matches "Circle Spells" by name alone, so any row with that name gets the land suffix.
        /// </summary>
        public static readonly List<Row> ClericRows = new List<Row>
        {
            new Row("Light", 1, "Warding Flare", "reaction: a creature within 9 m that hits you deals half (WIS modifier uses per long rest)"),
            new Row("Life", 2, "Channel Divinity: Preserve Life", "G: heal allies below half health from a pool of 5 x your level"),
            new Row("Light", 2, "Channel Divinity: Radiance of the Dawn", "G: radiant light burns the foes within 9 m"),
            new Row("Tempest", 2, "Channel Divinity: Destructive Wrath", "G: your next lightning or thunder spell deals its maximum"),
            new Row("LoreDomain", 2, "Channel Divinity: Knowledge of the Ages", "G: proficiency in your next skill check (10 min)"),
            new Row("WildDomain", 2, "Channel Divinity: Charm Animals and Plants", "G: beasts and plants within 9 m are charmed (WIS save)"),
            new Row("GuileDomain", 2, "Channel Divinity: Invoke Duplicity", "G: 1 min of +20% damage against creatures not targeting you"),
            new Row("Life", 6, "Blessed Healer", "healing someone else heals you too"),
            new Row("Light", 6, "Improved Flare", "allies within 9 m can use your Warding Flare"),
            new Row("Tempest", 6, "Thunderbolt Strike", "your lightning damage pushes creatures back"),
            new Row("LoreDomain", 6, "Channel Divinity: Read Thoughts", "G: the creature you face is charmed (WIS save)"),
            new Row("WildDomain", 6, "Dampen Elements", "30% less fire, frost and lightning damage"),
            new Row("GuileDomain", 6, "Channel Divinity: Cloak of Shadows", "G: invisible until you attack"),
            new Row("BattleDomain", 6, "Channel Divinity: War God's Blessing", "G: the nearest ally gets advantage on their next attack"),
            new Row("Life", 8, "Divine Strike", "your weapon hits add radiant damage once every 6 s"),
            new Row("Tempest", 8, "Divine Strike", "your weapon hits add thunder damage once every 6 s"),
            new Row("WildDomain", 8, "Divine Strike", "your weapon hits add cold damage once every 6 s"),
            new Row("GuileDomain", 8, "Divine Strike", "your weapon hits add poison damage once every 6 s"),
            new Row("BattleDomain", 8, "Divine Strike", "your weapon hits add damage of their own type once every 6 s"),
            new Row("Light", 8, "Potent Spellcasting", "+ your WIS modifier to cantrip damage"),
            new Row("LoreDomain", 8, "Potent Spellcasting", "+ your WIS modifier to cantrip damage"),
            new Row("Land", 2, "Bonus Cantrip", "one more druid cantrip"),
            new Row("Land", 3, "Circle Spells", "always prepared, by your land"),
            new Row("Land", 6, "Land's Stride", "undergrowth never slows you (Valheim has no difficult terrain)"),
            new Row("Land", 10, "Nature's Ward", "you can't be poisoned"),
            new Row("Moon", 6, "Primal Strike", "your beast-form hits count as magical (spirit damage)"),
        };

        /// <summary>
        /// Wizard schools and artificer specialists. These rows share the ArcaneExtra path with
        /// ArcaneRows, so the "Portent" and "Experimental Elixir" names must stay as they are for
        /// their live suffixes.
        /// </summary>
        public static readonly List<Row> WizardRows = new List<Row>
        {
            new Row("Evocation", 2, "Sculpt Spells", "your spells never hurt allies, companions or tames"),
            new Row("Evocation", 6, "Potent Cantrip", "a creature that saves against your cantrip still takes half"),
            new Row("Evocation", 10, "Empowered Evocation", "your evocation spells deal 25% more"),
            new Row("Abjuration", 6, "Projected Ward", "your ward takes the hits of your companions and tames within 9 m"),
            new Row("Abjuration", 10, "Improved Abjuration", "+ proficiency to Counterspell's ability check"),
            new Row("Conjuration", 2, "Minor Conjuration", "G: conjure a torch that lasts an hour"),
            new Row("Conjuration", 6, "Benign Transposition", "Misty Step once per long rest without a slot"),
            new Row("Conjuration", 10, "Focused Conjuration", "damage can't break your concentration on a conjuration spell"),
            new Row("Divination", 2, "Portent", "dice rolled each day replace a failed save's d20"),
            new Row("Divination", 6, "Expert Divination", "a divination spell of 2nd level or higher gives back a lower slot"),
            new Row("Divination", 10, "The Third Eye", "G: darkvision until your next long rest"),
            new Row("Enchantment", 10, "Split Enchantment", "a single-target enchantment spell also takes a second creature"),
            new Row("Illusion", 6, "Malleable Illusions", "G, with your Minor Illusion up: the creature you face is distracted (INT save)"),
            new Row("Alchemist", 3, "Experimental Elixir", "G: a random elixir (more uses at 6 and 15)"),
            new Row("Alchemist", 5, "Alchemical Savant", "your healing is 50% stronger"),
            new Row("Alchemist", 9, "Restorative Reagents", "elixirs also heal; G: Lesser Restoration (INT uses)"),
            new Row("Siegesmith", 3, "Eldritch Cannon", "Z: a heavy cannonball"),
            new Row("Siegesmith", 5, "Arcane Firearm", "your spells and cannon deal 25% more"),
            new Row("Siegesmith", 9, "Explosive Cannon", "the cannonball deals 25% more and bursts (3 m)"),
            new Row("ForgeWarden", 5, "Extra Attack", "two attacks per swing"),
            new Row("ForgeWarden", 9, "Arcane Jolt", "once per 6 s a weapon hit adds 2d6 x2 force (INT uses a long rest)"),
        };

        /// <summary>
        /// Resource ids that this ladder defines. Each id has a case in the ResourceMax chain and
        /// in the ResourceLabel chain, so adding an id here without those cases leaves it with a
        /// maximum of 0 and no label.
        /// </summary>
        public static readonly string[] Resources = { "ZealousPresence", "WardingFlare", "HolyNimbus", "AvengingAngel", "UndyingSentinel", "SpellThief", "DarkLuck", "HurlThroughHell", "FeyPresence", "DarkDelirium", "ElementalGift", "LimitedWish", "SpiritProjection", "IllusoryReality", "CommandUndead", "Elixir", "LesserRestoration", "ArcaneJolt" };

        // --- primal and bardic paths -------------------------------------------

        public static int CombatInspirationHits;
        /// <summary>
        /// Counters that go up each time the named effect lands; the methods here only increment
        /// them.
        /// </summary>
        public static int BattleMagicHits;
        public static int WolfProne;
        /// <summary>
        /// Result text of the last primal, martial or cleric activation. Each activation overwrites
        /// it; the arcane and wizard features write ArcaneLastText instead.
        /// </summary>
        public static string LastText;
        /// <summary>
        /// One string serves as the resource id, the feature id and the buff key. ResourceMax,
        /// AddFeatures, ZealousPresence, SendKey and AttackAdvantage must all use the same value.
        /// </summary>
        public const string ZealousKey = "ZealousPresence";
        /// <summary>
        /// Used as a feature id and as a buff key. AttackAdvantage removes the buff, so it grants
        /// advantage once.
        /// </summary>
        public const string WarGodKey = "WarGodsBlessing";

        /// <summary>
        /// Priority order for Lore's Bonus Proficiencies. LoreSkills takes the first three that
        /// class picks, background and race don't already grant. For example, with Arcana from the
        /// class and History from the background, the result is Insight, Investigation and Nature.
        /// </summary>
        static readonly Skill[] LoreOrder = new Skill[]
        {
            Skill.Arcana, Skill.History, Skill.Insight, Skill.Investigation,
            Skill.Nature, Skill.Religion, Skill.Medicine, Skill.Perception,
        };

        /// <summary>
        /// s_rageCount counts the rages each player has started, and s_focusRage stores the rage
        /// number in which Fanatical Focus was last used. Comparing the two gives one use per rage
        /// without any reset hook.
        /// </summary>
        static readonly Dictionary<Player, int> s_focusRage = new Dictionary<Player, int>();
        static readonly Dictionary<Player, int> s_rageCount = new Dictionary<Player, int>();
        /// <summary>
        /// Deadline for Battle Magic; -1 means no window is open. It is a single static value, and
        /// OnSpellCast only sets it for the local player.
        /// </summary>
        static float s_battleMagicUntil = -1f;
        /// <summary>
        /// Starts at -99 so the first use passes the 6 s cooldown check at once (Time.time is never
        /// below 0, and 0 is above -99 + 6).
        /// </summary>
        static float s_intimidateAt = -99f;

        /// <summary>
        /// The gate every feature goes through. It needs the player to have subclass sub and needs
        /// FefPhbGates to report that the subclass's own class (def.ClassId) has reached phbLevel.
        /// A null player, another subclass or a subclass without a definition all give false.
        /// </summary>
        public static bool At(Player p, string sub, int phbLevel)
        {
            if (p == null || !Subclass.Is(p, sub)) return false;
            SubclassDef def = SubclassDefs.Get(sub);
            return def != null && FefPhbGates.Has(p, def.ClassId, phbLevel);
        }

        /// <summary>
        /// Lazy sequence of sheet lines for every subclass the player holds, in the order
        /// Subclass.All returns them. A null player yields nothing.
        /// </summary>
        public static IEnumerable<string> SheetLines(Player p)
        {
            if (p == null) yield break;
            foreach (string sub in Subclass.All(p))
                foreach (string line in SheetLinesOf(p, sub))
                    yield return line;
        }

        /// <summary>
        /// Scans all four tables for each subclass and formats each unlocked row as "Name (level):
        /// text". For example, a Berserker past level 6 gets "Mindless Rage (6): you can't be
        /// charmed or frightened while raging". Which suffix method is called depends on the table
        /// the row comes from.
        /// </summary>
        static IEnumerable<string> SheetLinesOf(Player p, string sub)
        {
            foreach (Row r in Rows)
                if (r.Sub == sub && At(p, sub, r.Level)) yield return r.Name + " (" + r.Level + "): " + r.Text + Extra(p, r);
            foreach (Row r in MartialRows)
                if (r.Sub == sub && At(p, sub, r.Level)) yield return r.Name + " (" + r.Level + "): " + r.Text;
            foreach (Row r in ClericRows)
                if (r.Sub == sub && At(p, sub, r.Level)) yield return r.Name + " (" + r.Level + "): " + r.Text + Extra(p, r);
            foreach (Row r in ArcaneRows.Concat(WizardRows))
                if (r.Sub == sub && At(p, sub, r.Level)) yield return r.Name + " (" + r.Level + "): " + r.Text + ArcaneExtra(p, r);
        }

        /// <summary>
        /// Only two rows get a suffix here. Lore's Bonus Proficiencies lists the skills LoreSkills
        /// picks, and any "Circle Spells" row names the current land. Every other row gets an empty
        /// string, so the line is unchanged.
        /// </summary>
        static string Extra(Player p, Row r)
        {
            if (r.Name == "Bonus Proficiencies" && r.Sub == "Lore") return " - " + string.Join(", ", LoreSkills(p).Select(FefSkills.Name));
            if (r.Name == "Circle Spells") return " - " + LandName(Land(p));
            return "";
        }

        /// <summary>
        /// Reads RageActive from FairyClassState; a player without that component counts as not
        /// raging.
        /// </summary>
        static bool Raging(Player p)
        {
            var s = p != null ? p.GetComponent<FairyClassState>() : null;
            return s != null && s.RageActive;
        }

        /// <summary>
        /// Berserker's charm and fear immunity holds only while raging, and Land 10 gives poison
        /// immunity at all times. Other cases are passed to the martial check and then to the
        /// arcane check, which also asks the wizard check.
        /// </summary>
        public static bool CondImmune(Player p, Cond k)
        {
            if ((k == Cond.Charmed || k == Cond.Frightened) && At(p, "Berserker", 6) && Raging(p)) return true;
            if (k == Cond.Poisoned && At(p, "Land", 10)) return true;
            return MartialCondImmune(p, k) || ArcaneCondImmune(p, k);
        }

        /// <summary>
        /// Returns 1 for advantage. The spirit checks come first; anything else falls through to
        /// ArcaneCheckAdvantage, which returns 0 when nothing applies.
        /// </summary>
        public static int CheckAdvantage(Player p, Skill s)
        {
            if (s == Skill.Perception && At(p, "EagleSpirit", 6)) return 1;
            if (s == Skill.Survival && At(p, "WolfSpirit", 6)) return 1;
            return ArcaneCheckAdvantage(p, s);
        }

        /// <summary>
        /// Gives an empty list before Lore 3. Because skills already granted are skipped, it can
        /// give fewer than three when most of the eight LoreOrder skills are taken.
        /// </summary>
        public static List<Skill> LoreSkills(Player p)
        {
            if (!At(p, "Lore", 3)) return new List<Skill>();
            var taken = FefSkills.ClassPicks(p);
            var bg = FefSkills.BackgroundSkills(FairyBackgrounds.Get(p));
            var race = FefSkills.RaceSkills(Race.Get(p));
            return LoreOrder.Where(s => !taken.Contains(s) && !bg.Contains(s) && !race.Contains(s)).Take(3).ToList();
        }

        /// <summary>
        /// Lore 6 adds two Magical Secrets picks. SkaldArmor reports when Combat Inspiration's
        /// armour and shield proficiency applies.
        /// </summary>
        public static int ExtraSecrets(Player p) { return At(p, "Lore", 6) ? 2 : 0; }
        public static bool SkaldArmor(Player p) { return At(p, "Skald", 3); }

        /// <summary>
        /// Must be called at every rage start; FanaticalFocus relies on the count changing to allow
        /// a new reroll. A player's first rage makes the count 1.
        /// </summary>
        public static void OnRageStarted(Player p)
        {
            if (p == null) return;
            int n; s_rageCount[p] = (s_rageCount.TryGetValue(p, out n) ? n : 0) + 1;
        }

        /// <summary>One failed save reroll per rage, Fanatical Focus.</summary>
        public static bool FanaticalFocus(Player p)
        {
            // Needs Fervent 6 and an active rage. Worked example: the count is 3 and the stored
            // value is 3, so the reroll was already used and the method returns false. After the
            // next OnRageStarted the count is 4, so it returns true and stores 4. A true result
            // marks the reroll as used for that rage.
            if (!At(p, "Fervent", 6) || !Raging(p)) return false;
            int n; int now = s_rageCount.TryGetValue(p, out n) ? n : 0;
            int was; if (s_focusRage.TryGetValue(p, out was) && was == now) return false;
            s_focusRage[p] = now;
            return true;
        }

        /// <summary>
        /// Only the local player arms the window, since the deadline is one static value. Casting
        /// again within 6 s moves the deadline forward.
        /// </summary>
        public static void OnSpellCast(Player p)
        {
            if (p != Player.m_localPlayer) return;
            if (At(p, "Skald", 14)) s_battleMagicUntil = Time.time + 6f;
        }

        /// <summary>
        /// Outgoing hit pipeline. The order matters: the Battle Magic doubling comes first, then
        /// the Wolf prone save, then the Combat Inspiration bonus, then the Master of Nature
        /// multiplier, and last the martial, cleric and arcane sub-pipelines. Because Combat
        /// Inspiration is added after the doubling, its die is not doubled by Battle Magic. Master
        /// of Nature later multiplies everything, the inspiration bonus included.
        /// </summary>
        public static void Attacker(Player p, Character target, HitData hit)
        {
            if (p == null || target == null || hit == null) return;
            // A hit counts as a spell whenever a spell is current. Weapon is only tested when no
            // spell is current, so spell and weapon are never both true, and the sub-pipelines
            // receive these same two flags.
            bool spell = FairyCombat.CurrentSpell != null;
            bool weapon = !spell && SubclassMechanics.IsWeaponHit(hit);
            // Battle Magic is used up by the first weapon hit in the window: the deadline goes
            // back to -1 before the damage is doubled.
            if (weapon && Time.time < s_battleMagicUntil)
            {
                s_battleMagicUntil = -1f;
                hit.m_damage.Modify(2f);
                BattleMagicHits++;
            }

            // Totemic Attunement: a raging Wolf's melee hit knocks a non-boss
            // target prone for 3 s unless it makes a STR save.
            if (weapon && !hit.m_ranged && At(p, "WolfSpirit", 14) && Raging(p) && !target.IsBoss())
            {
                // Save DC for Totemic Attunement: 8 + proficiency + STR modifier. For example,
                // proficiency 4 and STR +3 give DC 15.
                int dc = 8 + FifthEd.ProficiencyBonus(p) + FifthEd.Mod(p, Abil.STR);
                string why;
                // A failed STR save knocks the target prone for 3 s and counts the hit.
                if (!FefSaves.Creature(target, Abil.STR, dc, false, "Totemic Attunement", out why))
                {
                    FefCond.Apply(target, Cond.Prone, 3f);
                    WolfProne++;
                }
            }

            // Combat Inspiration: a pending bardic die adds to the weapon's damage.
            if (weapon)
            {
                // Any positive value returned is doubled and added as damage of the hit's own
                // type. For example, 5 adds 10. A result of 0 or less leaves the hit unchanged.
                int cd = FefBardicDie.TakeCombatDamage();
                if (cd > 0)
                {
                    FefDamage.Add(ref hit.m_damage, FefDamage.FromHit(hit), cd * 2f);
                    CombatInspirationHits++;
                }
            }

            // MasterOfNature returns 1 when it does not apply, and the check skips Modify in that
            // case.
            float mon = MasterOfNature(p, target);
            if (mon > 1f) hit.m_damage.Modify(mon);

            MartialAttacker(p, target, hit, weapon, spell);
            ClericAttacker(p, target, hit, weapon, spell);
            ArcaneAttacker(p, target, hit, weapon, spell);
        }

        /// <summary>
        /// Returns nothing when the player has no subclass at all. Entries are appended in check
        /// order, primal features first, then martial, cleric and arcane (which adds the wizard
        /// features).
        /// </summary>
        public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            if (p == null || !Subclass.Any(p)) return;
            if (At(p, "Berserker", 10))
                r.Add(new FefClassFeatures.Feature { Id = "IntimidatingPresence", Name = "Intimidating Presence", Text = "Frighten the creature you face (9 m): a WIS save every 6 s ends it.", Use = IntimidatingPresence });
            // The OR adds one Spirit Walker entry whichever spirit subclass the player has.
            if (At(p, "BearSpirit", 10) || At(p, "EagleSpirit", 10) || At(p, "WolfSpirit", 10))
                r.Add(new FefClassFeatures.Feature { Id = "SpiritWalker", Name = "Spirit Walker", Text = "Commune with Nature: learn the land around you, its creatures and what lies near.", Use = SpiritWalker });
            if (At(p, "Fervent", 10))
                r.Add(new FefClassFeatures.Feature { Id = ZealousKey, Name = "Zealous Presence", Text = "Once per long rest: you and the players within 18 m get advantage on attack rolls and saves for 6 s.", Use = ZealousPresence });
            AddMartialFeatures(p, r);
            AddClericFeatures(p, r);
            AddArcaneFeatures(p, r);
        }

        // A live creature ahead, within 40°, nearest first.
        static Character Faced(Player p, float range)
        {
            // bestDist starts at range, so anything farther is skipped, and each creature accepted
            // lowers the bound; the result is the nearest creature in the cone. Players, the
            // caller, dead creatures and tamed creatures are never picked. The 40° limit is
            // measured against the full 3D offset, so a creature well above or below the look
            // direction can fall outside it.
            Character best = null;
            float bestDist = range;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                var to = c.transform.position - p.transform.position;
                float d = to.magnitude;
                if (d > bestDist || Vector3.Angle(p.GetLookDir(), to) > 40f) continue;
                best = c; bestDist = d;
            }
            return best;
        }

        /// <summary>
        /// The 6 s cooldown is checked before looking for a target, but it only restarts when a
        /// target is found. Pressing the button with nobody in front therefore costs nothing.
        /// </summary>
        public static bool IntimidatingPresence(Player p)
        {
            if (Time.time < s_intimidateAt + 6f)
            { p.Message(MessageHud.MessageType.Center, FefLoc.L("Intimidating Presence: once a turn (6 s).")); return false; }
            var c = Faced(p, 9f);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            s_intimidateAt = Time.time;
            // Uses a CHA-based DC: for example, proficiency 3 and CHA +2 give 13. A failed save
            // frightens the creature for 60 s, and the DC and WIS are passed along to
            // FefCond.Apply with the condition.
            int dc = 8 + FifthEd.ProficiencyBonus(p) + FifthEd.Mod(p, Abil.CHA);
            string why;
            bool saved = FefSaves.Creature(c, Abil.WIS, dc, false, "Intimidating Presence", out why, Cond.Frightened);
            FefSaves.ShowSaveText(c, saved, Abil.WIS);
            if (!saved) FefCond.Apply(c, Cond.Frightened, 60f, dc, Abil.WIS);
            LastText = c.GetHoverName() + (saved ? " stands its ground." : " is frightened!");
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Intimidating Presence: ") + LastText);
            return true;
        }

        public static bool SpiritWalker(Player p)
        {
            // When no WorldGenerator exists, the biome reads as None.
            var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p.transform.position) : Heightmap.Biome.None;
            // Non-player creatures within 300 m, living ones only and tamed ones included, are
            // grouped by hover name. The four largest groups are formatted as "count name", so 5
            // Greylings and 2 Boars read "5 Greyling, 2 Boar".
            var near = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsPlayer() && !c.IsDead() && Vector3.Distance(c.transform.position, p.transform.position) < 300f)
                .GroupBy(c => c.GetHoverName())
                .OrderByDescending(g => g.Count())
                .Take(4)
                .Select(g => g.Count() + " " + g.Key)
                .ToList();
            LastText = "The spirits speak of the " + biome + ": " + (near.Count == 0 ? "no creatures stir within 300 m." : string.Join(", ", near) + " within 300 m.");
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Spirit Walker: ") + LastText);
            // The chat echo is wrapped in a try block so that a chat error cannot stop the feature
            // from reporting success.
            try { Chat.instance?.AddString("<color=#9fd89f>" + FefLoc.L("Spirit Walker: ") + LastText + "</color>"); } catch { }
            return true;
        }

        /// <summary>
        /// The once-per-long-rest use is spent first; if none is left, nothing happens. Every
        /// living player within 18 m gets the 6 s key, the caster included when GetAllPlayers lists
        /// them, and n counts them.
        /// </summary>
        public static bool ZealousPresence(Player p)
        {
            if (!FifthEd.TrySpendResource(p, ZealousKey, 1, false)) return false;
            int n = 0;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o.IsDead() || Vector3.Distance(o.transform.position, p.transform.position) > 18f) continue;
                SendKey(o, ZealousKey, 6f);
                n++;
            }
            FairySpellFx.Nova(p.transform.position + Vector3.up, new Color(1f, 0.85f, 0.4f), 18f);
            // Plural only when needed: n = 1 gives "1 warrior roused", and n = 3 gives "3 warriors
            // roused".
            LastText = n + " warrior" + (n == 1 ? "" : "s") + " roused";
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Zealous Presence!"));
            return true;
        }

        /// <summary>A timed buff key on a player: directly on the local one, by RPC on a remote one.</summary>
        public static void SendKey(Player target, string key, float seconds)
        {
            // The local player gets the buff directly. A remote player is reached by the routed
            // "FEF_Buff" call sent to the owner of that player's ZDO with the key and the
            // duration. Without a valid net view or a routed RPC instance, nothing is sent.
            if (target == null) return;
            if (target == Player.m_localPlayer) { FefBuffs.Add(target, key, seconds); return; }
            ZNetView nv = target.m_nview;
            if (nv != null && nv.IsValid() && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), "FEF_Buff", new object[] { key, seconds });
        }

        /// <summary>
        /// Zealous Presence is checked first and is not used up. War God's Blessing is removed when
        /// it grants advantage, which only happens if Zealous is absent, so a player with both
        /// keeps the blessing for later.
        /// </summary>
        public static bool AttackAdvantage(Player p, out string why)
        {
            why = null;
            if (p == null) return false;
            if (FefBuffs.Has(p, ZealousKey)) { why = "zealous presence"; return true; }
            if (FefBuffs.Has(p, WarGodKey)) { FefBuffs.Remove(p, WarGodKey); why = "war god's blessing"; return true; }
            return false;
        }

        /// <summary>
        /// Only Zealous Presence grants save advantage here.
        /// </summary>
        public static bool SaveAdvantage(Player p) { return p != null && FefBuffs.Has(p, ZealousKey); }

        /// <summary>
        /// WardingFlare allows the WIS modifier in uses, with at least 1: WIS -1 gives 1 and WIS +3
        /// gives 3. Unknown ids go to the martial switch, then the arcane one (which ends in the
        /// wizard switch). Both return -1 for "not mine", and the final fallback is 0.
        /// </summary>
        public static int ResourceMax(Player p, string res)
        {
            switch (res)
            {
                case ZealousKey: return At(p, "Fervent", 10) ? 1 : 0;
                case "WardingFlare": return At(p, "Light", 1) ? Mathf.Max(1, FifthEd.Mod(p, Abil.WIS)) : 0;
            }
            int n = MartialResourceMax(p, res);
            if (n >= 0) return n;
            n = ArcaneResourceMax(p, res);
            return n >= 0 ? n : 0;
        }

        /// <summary>
        /// Gives null when no ladder knows the id.
        /// </summary>
        public static string ResourceLabel(string res)
        {
            if (res == ZealousKey) return "Zealous Presence";
            if (res == "WardingFlare") return "Warding Flare";
            return MartialResourceLabel(res) ?? ArcaneResourceLabel(res);
        }

        // --- martial subclasses and oaths ---------------------------------------

        public static int MartialCount;
        /// <summary>
        /// Keys for data stored per player or per item: the second fighting style, the Weapon Bond
        /// marker on an item, and the buff ids for the monk cloak, Sacred Weapon, Holy Nimbus and
        /// Avenging Angel.
        /// </summary>
        public const string Style2Key = "fef_style2";
        public const string BondKey = "fef_bond";
        public const string CloakKey = "MonkCloakOfShadows";
        public const string SacredKey = "SacredWeapon";
        public const string NimbusKey = "HolyNimbus";
        public const string AngelKey = "AvengingAngel";
        /// <summary>
        /// Counters for Holy Nimbus damage pulses, Avenging Angel fears and companion heals shared
        /// by OnHealed.
        /// </summary>
        public static int NimbusHits;
        public static int AngelFears;
        public static int SharedHeals;

        /// <summary>
        /// Deadline for War Magic, armed by OnSpellCastMartial and used up by the next weapon hit;
        /// -1 means no window.
        /// </summary>
        static float s_warMagicUntil = -1f;
        /// <summary>
        /// Creature → deadline for Eldritch Strike. Each Spellblade 10 weapon hit sets the entry,
        /// and EldritchStruck removes it on the first magic query.
        /// </summary>
        static readonly Dictionary<Character, float> s_eldritchStruck = new Dictionary<Character, float>();
        /// <summary>
        /// Deadline for the next unarmed strike to trigger Quivering Palm.
        /// </summary>
        static float s_palmUntil = -1f;
        /// <summary>
        /// Time of the last Opportunist doubling, for its 6 s cooldown.
        /// </summary>
        static float s_opportunistAt = -99f;
        /// <summary>
        /// Creature → time it was last hit by another source (OtherHit). Opportunist doubles a hit
        /// within 2 s of that time.
        /// </summary>
        static readonly Dictionary<Character, float> s_otherHitAt = new Dictionary<Character, float>();
        /// <summary>
        /// The Vow of Enmity target and its deadline; read them through VowTarget, which also drops
        /// a dead target.
        /// </summary>
        static Character s_vowTarget;
        static float s_vowUntil = -1f;
        static float s_avengerUntil = -1f;
        static float s_soulUntil = -1f;
        /// <summary>
        /// Deadlines for Multiattack Defense, and cooldown starts for Whirlwind and Stalker's
        /// Flurry.
        /// </summary>
        static float s_multiDefenseUntil = -1f;
        static float s_whirlwindAt = -99f;
        static float s_flurryAt = -99f;
        /// <summary>
        /// Last local spell time, which OnHealed uses for Beast Warden's shared heal.
        /// </summary>
        static float s_lastSpellAt = -99f;
        /// <summary>
        /// Next aura pulse time. Holy Nimbus and Avenging Angel set it to 0 so the first pulse
        /// comes on the next MartialTick.
        /// </summary>
        static float s_auraNext;

        /// <summary>Remarkable Athlete (Champion 7): half proficiency on STR/DEX/CON checks.</summary>
        public static int CheckBonus(Player p, Skill s)
        {
            // Half proficiency, rounded up, on a STR, DEX or CON skill the player isn't proficient
            // in: proficiency 3 gives (3+1)/2 = 2, 4 gives 2, and 5 gives 3.
            if (!At(p, "Champion", 7)) return 0;
            Abil a = FefSkills.AbilityOf(s);
            if (a != Abil.STR && a != Abil.DEX && a != Abil.CON) return 0;
            if (FefSkills.Proficient(p, s)) return 0;
            return (FifthEd.ProficiencyBonus(p) + 1) / 2;
        }

        /// <summary>Additional Fighting Style (Champion 10), second style</summary>
        public static string SecondStyle(Player p)
        {
            // Gives null when below Champion 10, when nothing is stored, or when the stored style
            // equals the primary one, so callers never get the same style twice.
            if (!At(p, "Champion", 10)) return null;
            string s = CD.Get(p, Style2Key);
            return string.IsNullOrEmpty(s) || s == FefClassFeatures.FightingStyle(p) ? null : s;
        }

        /// <summary>War Magic memory of the last spell</summary>
        public static void OnSpellCastMartial(Player p, bool cantrip)
        {
            // Spellblade 7 arms War Magic after a cantrip, and Spellblade 18 arms it after any
            // spell. The spell time is recorded for every local cast either way.
            if (p != Player.m_localPlayer) return;
            if ((cantrip && At(p, "Spellblade", 7)) || At(p, "Spellblade", 18)) s_warMagicUntil = Time.time + 6f;
            s_lastSpellAt = Time.time;
        }

        /// <summary>Eldritch Strike query: a spell fired at a creature you struck lately has it at disadvantage once.</summary>
        public static bool EldritchStruck(Character c, bool magic)
        {
            // A non-magic query leaves the mark in place. A magic query removes it whether or not
            // it has expired, and gives true only before the deadline, so each strike grants one
            // disadvantaged save.
            float until;
            if (!magic || c == null || !s_eldritchStruck.TryGetValue(c, out until)) return false;
            s_eldritchStruck.Remove(c);
            return Time.time < until;
        }

        /// <summary>
        /// Weapon Bond (Spellblade 3): bond the weapon in your hand; a bonded weapon
        /// you aren't holding is called back to your hand.
        /// </summary>
        public static bool WeaponBond(Player p)
        {
            // Recall comes first: if an item in the pack carries BondKey and isn't equipped, it is
            // equipped. Only when there is nothing to recall does the method try to bond the
            // weapon in hand.
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData cur = p.GetCurrentWeapon();
            ItemDrop.ItemData bonded = inv != null ? inv.GetAllItems().FirstOrDefault(i => i.m_customData != null && i.m_customData.ContainsKey(BondKey)) : null;
            if (bonded != null && !p.IsItemEquiped(bonded))
            {
                p.EquipItem(bonded, true);
                LastText = "Weapon Bond: " + Localization.instance.Localize(bonded.m_shared.m_name) + " leaps to your hand.";
                p.Message(MessageHud.MessageType.Center, FefLoc.L(LastText));
                return true;
            }
            // Bonding needs a held weapon that isn't the unarmed weapon and that has a custom data
            // dictionary to write into.
            if (cur == null || cur == p.m_unarmedWeapon?.m_itemData || cur.m_customData == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Hold the weapon you want to bond.")); return false; }
            // The key is cleared from every item first, so only one item is bonded at any time.
            // Only the key's presence is checked, so the value "1" is just a marker.
            foreach (ItemDrop.ItemData i in inv.GetAllItems()) i.m_customData?.Remove(BondKey);
            cur.m_customData[BondKey] = "1";
            LastText = "Weapon Bond: " + Localization.instance.Localize(cur.m_shared.m_name) + " is bound to you.";
            p.Message(MessageHud.MessageType.Center, FefLoc.L(LastText));
            return true;
        }

        /// <summary>
        /// Arcane Charge moves the player 9 m through FairyClassState; the count goes up even if
        /// that component is missing.
        /// </summary>
        public static void OnActionSurge(Player p)
        {
            if (!At(p, "Spellblade", 15)) return;
            p.GetComponent<FairyClassState>()?.TeleportForward(9f, "Arcane Charge!");
            MartialCount++;
        }

        /// <summary>Know Your Enemy (Tactician 7): size up the creature you face</summary>
        public static bool KnowYourEnemy(Player p)
        {
            // Range is 20 m. The verdict compares current health: the creature's above 1.5 × yours
            // means "it outlasts you", below 0.67 × means "you outlast it". With you at 100, a
            // creature at 160 outlasts you (160 > 150), and one at 60 is one you outlast (60 <
            // 67).
            Character c = Faced(p, 20f);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            FefProfile pr = FefCreatures.Of(c);
            int ac = FifthEdCombat.ArmorClass(c), mine = FefArmor.AC(p, null);
            float eh = c.GetHealth(), me = p.GetHealth();
            LastText = c.GetHoverName() + ": CR " + (pr != null ? pr.Cr.ToString("0.##") : "?") + ", health " + Mathf.RoundToInt(eh) + "/" + Mathf.RoundToInt(c.GetMaxHealth()) + ", AC " + ac + " (you: health " + Mathf.RoundToInt(me) + ", AC " + mine + ") - " + (eh > me * 1.5f ? "it outlasts you" : eh < me * 0.67f ? "you outlast it" : "an even match");
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Know Your Enemy: ") + LastText);
            return true;
        }

        /// <summary>
        /// An Open Hand 11 player gets Sanctuary for 28800 s, eight hours. Every long rest also
        /// ends the vow and unlocks the Fiendish Resilience pick.
        /// </summary>
        public static void OnLongRest(Player p)
        {
            if (p == Player.m_localPlayer && At(p, "OpenHand", 11)) FefBuffs.Add(p, FairyAbility.Sanctuary.ToString(), 28800f);
            ResetMartialRest(p);
            ArcaneRest(p);
        }

        /// <summary>Quivering Palm (Open Hand 17): spend 3 ki; the next unarmed strike within 10 s</summary>
        public static bool QuiveringPalm(Player p)
        {
            // The 3 ki are paid when the feature is used, not on the strike. MartialAttacker uses
            // up the 10 s window on the next unarmed weapon hit.
            if (!FifthEd.TrySpendResource(p, "Ki", 3, false)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Quivering Palm needs 3 ki.")); return false; }
            s_palmUntil = Time.time + 10f;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Quivering Palm: your next unarmed strike sets the vibrations."));
            return true;
        }

        /// <summary>Cloak of Shadows (Shadow 11): invisible in darkness until you attack</summary>
        public static bool MonkCloak(Player p)
        {
            // Needs darkness. Invisibility and the CloakKey buff both last 60 s, and
            // MartialAttacker removes both on the next hit.
            if (!FefRaceTraits.IsDark(p)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Cloak of Shadows needs darkness.")); return false; }
            FefCond.Apply(p, Cond.Invisible, 60f);
            FefBuffs.Add(p, CloakKey, 60f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Cloak of Shadows."));
            return true;
        }

        /// <summary>Records another hit on a creature, for Opportunist.</summary>
        public static void OtherHit(Character target)
        {
            // Only non-player targets are recorded; the timestamps feed the Shadow 17 Opportunist
            // check.
            if (target != null && !target.IsPlayer()) s_otherHitAt[target] = Time.time;
        }

        /// <summary>
        /// True while the 60 s Sacred Weapon buff lasts; it drives MartialAttackBonus and the
        /// damage rider in MartialAttacker.
        /// </summary>
        public static bool SacredWeaponOn(Player p) { return FefBuffs.Has(p, SacredKey); }

        /// <summary>Purity of Spirit (Devotion 15): always under Protection from Evil and Good</summary>
        public static bool PurityOfSpirit(Player p) { return At(p, "Devotion", 15); }

        /// <summary>Aura of Devotion (Devotion 7/18)</summary>
        public static float DevotionRadius(Player p) { return At(p, "Devotion", 18) ? 9f : At(p, "Devotion", 7) ? 3f : 0f; }

        /// <summary>
        /// Spends one "ChannelDivinity" use; SpendCd in the cleric section spends from the same
        /// pool.
        /// </summary>
        static bool SpendPaladinCd(Player p) { return FifthEd.TrySpendResource(p, "ChannelDivinity", 1, false); }

        /// <summary>Sacred Weapon (Devotion 3)</summary>
        public static bool SacredWeapon(Player p)
        {
            // The Channel Divinity use is spent first; if none is left, no buff is applied.
            if (!SpendPaladinCd(p)) return false;
            FefBuffs.Add(p, SacredKey, 60f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Sacred Weapon!"));
            return true;
        }

        /// <summary>Turns the creatures of the given types within 9 m, one save each.</summary>
        static int TurnTypes(Player p, string label, Func<CreatureType?, bool> which)
        {
            // Walks a copy of the character list. Creatures without a profile pass a null type,
            // which both callers' predicates reject. n counts only creatures that failed the WIS
            // save and where FefCond.Apply reported success.
            int dc = FifthEd.SpellSaveDC(p), n = 0;
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > 9f) continue;
                if (!which(FefCreatures.Of(c)?.Type)) continue;
                string why; bool saved = FefSaves.Creature(c, Abil.WIS, dc, true, label, out why, Cond.Turned); FefSaves.ShowSaveText(c, saved, Abil.WIS);
                if (!saved && FefCond.Apply(c, Cond.Turned, 60f, dc, Abil.WIS)) n++;
            }
            return n;
        }

        /// <summary>Turn the Unholy (Devotion 3)</summary>
        public static bool TurnTheUnholy(Player p)
        {
            // A Devotion paladin turns fiends and undead. LastText reads like "3 turned".
            if (!SpendPaladinCd(p)) return false;
            LastText = TurnTypes(p, "Turn the Unholy", t => t == CreatureType.Fiend || t == CreatureType.Undead) + " turned";
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Turn the Unholy: ") + LastText);
            return true;
        }

        /// <summary>Turn the Faithless (Ancients 3)</summary>
        public static bool TurnTheFaithless(Player p)
        {
            // The Ancients version turns fey and fiends, with the same 9 m area and save as Turn
            // the Unholy.
            if (!SpendPaladinCd(p)) return false;
            LastText = TurnTypes(p, "Turn the Faithless", t => t == CreatureType.Fey || t == CreatureType.Fiend) + " turned";
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Turn the Faithless: ") + LastText);
            return true;
        }

        /// <summary>Faced-creature single-target save rider (NaturesWrath / AbjureEnemy).</summary>
        static bool FacedSave(Player p, string label, Abil a, Cond k, float seconds, int adv = 0)
        {
            // The target is looked up before Channel Divinity is spent, so with no creature in
            // front nothing is used. On a failed save the condition is applied for the given
            // seconds. The message lowercases the condition name, so Restrained reads "is
            // restrained!".
            Character c = Faced(p, 9f);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            if (!SpendPaladinCd(p)) return false;
            int dc = FifthEd.SpellSaveDC(p);
            string why; bool saved = FefSaves.Creature(c, a, dc, true, label, out why, k); FefSaves.ShowSaveText(c, saved, a);
            if (!saved) FefCond.Apply(c, k, seconds, dc, a);
            LastText = c.GetHoverName() + (saved ? " resists." : " is " + k.ToString().ToLowerInvariant() + "!");
            p.Message(MessageHud.MessageType.Center, FefLoc.L(label + ": ") + LastText);
            return true;
        }

        /// <summary>Nature's Wrath (Ancients 3)</summary>
        public static bool NaturesWrath(Player p)
        {
            // STR save or restrained for 60 s.
            return FacedSave(p, "Nature's Wrath", Abil.STR, Cond.Restrained, 60f);
        }

        /// <summary>Abjure Enemy (Vengeance 3)</summary>
        public static bool AbjureEnemy(Player p)
        {
            // WIS save or frightened for 60 s.
            return FacedSave(p, "Abjure Enemy", Abil.WIS, Cond.Frightened, 60f);
        }

        /// <summary>Vow of Enmity (Vengeance 3)</summary>
        public static bool VowOfEnmity(Player p)
        {
            // A new vow replaces any earlier target and lasts 60 s; MartialAdvantage and Soul of
            // Vengeance read it through VowTarget.
            Character c = Faced(p, 9f);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            if (!SpendPaladinCd(p)) return false;
            s_vowTarget = c; s_vowUntil = Time.time + 60f;
            LastText = c.GetHoverName();
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Vow of Enmity: ") + LastText);
            return true;
        }

        /// <summary>the character the live vow marks</summary>
        public static Character VowTarget { get { return Time.time < s_vowUntil && s_vowTarget != null && !s_vowTarget.IsDead() ? s_vowTarget : null; } }

        /// <summary>
        /// Null clears the vow by setting the deadline to -1.
        /// </summary>
        public static void VowForTest(Character c)
        {
            s_vowTarget = c;
            s_vowUntil = c != null ? Time.time + 60f : -1f;
        }

        /// <summary>Holy Nimbus (Devotion 20)</summary>
        public static bool HolyNimbus(Player p)
        {
            // The once-per-long-rest use is spent before the 60 s buff is added.
            if (!FifthEd.TrySpendResource(p, NimbusKey, 1, false)) return false;
            FefBuffs.Add(p, NimbusKey, 60f);
            s_auraNext = 0f;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Holy Nimbus!"));
            return true;
        }

        /// <summary>Avenging Angel (Vengeance 20)</summary>
        public static bool AvengingAngel(Player p)
        {
            // Works like Holy Nimbus: the resource first, then a 60 s buff, with the pulse timer
            // reset so the first pulse is immediate.
            if (!FifthEd.TrySpendResource(p, AngelKey, 1, false)) return false;
            FefBuffs.Add(p, AngelKey, 60f);
            s_auraNext = 0f;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Avenging Angel!"));
            return true;
        }

        /// <summary>Holy Nimbus / Avenging Angel aura pulses (every 6 s).</summary>
        public static void MartialTick(Player p)
        {
            // Pulses at most every 6 s while either buff is up. Both buffs share one timer, so one
            // pulse applies both effects.
            bool nimbus = FefBuffs.Has(p, NimbusKey);
            bool angel = FefBuffs.Has(p, AngelKey);
            if (!nimbus && !angel) return;
            if (Time.time < s_auraNext) return;
            s_auraNext = Time.time + 6f;
            AuraPulse(p, nimbus, angel);
        }

        /// <summary>
        /// Affects each living, untamed non-player creature within 9 m. Holy Nimbus deals a fixed
        /// 20 spirit damage. Avenging Angel only tries creatures that are not already frightened,
        /// using the spell save DC.
        /// </summary>
        public static void AuraPulse(Player p, bool nimbus, bool angel)
        {
            int dc = FifthEd.SpellSaveDC(p);
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > 9f) continue;
                if (nimbus)
                {
                    var hit = new HitData { m_point = c.GetCenterPoint() };
                    hit.m_damage.m_spirit = 20f;
                    hit.SetAttacker(p);
                    // The skip flag is set only around this one Damage call and cleared right
                    // after, so later hits roll as usual.
                    FefSkipRoll.Next = true;
                    c.Damage(hit);
                    FefSkipRoll.Next = false;
                    NimbusHits++;
                }
                string why;
                if (angel && !FefCond.Has(c, Cond.Frightened) && !FefSaves.Creature(c, Abil.WIS, dc, true, "Avenging Angel", out why, Cond.Frightened))
                { FefCond.Apply(c, Cond.Frightened, 60f, dc, Abil.WIS); AngelFears++; }
            }
        }

        /// <summary>Avenging Angel wings read as flight - ours only.</summary>
        public static bool AngelFlight(Player p) { return p == Player.m_localPlayer && FefBuffs.Has(p, AngelKey); }

        /// <summary>Relentless Avenger speed window.</summary>
        public static float SpeedBonus(Player p)
        {
            // +25% speed, local player only, for the 3 s that MartialAttacker opens when a
            // Vengeance 7 hit lands on a frightened or turned creature.
            return p == Player.m_localPlayer && Time.time < s_avengerUntil ? 0.25f : 0f;
        }

        /// <summary>Multiattack Defense (Hunter 7).</summary>
        public static int AcBonus(Player p)
        {
            // +4 AC during the 6 s window that CreatureHitYou opens; At is checked again here in
            // case the gate was lost.
            return p == Player.m_localPlayer && Time.time < s_multiDefenseUntil && At(p, "Hunter", 7) ? 4 : 0;
        }

        /// <summary>Whirlwind Attack (Hunter 11): every creature within 3 m takes your weapon's damage.</summary>
        public static bool Whirlwind(Player p)
        {
            // With no weapon the method returns false before the cooldown starts. Each creature
            // within 3 m gets its own hit built from weapon.GetDamage(), the weapon's skill type
            // and a direction pointing away from the player.
            if (Time.time < s_whirlwindAt + 6f) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Whirlwind Attack: once a turn (6 s).")); return false; }
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            if (weapon == null) return false;
            s_whirlwindAt = Time.time;
            int n = 0;
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > 3f) continue;
                var hit = new HitData { m_point = c.GetCenterPoint(), m_damage = weapon.GetDamage(), m_skill = weapon.m_shared.m_skillType, m_dir = (c.transform.position - p.transform.position).normalized };
                hit.SetAttacker(p);
                c.Damage(hit);
                n++;
            }
            LastText = n + " struck";
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Whirlwind Attack: ") + LastText);
            return true;
        }

        /// <summary>Iron Mind (Night Warden 7): proficiency in Wisdom saves.</summary>
        public static int SaveProfBonus(Player p, Abil a)
        {
            // Adds proficiency to WIS saves only if the class doesn't already grant WIS save
            // proficiency, so the bonus never stacks twice.
            if (a != Abil.WIS || !At(p, "NightWarden", 7) || FifthEd.SaveProficiencies(PlayerClass.Get(p)).Contains(Abil.WIS)) return 0;
            return FifthEd.ProficiencyBonus(p);
        }

        /// <summary>Stalker's Flurry (Night Warden 11): a missed attack is rolled again once per 6 s.</summary>
        public static bool StalkersFlurry(Player p, int bonus, int ac, out int reroll)
        {
            // The 6 s cooldown starts on every attempt, even when the reroll misses.
            // Random.Range(1, 21) gives 1–20; a 1 always misses and a 20 always hits. Otherwise
            // roll + bonus must reach ac: with bonus 5 against AC 15, a 10 hits and a 9 misses.
            reroll = 0;
            if (!At(p, "NightWarden", 11) || Time.time < s_flurryAt + 6f) return false;
            s_flurryAt = Time.time;
            reroll = UnityEngine.Random.Range(1, 21);
            MartialCount++;
            return reroll != 1 && (reroll == 20 || reroll + bonus >= ac);
        }

        /// <summary>
        /// Beast Warden 7 returns 1.1, a 10% boost for the companion.
        /// </summary>
        public static float CompanionPower(Player p)
        {
            return At(p, "BeastWarden", 7) ? 1.1f : 1f;
        }

        /// <summary>A heal right after your spell also heals your companion within 9 m (Beast Warden 15).</summary>
        public static void OnHealed(Player p, float hp)
        {
            // Sharing needs at least 1 health healed, Beast Warden 15, and a spell cast in the
            // last second. The living companion within 9 m then receives the same amount.
            if (hp < 1f || !At(p, "BeastWarden", 15) || Time.time - s_lastSpellAt > 1f) return;
            Character companion = FefBeastWarden.Companion(p);
            if (companion == null || companion.IsDead() || Vector3.Distance(companion.transform.position, p.transform.position) > 9f) return;
            companion.Heal(hp, true);
            SharedHeals++;
        }

        public static void SpellJustCastForTest() { s_lastSpellAt = Time.time; }

        /// <summary>
        /// DevotionRadius is 9 m at Devotion 18, 3 m at Devotion 7 and 0 otherwise, so any positive
        /// radius makes its owner immune to charm.
        /// </summary>
        public static bool MartialCondImmune(Player p, Cond k)
        {
            // Charm immunity comes from your own Aura of Devotion (Devotion 7 or more) or, through
            // FefAuras, from a Devotion aura near you; fear immunity from an Aura of Courage near you.
            return (k == Cond.Charmed && (DevotionRadius(p) > 0f || FefAuras.DevotionNear(p)))
                || (k == Cond.Frightened && FefAuras.CourageNear(p));
        }

        /// <summary>
        /// Advantage only against the live vow target.
        /// </summary>
        public static bool MartialAdvantage(Player p, Character target)
        {
            return target != null && target == VowTarget;
        }

        public static int MartialAttackBonus(Player p, bool spell)
        {
            // Spells get nothing. Sacred Weapon adds the CHA modifier, with at least 1: CHA -1
            // gives +1 and CHA +3 gives +3.
            return spell || !SacredWeaponOn(p) ? 0 : Mathf.Max(1, FifthEd.Mod(p, Abil.CHA));
        }

        static void MartialAttacker(Player p, Character target, HitData hit, bool weapon, bool spell)
        {
            // The monk cloak ends on any hit, before the weapon check, so spell hits break it too.
            if (FefBuffs.Has(p, CloakKey))
            {
                FefBuffs.Remove(p, CloakKey);
                FefCond.Remove(p, Cond.Invisible);
            }
            if (!weapon) return;
            // War Magic is used up by the first weapon hit inside its window.
            if (Time.time < s_warMagicUntil)
            {
                s_warMagicUntil = -1f;
                hit.m_damage.Modify(2f);
                MartialCount++;
            }
            // Every weapon hit at Spellblade 10 marks the target for 6 s, renewing the mark.
            if (At(p, "Spellblade", 10)) s_eldritchStruck[target] = Time.time + 6f;
            if (SacredWeaponOn(p))
            {
                // The 10% multiplier comes before the flat +4 spirit, so the +4 is not scaled.
                hit.m_damage.Modify(1.1f);
                hit.m_damage.m_spirit += 4f;
            }
            // Only unarmed hits trigger it. Ten Random.Range(1, 11) rolls give 10–100, doubled to
            // 20–200. A failed save on a non-boss adds the target's current health + 1 as damage;
            // a success, or any boss, takes the doubled roll.
            if (hit.m_skill == Skills.SkillType.Unarmed && Time.time < s_palmUntil && At(p, "OpenHand", 17))
            {
                s_palmUntil = -1f;
                int dc = 8 + FifthEd.ProficiencyBonus(p) + FifthEd.Mod(p, Abil.WIS);
                int dmg = 0;
                for (int i = 0; i < 10; i++) dmg += UnityEngine.Random.Range(1, 11);
                string why;
                bool saved = FefSaves.Creature(target, Abil.CON, dc, false, "Quivering Palm", out why);
                FefSaves.ShowSaveText(target, saved, Abil.CON);
                hit.m_damage.m_damage += !saved && !target.IsBoss() ? target.GetHealth() + 1f : dmg * 2f;
                MartialCount++;
            }
            float other;
            // Shadow 17 Opportunist doubles a hit on a creature that another source hit less than
            // 2 s ago, at most once every 6 s.
            if (At(p, "Shadow", 17) && Time.time >= s_opportunistAt + 6f && s_otherHitAt.TryGetValue(target, out other) && Time.time - other < 2f)
            {
                s_opportunistAt = Time.time;
                hit.m_damage.Modify(2f);
                MartialCount++;
            }
            // Hitting a frightened or turned creature opens the 3 s speed window that SpeedBonus
            // reads.
            if (At(p, "Vengeance", 7) && (FefCond.Has(target, Cond.Frightened) || FefCond.Has(target, Cond.Turned)))
                s_avengerUntil = Time.time + 3f;
            // Soul of Vengeance uses up the window CreatureHitYou opened, doubling one hit on the
            // vow target.
            if (At(p, "Vengeance", 15) && target == VowTarget && Time.time < s_soulUntil)
            {
                s_soulUntil = -1f;
                hit.m_damage.Modify(2f);
                MartialCount++;
            }
        }

        public static void MartialVictim(Player p, HitData hit)
        {
            // Only non-player attackers that deal damage open the reactive windows.
            if (p == null || hit == null) return;
            Character att = hit.GetAttacker();
            float dmg = hit.GetTotalDamage();
            float hp = p.GetHealth();
            if (att != null && !att.IsPlayer() && dmg > 0f) CreatureHitYou(p, att);
            // Undying Sentinel needs damage at least equal to current health and health above 1,
            // and the resource is spent last, so it is only used when it matters. Scaling every
            // type by (hp - 1) / dmg leaves 1 health: at 30 health against 50 damage the factor is
            // 0.58 and the hit deals 29.
            if (At(p, "Ancients", 15) && dmg > 0f && dmg >= hp && hp > 1f && FifthEd.TrySpendResource(p, "UndyingSentinel", 1, true))
            {
                hit.m_damage.Modify((hp - 1f) / dmg);
                MartialCount++;
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Undying Sentinel!"));
            }
        }

        /// <summary>
        /// Opens Multiattack Defense (6 s) and, when the attacker is the vow target, Soul of
        /// Vengeance (3 s).
        /// </summary>
        public static void CreatureHitYou(Player p, Character att)
        {
            if (At(p, "Hunter", 7)) s_multiDefenseUntil = Time.time + 6f;
            if (At(p, "Vengeance", 15) && att != null && att == VowTarget) s_soulUntil = Time.time + 3f;
        }

        public static void ResetMartialForTest()
        {
            // Sets every martial deadline back to its "off" value, clears the Eldritch marks and
            // drops the vow.
            s_avengerUntil = s_palmUntil = s_warMagicUntil = s_soulUntil = s_multiDefenseUntil = -1f;
            s_opportunistAt = s_whirlwindAt = s_flurryAt = -99f;
            s_eldritchStruck.Clear();
            VowForTest(null);
        }

        static void ResetMartialRest(Player p)
        {
            // A long rest ends any vow.
            s_vowTarget = null;
            s_vowUntil = -1f;
        }

        /// <summary>
        /// Adds the martial features whose gates pass, in check order; the Channel Divinity pairs
        /// share a gate.
        /// </summary>
        public static void AddMartialFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            if (At(p, "Tactician", 7))
                r.Add(new FefClassFeatures.Feature { Id = "KnowYourEnemy", Name = "Know Your Enemy", Text = "Size up the creature you face (20 m): its CR, health and armour class against yours.", Use = KnowYourEnemy });
            if (At(p, "Spellblade", 3))
                r.Add(new FefClassFeatures.Feature { Id = "WeaponBond", Name = "Weapon Bond", Text = "Bond the weapon in your hand; when it isn't in your hand, call it back from your pack.", Use = WeaponBond });
            if (At(p, "OpenHand", 17))
                r.Add(new FefClassFeatures.Feature { Id = "QuiveringPalm", Name = "Quivering Palm", Text = "3 ki: your next unarmed strike within 10 s - CON save or the creature drops (a boss takes 10d10 x2); 10d10 x2 on a success.", Use = QuiveringPalm });
            if (At(p, "Shadow", 11))
                r.Add(new FefClassFeatures.Feature { Id = "MonkCloak", Name = "Cloak of Shadows", Text = "In darkness: invisible for a minute, until you attack.", Use = MonkCloak });
            if (At(p, "Devotion", 3))
            {
                r.Add(new FefClassFeatures.Feature { Id = SacredKey, Name = "Sacred Weapon", Text = "Channel Divinity: for a minute, +CHA to weapon attack rolls and your weapon hits deal 10% more and +4 spirit.", Use = SacredWeapon });
                r.Add(new FefClassFeatures.Feature { Id = "TurnTheUnholy", Name = "Turn the Unholy", Text = "Channel Divinity: fiends and undead within 9 m make a WIS save or are turned for a minute.", Use = TurnTheUnholy });
            }
            if (At(p, "Devotion", 20))
                r.Add(new FefClassFeatures.Feature { Id = NimbusKey, Name = "Holy Nimbus", Text = "Once per long rest: for a minute, creatures within 9 m take 10 radiant damage every 6 s.", Use = HolyNimbus });
            if (At(p, "Ancients", 3))
            {
                r.Add(new FefClassFeatures.Feature { Id = "NaturesWrath", Name = "Nature's Wrath", Text = "Channel Divinity: the creature you face makes a STR save or is restrained for a minute.", Use = NaturesWrath });
                r.Add(new FefClassFeatures.Feature { Id = "TurnTheFaithless", Name = "Turn the Faithless", Text = "Channel Divinity: fey and fiends within 9 m make a WIS save or are turned for a minute.", Use = TurnTheFaithless });
            }
            if (At(p, "Vengeance", 3))
            {
                r.Add(new FefClassFeatures.Feature { Id = "VowOfEnmity", Name = "Vow of Enmity", Text = "Channel Divinity: for a minute, advantage on your attack rolls against the creature you face.", Use = VowOfEnmity });
                r.Add(new FefClassFeatures.Feature { Id = "AbjureEnemy", Name = "Abjure Enemy", Text = "Channel Divinity: the creature you face makes a WIS save or is frightened for a minute.", Use = AbjureEnemy });
            }
            if (At(p, "Vengeance", 20))
                r.Add(new FefClassFeatures.Feature { Id = AngelKey, Name = "Avenging Angel", Text = "Once per long rest: for a minute you have wings (flight) and creatures within 9 m make a WIS save or are frightened, every 6 s.", Use = AvengingAngel });
            if (At(p, "Hunter", 11))
                r.Add(new FefClassFeatures.Feature { Id = "Whirlwind", Name = "Whirlwind Attack", Text = "Every creature within 3 m takes your weapon's damage (once per 6 s).", Use = Whirlwind });
        }

        public static int MartialResourceMax(Player p, string res)
        {
            // -1 means "not a martial resource", which tells ResourceMax to keep looking; 0 means
            // known but not unlocked.
            switch (res)
            {
                case NimbusKey: return At(p, "Devotion", 20) ? 1 : 0;
                case AngelKey: return At(p, "Vengeance", 20) ? 1 : 0;
                case "UndyingSentinel": return At(p, "Ancients", 15) ? 1 : 0;
                default: return -1;
            }
        }

        public static string MartialResourceLabel(string res)
        {
            // Null for ids this switch doesn't know, so ResourceLabel's ?? moves on to the arcane
            // labels.
            switch (res)
            {
                case NimbusKey: return "Holy Nimbus";
                case AngelKey: return "Avenging Angel";
                case "UndyingSentinel": return "Undying Sentinel";
                default: return null;
            }
        }

        // --- cleric domains and druid circles ------------------------------------

        static FairyAbility? s_wrathSpell;
        /// <summary>
        /// Counters for the cleric and druid effects in this section.
        /// </summary>
        public static int DivineStrikes;
        public static int PotentHits;
        public static int WrathHits;
        public static int PushHits;
        public static int PrimalHits;
        public static int Flares;
        public static int Sanctuaries;
        public static int BlessedHeals;
        /// <summary>
        /// Key under which Tick publishes the local Light cleric's Warding Flare uses through
        /// CD.Mirror. FlareCleric on other clients reads it back through CD.ReadMirror.
        /// </summary>
        public const string FlareMirror = "fef_flare_left";
        /// <summary>
        /// Registered in RegisterRpcs and sent by SpendRemoteFlare; both must use this name.
        /// </summary>
        const string FlareRpc = "FEF_FlareSpend";
        /// <summary>
        /// Stores the druid's chosen land; Land() reads it.
        /// </summary>
        public const string LandKey = "fef_land";
        /// <summary>
        /// One-second throttle for Tick.
        /// </summary>
        static float s_nextTick;
        /// <summary>
        /// Guile domain Cloak of Shadows; this flag, unlike the monk's CloakKey buff, is dropped by
        /// ClericAttacker.
        /// </summary>
        static bool s_cloakOn;
        /// <summary>
        /// Guards OnCastHeal against running Blessed Healer again while its own Heal call is in
        /// progress.
        /// </summary>
        static bool s_inBlessed;

        /// <summary>
        /// Divine Strike cooldown start, Destructive Wrath arm time and boost window, and the
        /// Invoke Duplicity and Knowledge of the Ages deadlines.
        /// </summary>
        static float s_divineStrikeAt = -99f;
        static float s_wrathArmedAt = -99f;
        static float s_wrathUntil = -99f;
        static float s_duplicityUntil = -99f;
        static float s_kotaUntil = -99f;
        /// <summary>
        /// This file only adds to the set, so MasterOfNature also requires the creature to still
        /// have the Charmed condition.
        /// </summary>
        public static readonly HashSet<Character> Charmed = new HashSet<Character>(); // Read Thoughts; Master of Nature
        /// <summary>
        /// Last Visions of the Past use, for its one-minute cooldown.
        /// </summary>
        static float s_visionsAt = -99f;

        /// <summary>
        /// Valid land names. Land() returns "Forest" for any stored value not in this list.
        /// </summary>
        public static readonly string[] Lands = { "Arctic", "Coast", "Desert", "Forest", "Grassland", "Mountain", "Swamp", "Underdark" };

        /// <summary>
        /// Per land, each circle spell paired with the level that CircleSpellLevel returns for it.
        /// When a spell is listed more than once for a land, CircleSpellLevel keeps the lowest
        /// level.
        /// </summary>
        static readonly Dictionary<string, (FairyAbility, int)[]> CircleSpells = new Dictionary<string, (FairyAbility, int)[]>
        {
            {"Arctic",     new[]{(FairyAbility.HoldPerson,3),(FairyAbility.SpikeGrowth,3),(FairyAbility.SleetStorm,5),(FairyAbility.Slow,5),(FairyAbility.FreedomOfMovement,7),(FairyAbility.IceStorm,7),(FairyAbility.ConeOfCold,9)}},
            {"Coast",      new[]{(FairyAbility.MirrorImage,3),(FairyAbility.MistyStep,3),(FairyAbility.WaterBreathing,5),(FairyAbility.FreedomOfMovement,7),(FairyAbility.ConjureElemental,9)}},
            {"Desert",     new[]{(FairyAbility.Blur,3),(FairyAbility.Silence,3),(FairyAbility.CreateFoodAndWater,5),(FairyAbility.ProtectionFromEnergy,5),(FairyAbility.Blight,7),(FairyAbility.InsectPlague,9)}},
            {"Forest",     new[]{(FairyAbility.Barkskin,3),(FairyAbility.CallLightning,5),(FairyAbility.PlantGrowth,5),(FairyAbility.FreedomOfMovement,7),(FairyAbility.TreeStride,9)}},
            {"Grassland",  new[]{(FairyAbility.Invisibility,3),(FairyAbility.PassWithoutTrace,3),(FairyAbility.Daylight,5),(FairyAbility.Haste,5),(FairyAbility.FreedomOfMovement,7),(FairyAbility.InsectPlague,9)}},
            {"Mountain",   new[]{(FairyAbility.SpikeGrowth,3),(FairyAbility.LightningBolt,5),(FairyAbility.Stoneskin,7)}},
            {"Swamp",      new[]{(FairyAbility.Darkness,3),(FairyAbility.AcidArrow,3),(FairyAbility.StinkingCloud,5),(FairyAbility.FreedomOfMovement,7),(FairyAbility.InsectPlague,9)}},
            {"Underdark",  new[]{(FairyAbility.Web,3),(FairyAbility.StinkingCloud,5),(FairyAbility.GreaterInvisibility,7),(FairyAbility.Cloudkill,9),(FairyAbility.InsectPlague,9)}},
        };

        /// <summary>
        /// Domains without a Divine Strike return None, which makes ClericAttacker skip the strike.
        /// Battle domain takes the hit's own damage type.
        /// </summary>
        static Dmg5 DivineType(string sub, HitData hit)
        {
            switch (sub)
            {
                case "Life": return Dmg5.Radiant;
                case "Tempest": return Dmg5.Thunder;
                case "WildDomain": return Dmg5.Cold;
                case "GuileDomain": return Dmg5.Poison;
                case "BattleDomain": return FefDamage.FromHit(hit);
                default: return Dmg5.None;
            }
        }

        static void ClericAttacker(Player p, Character target, HitData hit, bool weapon, bool spell)
        {
            // Uses the player's Cleric subclass if there is one, otherwise the primary subclass,
            // so a druid's Moon circle also runs through this method. With no subclass nothing
            // happens.
            string sub = Subclass.OfClass(p, "Cleric") ?? Subclass.Get(p);
            if (sub == null) return;
            // The Guile cloak ends on any weapon or spell hit.
            if (s_cloakOn && (weapon || spell))
            {
                s_cloakOn = false;
                FefCond.Remove(p, Cond.Invisible);
            }
            // Divine Strike fires at most once every 6 s. It rolls 1d8, or 2d8 once the Cleric
            // class reaches PHB level 14, and doubles the total: rolls of 3 and 6 add 18 of the
            // domain's type.
            if (weapon && Time.time >= s_divineStrikeAt + 6f && At(p, sub, 8))
            {
                Dmg5 type = DivineType(sub, hit);
                if (type != Dmg5.None)
                {
                    int dice = FefPhbGates.Lvl(p, "Cleric") >= PlayerLevel.Phb(14) ? 2 : 1;
                    int roll = 0;
                    for (int i = 0; i < dice; i++) roll += UnityEngine.Random.Range(1, 9);
                    FefDamage.Add(ref hit.m_damage, type, roll * 2f);
                    s_divineStrikeAt = Time.time;
                    DivineStrikes++;
                }
            }
            // Potent Spellcasting affects only cantrip hits (spell level 0). It adds twice the WIS
            // modifier as the spell's damage type, so +3 WIS adds 6; a modifier of 0 or less adds
            // nothing.
            if (spell && SpellAccess.SpellLevel(FairyCombat.CurrentSpell.Value) == 0 && (At(p, "Light", 8) || At(p, "LoreDomain", 8)))
            {
                int wis = FifthEd.Mod(p, Abil.WIS);
                if (wis > 0)
                {
                    FefDamage.Add(ref hit.m_damage, FefDamage.SpellType(FairyCombat.CurrentSpell.Value), wis * 2f);
                    PotentHits++;
                }
            }
            // Destructive Wrath. The first lightning or thunder spell hit within 600 s of arming
            // latches that spell, opens a 1.5 s window and disarms. Every hit from that same spell
            // inside the window is multiplied by 1.8, so a multi-hit spell gets the boost on each
            // hit, while other spells get none.
            if (spell && At(p, "Tempest", 2))
            {
                Dmg5 st = FefDamage.SpellType(FairyCombat.CurrentSpell.Value);
                bool storm = st == Dmg5.Lightning || st == Dmg5.Thunder;
                if (storm && Time.time < s_wrathArmedAt + 600f && !s_wrathSpell.HasValue)
                {
                    s_wrathSpell = FairyCombat.CurrentSpell;
                    s_wrathUntil = Time.time + 1.5f;
                    s_wrathArmedAt = -99f;
                }
                if (storm && s_wrathSpell == FairyCombat.CurrentSpell && Time.time < s_wrathUntil)
                {
                    hit.m_damage.Modify(1.8f);
                    WrathHits++;
                }
            }
            // Applies to any hit carrying lightning damage, not only spells, and never to bosses.
            if (At(p, "Tempest", 6) && hit.m_damage.m_lightning > 0f && !target.IsBoss())
            {
                hit.m_pushForce += 40f;
                PushHits++;
            }
            // Moon 6 in beast form adds 15% of the physical damage as spirit: 20 slash + 10 blunt
            // adds 4.5.
            if (sub == "Moon" && At(p, "Moon", 6) && !spell)
            {
                var shape = p.GetComponent<WildShapeVisual>();
                if (shape != null && shape.Active)
                {
                    hit.m_damage.m_spirit += (hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_blunt) * 0.15f;
                    PrimalHits++;
                }
            }
        }

        /// <summary>
        /// Invoke Duplicity is active inside its 60 s window; Improved Duplicity and Dampen
        /// Elements are plain gate checks.
        /// </summary>
        public static bool DuplicityActive(Player p) { return Time.time < s_duplicityUntil && At(p, "GuileDomain", 2); }
        public static bool ImprovedDuplicity(Player p) { return At(p, "GuileDomain", 17); }
        public static bool DampenElements(Player p) { return At(p, "WildDomain", 6); }

        public static void Victim(Player p, HitData hit)
        {
            if (p == null || hit == null) return;
            Character att = hit.GetAttacker();
            // Nature's Sanctuary: a beast or plant attacker that fails its WIS save does no
            // damage, and the return skips Warding Flare for that hit.
            if (At(p, "Land", 14) && att != null && !att.IsPlayer())
            {
                CreatureType? t = FefCreatures.Of(att)?.Type;
                if (t == CreatureType.Beast || t == CreatureType.Plant)
                {
                    string why;
                    if (!FefSaves.Creature(att, Abil.WIS, FifthEd.SpellSaveDC(p), true, "Nature's Sanctuary", out why))
                    {
                        hit.m_damage.Modify(0f);
                        Sanctuaries++;
                        return;
                    }
                }
            }
            // A flare needs a non-player attacker within 9 m that deals damage. The player's own
            // flare is tried first, and the return after it means a hit is never halved twice.
            if (att != null && !att.IsPlayer() && hit.GetTotalDamage() > 0f && Vector3.Distance(att.transform.position, p.transform.position) <= 9f)
            {
                if (At(p, "Light", 1) && FefReactions.Ready && FifthEd.TrySpendResource(p, "WardingFlare", 1, true))
                {
                    Flare(p, hit, att, null);
                    return;
                }
                // Improved Flare: another player's published uses are borrowed. Flare spends this
                // client's reaction, and the routed call asks the cleric's owner to spend one use.
                Player cleric = FlareCleric(p);
                if (cleric != null && FefReactions.Ready)
                {
                    Flare(p, hit, att, cleric);
                    SpendRemoteFlare(cleric);
                }
            }
        }

        static void Flare(Player p, HitData hit, Character att, Player from)
        {
            // Halves every damage type of the hit, spends the reaction and counts the flare; from
            // names the helping cleric, or is null for the player's own flare.
            hit.m_damage.Modify(0.5f);
            FefReactions.Spend("WardingFlare");
            FairySpellFx.Flash(att.GetCenterPoint(), new Color(1f, 0.95f, 0.6f), 4f, 0.4f);
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(from == null ? "Reaction: Warding Flare! (half damage)" : "Improved Flare from " + from.GetPlayerName() + "! (half damage)"));
            Flares++;
        }

        /// <summary>A Light cleric within 9 m with Warding Flare uses left (Improved Flare).</summary>
        static Player FlareCleric(Player ally)
        {
            // The first living or dead player other than ally within 9 m whose published count
            // parses above 0. A missing value reads as "0". Tick publishes 0 unless the player is
            // at Light 6, so only such clerics are found.
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == ally || Vector3.Distance(o.transform.position, ally.transform.position) > 9f) continue;
                int left;
                if (int.TryParse(CD.ReadMirror(o, FlareMirror) ?? "0", out left) && left > 0) return o;
            }
            return null;
        }

        static void SpendRemoteFlare(Player cleric)
        {
            try
            {
                // Sends nothing without a routed RPC instance or a valid net view, and any
                // exception is swallowed, so the local flare still stands.
                if (ZRoutedRpc.instance == null || cleric.m_nview == null || !cleric.m_nview.IsValid()) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(cleric.m_nview.GetZDO().GetOwner(), FlareRpc);
            }
            catch { }
        }

        public static void RegisterRpcs()
        {
            // The handler spends one Warding Flare from whoever is the local player on the
            // receiving client. An ArgumentException from Register is caught, so a repeated call
            // does not throw out of here.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register(FlareRpc, new Action<long>(_ =>
                {
                    Player me = Player.m_localPlayer;
                    if (me != null) FifthEd.TrySpendResource(me, "WardingFlare", 1, true);
                }));
            }
            catch (ArgumentException) { }
        }

        public static void Tick(Player p)
        {
            // Runs at most once a second. The mirror is rewritten only when the value changes.
            if (p == null || Time.time < s_nextTick) return;
            s_nextTick = Time.time + 1f;
            int left = At(p, "Light", 6) ? FifthEd.ResourceLeft(p, "WardingFlare") : 0;
            if (CD.ReadMirror(p, FlareMirror) != left.ToString()) CD.Mirror(p, FlareMirror, left.ToString());
            // Land 10 clears both the game's poison status effect and the Poisoned condition on
            // every tick.
            if (At(p, "Land", 10))
            {
                SEMan man = p.GetSEMan();
                if (man != null && man.HaveStatusEffect(SEMan.s_statusEffectPoison)) man.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
                if (FefCond.Has(p, Cond.Poisoned)) FefCond.Remove(p, Cond.Poisoned);
            }
        }

        public static float OnCastHeal(Player caster, Character target, float amount)
        {
            // Life 17 scales the heal by 1.7. Blessed Healer also heals the caster (3 + level / 4)
            // × 2 when the target is someone else: at Cleric level 8 that is (3 + 2) × 2 = 10,
            // whatever the spell's amount. The returned value is the possibly scaled heal.
            if (caster == null) return amount;
            if (At(caster, "Life", 17)) amount *= 1.7f;
            if (target != caster && At(caster, "Life", 6) && !s_inBlessed)
            {
                int lvl = FefPhbGates.Lvl(caster, "Cleric");
                s_inBlessed = true;
                try
                {
                    caster.Heal((3 + lvl / 4) * 2f, true);
                    BlessedHeals++;
                }
                finally { s_inBlessed = false; }
            }
            return amount;
        }

        public static bool CoronaDisadvantage(Character c)
        {
            // Light 17: a fire or radiant spell of the local player gives disadvantage to
            // non-players within 18 m.
            Player p = Player.m_localPlayer;
            if (p == null || c == null || c.IsPlayer() || !FairyCombat.CurrentSpell.HasValue || !At(p, "Light", 17)) return false;
            Dmg5 t = FefDamage.SpellType(FairyCombat.CurrentSpell.Value);
            return (t == Dmg5.Fire || t == Dmg5.Radiant) && Vector3.Distance(c.transform.position, p.transform.position) <= 18f;
        }

        public static bool GrantsFlight(Player p)
        {
            // Eagle 14 flies only while raging, Tempest 17 only outside interiors; then the arcane
            // and wizard sources are checked.
            if (p == null) return false;
            if (At(p, "EagleSpirit", 14) && Raging(p)) return true;
            if (At(p, "Tempest", 17) && !p.InInterior()) return true;
            return ArcaneFlight(p);
        }

        /// <summary>
        /// Proficiency for the next skill check, local player only, until the 600 s deadline;
        /// SpendKnowledge closes it after one use.
        /// </summary>
        public static bool KnowledgeOfTheAges(Player p) { return p == Player.m_localPlayer && Time.time < s_kotaUntil; }
        public static void SpendKnowledge() { s_kotaUntil = -99f; }

        /// <summary>
        /// The cleric side of the shared "ChannelDivinity" pool.
        /// </summary>
        static bool SpendCd(Player p) { return FifthEd.TrySpendResource(p, "ChannelDivinity", 1, false); }

        static void AddClericFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            // Adds one feature when its subclass and level gate passes; used for each cleric and
            // druid option below.
            void F(string sub, int lvl, string id, string name, string text, Func<Player, bool> use)
            {
                if (At(p, sub, lvl)) r.Add(new FefClassFeatures.Feature { Id = id, Name = name, Text = text, Use = use });
            }
            F("Life", 2, "PreserveLife", "Preserve Life", "Channel Divinity: heal the allies within 9 m below half health, sharing 5 x your level (each up to half their health).", PreserveLife);
            F("Light", 2, "RadianceOfTheDawn", "Radiance of the Dawn", "Channel Divinity: foes within 9 m take 2d10 + your level radiant (CON save for half).", RadianceOfTheDawn);
            F("Tempest", 2, "DestructiveWrath", "Destructive Wrath", "Channel Divinity: your next lightning or thunder spell (10 min) deals its maximum.", DestructiveWrath);
            F("LoreDomain", 2, "KnowledgeOfTheAges", "Knowledge of the Ages", "Channel Divinity: proficiency in your next skill check within 10 minutes.", KnowledgeOfAges);
            F("WildDomain", 2, "CharmAnimals", "Charm Animals and Plants", "Channel Divinity: beasts and plants within 9 m make a WIS save or are charmed for a minute.", CharmAnimals);
            // At Guile 17 the text gains the Improved Duplicity note.
            F("GuileDomain", 2, "InvokeDuplicity", "Invoke Duplicity", "Channel Divinity: for a minute, +20% damage against creatures not targeting you" + (At(p, "GuileDomain", 17) ? " (any creature: Improved Duplicity)." : "."), InvokeDuplicity);
            F("LoreDomain", 6, "ReadThoughts", "Read Thoughts", "Channel Divinity: the creature you face (18 m) makes a WIS save or is charmed for a minute.", ReadThoughts);
            F("GuileDomain", 6, "CloakOfShadows", "Cloak of Shadows", "Channel Divinity: you turn invisible until you attack or a minute passes.", CloakOfShadows);
            F("BattleDomain", 6, WarGodKey, "War God's Blessing", "Channel Divinity: the nearest other player (9 m) gets advantage on their next attack.", WarGodsBlessing);
            F("LoreDomain", 17, "VisionsOfThePast", "Visions of the Past", "Read the place around you: who built here and who fell here (once a minute).", VisionsOfThePast);
        }

        public static bool PreserveLife(Player p)
        {
            // Only living players within 9 m below half health count. The list is built before
            // Channel Divinity is spent, so with nobody hurt no use is paid.
            var hurt = Player.GetAllPlayers().Where(o => o != null && !o.IsDead() && Vector3.Distance(o.transform.position, p.transform.position) <= 9f && o.GetHealth() < o.GetMaxHealth() * 0.5f).ToList();
            if (hurt.Count == 0) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Nobody nearby is below half health.")); return false; }
            if (!SpendCd(p)) return false;
            // The pool is 5 × Cleric level, doubled: level 6 gives 60.
            float pool = 5f * FefPhbGates.Lvl(p, "Cleric") * 2f;
            // Lowest health share goes first, and each player is healed only up to half of max.
            // With 60 in the pool, A (max 100, at 20) takes 30 and B (max 200, at 80) takes 20,
            // leaving 10. LastText counts everyone listed, even those left unhealed when the pool
            // ran out.
            foreach (Player o in hurt.OrderBy(o => o.GetHealthPercentage()))
            {
                float heal = Mathf.Min(pool, o.GetMaxHealth() * 0.5f - o.GetHealth());
                if (heal <= 0f) continue;
                o.Heal(heal, true);
                pool -= heal;
                if (pool <= 0f) break;
            }
            LastText = "Preserve Life: " + hurt.Count + " healed";
            FairySpellFx.Nova(p.transform.position + Vector3.up, new Color(1f, 1f, 0.75f), 9f);
            return true;
        }

        public static bool RadianceOfTheDawn(Player p)
        {
            if (!SpendCd(p)) return false;
            int lvl = FefPhbGates.Lvl(p, "Cleric");
            int dc = FifthEd.SpellSaveDC(p);
            int n = 0;
            foreach (Character c in SubclassMechanics.EnemiesNear(p.transform.position, 9f, p).ToList())
            {
                // 2d10 + level, doubled: at level 5 with rolls 4 and 7 it is 32, and a successful
                // CON save halves it to 16.
                float dmg = (UnityEngine.Random.Range(1, 11) + UnityEngine.Random.Range(1, 11) + lvl) * 2f;
                string why;
                bool saved = FefSaves.Creature(c, Abil.CON, dc, true, "Radiance of the Dawn", out why);
                SubclassMechanics.DealDamage(p, c, FefDamage.Make(Dmg5.Radiant, saved ? dmg * 0.5f : dmg));
                n++;
            }
            FairySpellFx.Nova(p.transform.position + Vector3.up, new Color(1f, 0.85f, 0.3f), 9f);
            LastText = "Radiance of the Dawn: " + n + " foes";
            return true;
        }

        public static bool DestructiveWrath(Player p)
        {
            if (!SpendCd(p)) return false;
            // Arms for 600 s and clears any latched spell, so ClericAttacker can latch the next
            // storm spell.
            s_wrathArmedAt = Time.time;
            s_wrathSpell = null;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Destructive Wrath: your next lightning or thunder spell strikes at its fullest."));
            return true;
        }

        public static bool WrathArmed { get { return Time.time < s_wrathArmedAt + 600f; } }

        public static bool KnowledgeOfAges(Player p)
        {
            if (!SpendCd(p)) return false;
            // Opens the 10-minute window that KnowledgeOfTheAges reads.
            s_kotaUntil = Time.time + 600f;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Knowledge of the Ages: proficiency in your next skill check (10 min)."));
            return true;
        }

        /// <summary>
        /// Only creatures for which which() is true roll the WIS save. n counts, and Charmed
        /// records, only those FefCond.Apply charmed for 60 s.
        /// </summary>
        static int CharmAround(Player p, Vector3 at, float r, Func<Character, bool> which, string label)
        {
            int dc = FifthEd.SpellSaveDC(p);
            int n = 0;
            foreach (Character c in SubclassMechanics.EnemiesNear(at, r, p).ToList())
            {
                if (!which(c)) continue;
                string why; bool saved = FefSaves.Creature(c, Abil.WIS, dc, true, label, out why, Cond.Charmed); FefSaves.ShowSaveText(c, saved, Abil.WIS);
                if (!saved && FefCond.Apply(c, Cond.Charmed, 60f))
                {
                    n++;
                    Charmed.Add(c);
                }
            }
            return n;
        }

        public static bool CharmAnimals(Player p)
        {
            if (!SpendCd(p)) return false;
            // Charms beasts and plants within 9 m; creatures without a profile have a null type
            // and are skipped.
            int n = CharmAround(p, p.transform.position, 9f, c =>
            {
                CreatureType? t = FefCreatures.Of(c)?.Type;
                return t == CreatureType.Beast || t == CreatureType.Plant;
            }, "Charm Animals and Plants");
            LastText = "Charm Animals and Plants: " + n + " charmed";
            p.Message(MessageHud.MessageType.Center, FefLoc.L(LastText));
            return true;
        }

        public static bool InvokeDuplicity(Player p)
        {
            if (!SpendCd(p)) return false;
            // Opens the 60 s window DuplicityActive reads.
            s_duplicityUntil = Time.time + 60f;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Invoke Duplicity: an illusory double distracts your foes (1 min)."));
            return true;
        }

        public static bool ReadThoughts(Player p)
        {
            // Range 18 m; the target is found before Channel Divinity is spent. A failed save
            // charms for 60 s and adds the creature to Charmed.
            Character c = Faced(p, 18f);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            if (!SpendCd(p)) return false;
            string why; bool saved = FefSaves.Creature(c, Abil.WIS, FifthEd.SpellSaveDC(p), true, "Read Thoughts", out why, Cond.Charmed); FefSaves.ShowSaveText(c, saved, Abil.WIS);
            if (!saved)
            {
                FefCond.Apply(c, Cond.Charmed, 60f);
                Charmed.Add(c);
            }
            LastText = c.GetHoverName() + (saved ? " keeps its thoughts." : "'s thoughts are yours: it is charmed.");
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Read Thoughts: ") + LastText);
            return true;
        }

        public static bool CloakOfShadows(Player p)
        {
            // Lasts until a weapon or spell hit clears the flag in ClericAttacker, or until the 60
            // s condition runs out.
            if (!SpendCd(p)) return false;
            FefCond.Apply(p, Cond.Invisible, 60f);
            s_cloakOn = true;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Cloak of Shadows: you vanish until you attack."));
            return true;
        }

        public static bool CloakOn { get { return s_cloakOn; } }

        public static bool WarGodsBlessing(Player p)
        {
            // The nearest other living player within 9 m; the blessing key lasts 60 s and is spent
            // by that player's next AttackAdvantage.
            Player ally = Player.GetAllPlayers()
                .Where(o => o != null && o != p && !o.IsDead() && Vector3.Distance(o.transform.position, p.transform.position) <= 9f)
                .OrderBy(o => Vector3.Distance(o.transform.position, p.transform.position))
                .FirstOrDefault();
            if (ally == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No other player within 9 m.")); return false; }
            if (!SpendCd(p)) return false;
            SendKey(ally, WarGodKey, 60f);
            LastText = "War God's Blessing on " + ally.GetPlayerName();
            p.Message(MessageHud.MessageType.Center, FefLoc.L(LastText));
            return true;
        }

        public static bool VisionsOfThePast(Player p)
        {
            // The one-minute cooldown starts before any work is done.
            if (Time.time < s_visionsAt + 60f) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Visions of the Past: once a minute.")); return false; }
            s_visionsAt = Time.time;
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(p.transform.position, 20f, pieces);
            // Counts the distinct builders of pieces within 20 m, ignoring creator id 0.
            int builders = pieces.Select(x => x.GetCreator()).Where(id => id != 0L).Distinct().Count();
            // Names on tombstones within 30 m, without duplicates or empty names.
            var fallen = UnityEngine.Object.FindObjectsOfType<TombStone>()
                .Where(t => t != null && Vector3.Distance(t.transform.position, p.transform.position) <= 30f)
                .Select(t => t.GetOwnerName())
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .ToList();
            // For example: "12 worked stones and timbers within 20 m, raised by 1 hand; no one
            // fell here."
            LastText = pieces.Count + " worked stones and timbers within 20 m, raised by " + builders + " hand" + (builders == 1 ? "" : "s") + (fallen.Count > 0 ? "; here fell " + string.Join(", ", fallen) : "; no one fell here") + ".";
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Visions of the Past: ") + LastText);
            try { Chat.instance?.AddString("<color=#c8b8ff>" + FefLoc.L("Visions of the Past: ") + LastText + "</color>"); } catch { }
            return true;
        }

        public static float MasterOfNature(Player p, Character target)
        {
            // Wild 17 adds 20% against a creature this ladder charmed that is still charmed.
            return At(p, "WildDomain", 17) && target != null && Charmed.Contains(target) && FefCond.Has(target, Cond.Charmed) ? 1.2f : 1f;
        }

        public static string Land(Player p)
        {
            // A missing or unknown stored value gives "Forest".
            string l = CD.Get(p, LandKey);
            return Lands.Contains(l) ? l : "Forest";
        }

        /// <summary>
        /// Returns the land name unchanged.
        /// </summary>
        public static string LandName(string land) { return land; }

        public static int CircleSpellLevel(Player p, SubclassDef sub, FairyAbility a)
        {
            // int.MaxValue means "not a circle spell": wrong subclass, null player, a land without
            // a list, or a spell not on the list.
            if (sub == null || sub.Id != "Land" || p == null) return int.MaxValue;
            (FairyAbility, int)[] list;
            if (!CircleSpells.TryGetValue(Land(p), out list)) return int.MaxValue;
            int lvl = int.MaxValue;
            foreach (var e in list) if (e.Item1 == a) lvl = Math.Min(lvl, e.Item2);
            return lvl;
        }

        public static IEnumerable<FairyAbility> CircleList(string land)
        {
            (FairyAbility, int)[] list;
            // Unknown lands give an empty sequence.
            return !CircleSpells.TryGetValue(land, out list) ? Enumerable.Empty<FairyAbility>() : list.Select(e => e.Item1);
        }

        // --- arcane subclasses -----------------------------------------------------

        public static int ArcaneCount;
        /// <summary>
        /// Result text of the last arcane or wizard activation.
        /// </summary>
        public static string ArcaneLastText;
        /// <summary>
        /// Fight state from the previous ArcaneTick, used to detect the start of a fight.
        /// </summary>
        static bool s_wasFighting;
        /// <summary>
        /// Keys for the dragon pick, the fiend resistance pick with its lock, the Limited Wish
        /// spell, and the buff ids for Elemental Gift and Spirit Projection.
        /// </summary>
        public const string DragonKey = "fef_dragon";
        public const string FiendResKey = "fef_fiendres";
        public const string FiendResLockKey = "fef_fiendres_lock";
        public const string WishKey = "fef_wish";
        public const string GiftKey = "ElementalGiftFlight";
        public const string ProjectionKey = "SpiritProjection";

        /// <summary>
        /// Deadline for stolen magic; -1 means none is held.
        /// </summary>
        static float s_stolenUntil = -1f;
        /// <summary>
        /// Dragon choices on the picks tab; DragonType maps them, and anything else, including no
        /// pick, gives Fire.
        /// </summary>
        public static readonly string[] DragonKinds = { "Fire", "Cold", "Lightning", "Acid", "Poison" };
        /// <summary>
        /// Fiendish Resilience choices; PickFiendRes accepts only these, and KindType maps each of
        /// them.
        /// </summary>
        public static readonly string[] FiendKinds = { "Fire", "Cold", "Lightning", "Poison", "Thunder", "Necrotic", "Slashing", "Piercing", "Bludgeoning" };
        /// <summary>
        /// Per creature: the Bend Luck penalty and its deadline. BendPenalty removes both on the
        /// first query.
        /// </summary>
        static readonly Dictionary<Character, int> s_bent = new Dictionary<Character, int>();
        static readonly Dictionary<Character, float> s_bentUntil = new Dictionary<Character, float>();
        /// <summary>
        /// Deadline for Hurl Through Hell's armed hit.
        /// </summary>
        static float s_hurlUntil = -1f;

        static string ArcaneExtra(Player p, Row r)
        {
            // Live suffixes matched by row name; for example, Portent shows " - today: 14, 3".
            switch (r.Name)
            {
                case "Dragon Ancestor": return " - " + DragonType(p).ToString().ToLowerInvariant();
                case "Fiendish Resilience": return " - " + (FiendRes(p) ?? "none picked").ToLowerInvariant();
                case "Portent": return " - today: " + string.Join(", ", PortentDice(p));
                case "Experimental Elixir": return " (" + FifthEd.ResourceLeft(p, "Elixir") + " left)";
                default: return "";
            }
        }

        static bool Hidden(Player p)
        {
            // Crouching or invisible counts as hidden for Magical Ambush.
            return p != null && (p.IsCrouching() || FefCond.Has(p, Cond.Invisible));
        }

        public static float StealthMult(Player p)
        {
            // Crouching at Thief 9 scales how soon creatures notice the player by 0.6.
            return p != null && p.IsCrouching() && At(p, "Thief", 9) ? 0.6f : 1f;
        }

        /// <summary>
        /// Thief 13 allows one more attuned item.
        /// </summary>
        public static int ExtraAttune(Player p) { return At(p, "Thief", 13) ? 1 : 0; }

        /// <summary>Thief's Reflexes (Thief 17): a surge as a fight begins.</summary>
        public static void OnFightStart(Player p)
        {
            // ArcaneTick calls this once as each fight starts; the surge lasts 6 s.
            if (!At(p, "Thief", 17)) return;
            FefClassFeatures.GrantSurge(p, 6f);
            ArcaneCount++;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Thief's Reflexes!"));
        }

        static int ArcaneCheckAdvantage(Player p, Skill s)
        {
            // Stealth advantage requires crouching as well as Thief 9.
            if (s == Skill.Stealth && p.IsCrouching() && At(p, "Thief", 9)) return 1;
            if (s == Skill.Persuasion && At(p, "Assassin", 9)) return 1;
            if (s == Skill.Deception && At(p, "Assassin", 13)) return 1;
            return 0;
        }

        public static bool MagicalAmbush(bool magic)
        {
            // Asks about the local player only: a magic effect while the player is hidden at
            // Spellthief 9.
            Player p = Player.m_localPlayer;
            return magic && At(p, "Spellthief", 9) && Hidden(p);
        }

        /// <summary>Spell Thief (Spellthief 17): the stolen magic pays for your next spell.</summary>
        public static bool StolenCast(Player p, int spellLevel, out int castLevel)
        {
            castLevel = 0;
            // Used only by the local player, for a spell of level 1 or higher, while stolen magic
            // is held. Using it clears the magic and returns the spell's own level as the cast
            // level.
            if (p != Player.m_localPlayer || Time.time >= s_stolenUntil || spellLevel <= 0) return false;
            s_stolenUntil = -1f;
            castLevel = spellLevel;
            ArcaneCount++;
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Spell Thief: the stolen magic pays for this spell."));
            return true;
        }

        public static bool HasStolenMagic(Player p)
        {
            // True while the local player holds stolen magic.
            return p == Player.m_localPlayer && Time.time < s_stolenUntil;
        }

        static bool MagicHit(HitData hit)
        {
            // A ranged hit with any fire, frost, lightning, poison or spirit damage counts as
            // magic.
            return hit != null && hit.m_ranged && hit.m_damage.m_fire + hit.m_damage.m_frost + hit.m_damage.m_lightning + hit.m_damage.m_poison + hit.m_damage.m_spirit > 0f;
        }

        public static bool TrySpellThief(Player p, Character att, HitData hit)
        {
            // The resource is spent before the INT save, so a success still uses it up. On a
            // failed save the incoming hit is zeroed and the stolen magic lasts 28800 s.
            if (att == null || att.IsPlayer() || !At(p, "Spellthief", 17) || !FifthEd.TrySpendResource(p, "SpellThief", 1, true)) return false;
            string why;
            bool saved = FefSaves.Creature(att, Abil.INT, FifthEd.SpellSaveDC(p), true, "Spell Thief", out why);
            FefSaves.ShowSaveText(att, saved, Abil.INT);
            if (saved) { p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Spell Thief: the spell slips from your grasp.")); return false; }
            if (hit != null) hit.m_damage.Modify(0f);
            s_stolenUntil = Time.time + 28800f;
            ArcaneCount++;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Spell Thief! Your next spell needs no slot."));
            return true;
        }

        public static Dmg5 DragonType(Player p)
        {
            // Maps the stored pick to a damage type; anything not matched gives Fire.
            switch (CD.Get(p, DragonKey))
            {
                case "Cold": return Dmg5.Cold;
                case "Lightning": return Dmg5.Lightning;
                case "Acid": return Dmg5.Acid;
                case "Poison": return Dmg5.Poison;
                default: return Dmg5.Fire;
            }
        }

        public static void AffinityScale(Player p, ref HitData.DamageTypes d)
        {
            // Draconic 6 raises damage of the ancestor's type by 25%.
            if (!At(p, "Draconic", 6)) return;
            FefDamage.Scale(ref d, DragonType(p), 1.25f);
        }

        /// <summary>Draconic Presence: fear in an 18 m radius.</summary>
        public static bool DraconicPresence(Player p)
        {
            // Costs 5 sorcery points. Creatures within 18 m that fail a WIS save are frightened
            // for 60 s, and only those are counted.
            if (!FifthEd.TrySpendResource(p, "SorceryPoints", 5, false)) return false;
            int dc = FifthEd.SpellSaveDC(p);
            int hit = 0;
            foreach (Character c in SubclassMechanics.EnemiesNear(p.transform.position, 18f, p).ToList())
            {
                string why;
                if (FefSaves.Creature(c, Abil.WIS, dc, true, "Draconic Presence", out why, Cond.Frightened)) continue;
                FefCond.Apply(c, Cond.Frightened, 60f, dc, Abil.WIS);
                hit++;
            }
            FairySpellFx.Nova(p.transform.position + Vector3.up, new Color(0.9f, 0.4f, 0.2f), 18f);
            ArcaneLastText = hit + " creature" + (hit == 1 ? "" : "s") + " cower";
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Draconic Presence: ") + ArcaneLastText);
            ArcaneCount++;
            return true;
        }

        /// <summary>Bend Luck (Chaos Sorcery 6): 2 sorcery points on the creature faced</summary>
        public static bool BendLuck(Player p)
        {
            // The target is found before the 2 sorcery points are spent.
            Character c = Faced(p, 18f);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            if (!FifthEd.TrySpendResource(p, "SorceryPoints", 2, false)) return false;
            BendForTest(c);
            ArcaneLastText = c.GetHoverName();
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Bend Luck: ") + ArcaneLastText);
            return true;
        }

        public static void BendForTest(Character c)
        {
            if (c == null) return;
            // Random.Range(1, 5) gives a 1–4 penalty, ready for 6 s.
            s_bent[c] = UnityEngine.Random.Range(1, 5);
            s_bentUntil[c] = Time.time + 6f;
        }

        public static int BendPenalty(Character c)
        {
            int v;
            // The first query removes the entry whether or not it is still fresh; an expired
            // penalty returns 0, so stale ones never linger.
            if (c == null || !s_bent.TryGetValue(c, out v)) return 0;
            s_bent.Remove(c);
            float until;
            bool fresh = s_bentUntil.TryGetValue(c, out until) && Time.time < until;
            s_bentUntil.Remove(c);
            if (fresh) ArcaneCount++;
            return fresh ? v : 0;
        }

        public static bool SurgeMishap(int d100)
        {
            // True for 69–96 except 73–76 and 89–92: 70 is true, while 75, 90 and 97 are false.
            return d100 >= 69 && d100 <= 96 && (d100 < 89 || d100 > 92) && (d100 < 73 || d100 > 76);
        }

        /// <summary>Controlled Chaos (Chaos Sorcery 14): keep the roll that isn't a mishap</summary>
        public static int ControlledChaos(Player p, int first, int second)
        {
            // Keeps the first roll unless it counts as a mishap and the second doesn't. First 80
            // and second 40 gives 40; 80 and 85 gives 80.
            if (!At(p, "ChaosSorcery", 14)) return first;
            return SurgeMishap(first) && !SurgeMishap(second) ? second : first;
        }

        /// <summary>Dark One's Own Luck (Fiend 6): a d10 once per short rest</summary>
        public static int DarkLuck(Player p, int shortBy)
        {
            // Only when the result is short by 1 to 10, a gap one d10 could cover. The use is
            // spent before the roll, and the caller gets the roll even if it still falls short.
            if (shortBy <= 0 || shortBy > 10 || !At(p, "Fiend", 6)) return 0;
            if (!FifthEd.TrySpendResource(p, "DarkLuck", 1, true)) return 0;
            int d = UnityEngine.Random.Range(1, 11);
            ArcaneCount++;
            FefDiceLog.Add("Dark One's Own Luck d10 = " + d);
            return d;
        }

        public static string FiendRes(Player p)
        {
            // Null below Fiend 10 or when the stored kind isn't a valid choice.
            if (!At(p, "Fiend", 10)) return null;
            string k = CD.Get(p, FiendResKey);
            return FiendKinds.Contains(k) ? k : null;
        }

        public static bool PickFiendRes(Player p, string kind)
        {
            // Picking the current kind succeeds without touching the lock. A change sets the kind
            // and locks it. While locked, with a valid pick held, further changes are refused
            // until ArcaneRest clears the lock; a first pick is allowed even if the lock is set.
            if (!FiendKinds.Contains(kind) || !At(p, "Fiend", 10)) return false;
            if (CD.Get(p, FiendResKey) == kind) return true;
            if (CD.Get(p, FiendResLockKey) == "1" && FiendRes(p) != null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Fiendish Resilience changes after a short or long rest."));
                return false;
            }
            CD.Set(p, FiendResKey, kind); CD.Set(p, FiendResLockKey, "1");
            return true;
        }

        static Dmg5 KindType(string k)
        {
            // None for unknown kinds, which FefDamage.Scale receives as given.
            switch (k)
            {
                case "Fire": return Dmg5.Fire;
                case "Cold": return Dmg5.Cold;
                case "Lightning": return Dmg5.Lightning;
                case "Poison": return Dmg5.Poison;
                case "Thunder": return Dmg5.Thunder;
                case "Necrotic": return Dmg5.Necrotic;
                case "Slashing": return Dmg5.Slashing;
                case "Piercing": return Dmg5.Piercing;
                case "Bludgeoning": return Dmg5.Bludgeoning;
                case "Acid": return Dmg5.Acid;
                default: return Dmg5.None;
            }
        }

        /// <summary>Hurl Through Hell (Fiend 14): arms your next hit</summary>
        public static bool HurlThroughHell(Player p)
        {
            // Spends the once-per-long-rest use, then arms the next hit for 10 s.
            if (!FifthEd.TrySpendResource(p, "HurlThroughHell", 1, false)) return false;
            s_hurlUntil = Time.time + 10f;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Hurl Through Hell: your next hit sends a creature through the lower planes."));
            return true;
        }

        /// <summary>
        /// Arms the hit without spending a resource.
        /// </summary>
        public static void ArmHurlForTest() { s_hurlUntil = Time.time + 10f; }

        /// <summary>Fey Presence (Fey Patron 1): charm action</summary>
        public static bool FeyPresence(Player p)
        {
            // Pays the short-rest use first. Creatures within 4.5 m that fail the WIS save are
            // charmed for 6 s.
            if (!FifthEd.TrySpendResource(p, "FeyPresence", 1, false)) return false;
            int dc = FifthEd.SpellSaveDC(p);
            int hit = 0;
            foreach (Character c in SubclassMechanics.EnemiesNear(p.transform.position, 4.5f, p).ToList())
            {
                string why; bool saved = FefSaves.Creature(c, Abil.WIS, dc, true, "Fey Presence", out why, Cond.Charmed); FefSaves.ShowSaveText(c, saved, Abil.WIS);
                if (saved) continue;
                FefCond.Apply(c, Cond.Charmed, 6f);
                hit++;
            }
            FairySpellFx.Nova(p.transform.position + Vector3.up, new Color(0.7f, 1f, 0.6f), 4.5f);
            ArcaneLastText = hit + " charmed";
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Fey Presence: ") + ArcaneLastText);
            return true;
        }

        /// <summary>The single creature directly faced, for single-target charms.</summary>
        static bool FacedCharm(Player p, string label, string res, float range, float seconds)
        {
            // The target is found before the resource is spent; a null res means the charm costs
            // nothing.
            Character c = Faced(p, range);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            if (res != null && !FifthEd.TrySpendResource(p, res, 1, false)) return false;
            int dc = FifthEd.SpellSaveDC(p);
            string why; bool saved = FefSaves.Creature(c, Abil.WIS, dc, true, label, out why, Cond.Charmed); FefSaves.ShowSaveText(c, saved, Abil.WIS);
            if (!saved) FefCond.Apply(c, Cond.Charmed, seconds, dc, Abil.WIS);
            ArcaneLastText = c.GetHoverName() + (saved ? " resists." : " is charmed!");
            p.Message(MessageHud.MessageType.Center, FefLoc.L(label + ": ") + ArcaneLastText);
            return true;
        }

        /// <summary>
        /// Dark Delirium: one short-rest use, 18 m range, charmed for 60 s.
        /// </summary>
        public static bool DarkDelirium(Player p) { return FacedCharm(p, "Dark Delirium", "DarkDelirium", 18f, 60f); }

        /// <summary>
        /// Create Thrall (Deep Dreamer 14): a humanoid within 6 m, incapacitated, charmed,
        /// prone or restrained, is charmed by you for an hour.
        /// </summary>
        public static bool CreateThrall(Player p)
        {
            // Range 6 m; Thrall does the checks.
            Character c = Faced(p, 6f);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            return Thrall(p, c);
        }

        public static bool Thrall(Player p, Character t)
        {
            // Besides the four listed states, unconscious, paralyzed and stunned also make a
            // target eligible.
            bool spellbound = FefCond.Has(t, Cond.Incapacitated) || FefCond.Has(t, Cond.Charmed) || FefCond.Has(t, Cond.Prone) || FefCond.Has(t, Cond.Restrained) || FefCond.Has(t, Cond.Unconscious) || FefCond.Has(t, Cond.Paralyzed) || FefCond.Has(t, Cond.Stunned);
            // The humanoid and boss check runs first, so its message wins over the state message.
            if (!FefCreatures.IsType(t, CreatureType.Humanoid) || t.IsBoss()) { ArcaneLastText = "Create Thrall works on humanoids."; p.Message(MessageHud.MessageType.Center, FefLoc.L(ArcaneLastText)); return false; }
            if (!spellbound) { ArcaneLastText = "The creature must be incapacitated, charmed, prone or restrained."; p.Message(MessageHud.MessageType.Center, FefLoc.L(ArcaneLastText)); return false; }
            // The charm lasts 3600 s, one hour.
            FefCond.Apply(t, Cond.Charmed, 3600f);
            ArcaneCount++;
            ArcaneLastText = t.GetHoverName() + " is your thrall.";
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Create Thrall: ") + ArcaneLastText);
            return true;
        }

        /// <summary>Elemental Gift (Genie 6): flight for ten minutes</summary>
        public static bool ElementalGift(Player p)
        {
            // Spends one of the proficiency-bonus uses for 600 s of flight.
            if (!FifthEd.TrySpendResource(p, "ElementalGift", 1, false)) return false;
            FefBuffs.Add(p, GiftKey, 600f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Elemental Gift: you can fly for 10 minutes (flight key)."));
            return true;
        }

        /// <summary>Limited Wish (Genie 14): the spell picked on the class tab</summary>
        public static FairyAbility? Wish(Player p)
        {
            string v = CD.Get(p, WishKey);
            FairyAbility a;
            // A missing, unparseable or out-of-range stored name gives null, which LimitedWish
            // treats as "pick a spell first".
            return string.IsNullOrEmpty(v) || !Enum.TryParse(v, out a) || !WishLevelOk(a) ? (FairyAbility?)null : a;
        }

        /// <summary>Limited Wish takes a spell of level 1-6.</summary>
        static bool WishLevelOk(FairyAbility a)
        {
            // Spell levels 1–6 only; cantrips are excluded.
            int lv = SpellAccess.SpellLevel(a);
            return lv >= 1 && lv <= 6;
        }

        public static string[] WishOptions()
        {
            // Every defined spell that passes WishLevelOk, by enum name, which is the form Wish
            // parses back.
            return FairySpellDefs.All.Where(d => WishLevelOk(d.Id)).Select(d => d.Id.ToString()).ToArray();
        }

        public static bool LimitedWish(Player p)
        {
            FairyAbility? a = Wish(p);
            if (a == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Pick the Limited Wish spell on the class picks tab first.")); return false; }
            // Checks that a use is left before casting, and spends it only after CastFromItem
            // succeeds, so a failed cast keeps the wish.
            if (FifthEd.ResourceLeft(p, "LimitedWish") <= 0) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Limited Wish is spent. A long rest restores it.")); return false; }
            var traits = p.GetComponent<FairyTraits>();
            if (traits == null || !traits.CastFromItem(a.Value)) return false;
            FifthEd.TrySpendResource(p, "LimitedWish", 1, true);
            ArcaneCount++;
            return true;
        }

        /// <summary>Spirit Projection (Undead 14): fly a minute, half physical damage</summary>
        public static bool SpiritProjection(Player p)
        {
            // Spends the use, then starts a 60 s buff that ArcaneFlight and ArcaneVictim read.
            if (!FifthEd.TrySpendResource(p, ProjectionKey, 1, false)) return false;
            FefBuffs.Add(p, ProjectionKey, 60f);
            FairySpellFx.Nova(p.transform.position + Vector3.up, new Color(0.6f, 0.9f, 0.8f), 3f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Spirit Projection: for a minute you fly, and blades and blows pass half through you."));
            return true;
        }

        public static bool ArcaneFlight(Player p)
        {
            // Local player only: Elemental Gift, Spirit Projection or the flight elixir.
            return p == Player.m_localPlayer && (FefBuffs.Has(p, GiftKey) || FefBuffs.Has(p, ProjectionKey) || WizardFlight(p));
        }

        static bool ArcaneCondImmune(Player p, Cond k)
        {
            // Fey Patron 10 gives charm immunity; the wizard check adds Alchemist 15 poison
            // immunity.
            return (k == Cond.Charmed && At(p, "FeyPatron", 10)) || WizardCondImmune(p, k);
        }

        /// <summary>Death Strike and Hurl Through Hell on your hits.</summary>
        static void ArcaneAttacker(Player p, Character target, HitData hit, bool weapon, bool spell)
        {
            // Death Strike hits only unalerted non-boss targets, and applies to any hit, spells
            // included. A failed CON save against 8 + DEX + proficiency doubles the hit.
            if (At(p, "Assassin", 17) && !target.IsBoss())
            {
                BaseAI ai = target.GetBaseAI();
                if (ai != null && !ai.IsAlerted())
                {
                    int dc = 8 + FifthEd.Mod(p, Abil.DEX) + FifthEd.ProficiencyBonus(p);
                    string why;
                    if (!FefSaves.Creature(target, Abil.CON, dc, false, "Death Strike", out why)) { hit.m_damage.Modify(2f); ArcaneCount++; }
                }
            }
            // The armed hit is used up whatever the damage. The target is incapacitated for 6 s,
            // and non-fiends also take ten d10 rolls, doubled (20–200), as generic damage.
            if (Time.time < s_hurlUntil)
            {
                s_hurlUntil = -1f;
                FefCond.Apply(target, Cond.Incapacitated, 6f);
                if (!FefCreatures.IsType(target, CreatureType.Fiend))
                {
                    int psy = 0; for (int i = 0; i < 10; i++) psy += UnityEngine.Random.Range(1, 11);
                    hit.m_damage.m_damage += psy * 2f;
                }
                ArcaneCount++;
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Hurl Through Hell!"));
            }
            WizardAttacker(p, target, hit, weapon, spell);
        }

        /// <summary>Incoming-damage side of the arcane ladders.</summary>
        public static void ArcaneVictim(Player p, HitData hit)
        {
            // Needs any subclass. A magic hit stolen by Spell Thief ends processing, since it is
            // already zeroed. Otherwise the chosen fiendish resistance halves its type, and the
            // hit's type tag picks the remaining riders.
            if (p == null || hit == null || !Subclass.Any(p)) return;
            Character att = hit.GetAttacker();
            if (MagicHit(hit) && TrySpellThief(p, att, hit)) return;
            string resKind = FiendRes(p);
            if (resKind != null) FefDamage.Scale(ref hit.m_damage, KindType(resKind), 0.5f);
            Dmg5 t = FefDamage.TagOf(hit);
            // Thought Shield: half the psychic damage, and the source takes as much
            if (t == Dmg5.Psychic && At(p, "DeepDreamer", 10))
            {
                // Thought Shield halves only the generic damage and reflects the same amount: 30
                // becomes 15 kept and 15 sent back, with the roll skipped as in AuraPulse.
                float refl = hit.m_damage.m_damage * 0.5f;
                hit.m_damage.m_damage = refl;
                if (att != null && att != p && refl > 0f)
                {
                    var fb = new HitData { m_point = att.GetCenterPoint() };
                    fb.m_damage.m_damage = refl;
                    fb.SetAttacker(p);
                    FefSkipRoll.Next = true;
                    att.Damage(fb);
                    FefSkipRoll.Next = false;
                }
                ArcaneCount++;
            }
            // On a thunder-tagged hit, Elemental Gift halves the blunt part.
            if (t == Dmg5.Thunder && At(p, "Genie", 6)) hit.m_damage.m_blunt *= 0.5f;
            // Spirit Projection halves blunt, slash and pierce.
            if (FefBuffs.Has(p, ProjectionKey)) { hit.m_damage.m_blunt *= 0.5f; hit.m_damage.m_slash *= 0.5f; hit.m_damage.m_pierce *= 0.5f; }
            WizardVictim(p, hit);
        }

        public static void ArcaneTick(Player p)
        {
            // OnFightStart fires once, on the tick where fighting turns from false to true.
            bool fighting = FefCombat.Active || FefCombat.InFight(p.transform.position);
            if (fighting && !s_wasFighting) OnFightStart(p);
            s_wasFighting = fighting;
            WizardTick(p);
        }

        /// <summary>A rest unlocks the fiendish resilience pick again.</summary>
        public static void ArcaneRest(Player p)
        {
            // Clears the lock so a new resistance can be picked.
            if (p != null) CD.Set(p, FiendResLockKey, null);
        }

        /// <summary>Resources that recover on a short rest.</summary>
        public static bool ShortRestResource(string res)
        {
            // These four recover on a short rest.
            return res == "DarkLuck" || res == "FeyPresence" || res == "DarkDelirium" || res == "CommandUndead";
        }

        public static void ResetArcaneForTest()
        {
            // Clears the arcane deadlines, the Bend Luck entries and the fight state, then the
            // wizard state.
            s_hurlUntil = s_stolenUntil = -1f;
            s_bent.Clear(); s_bentUntil.Clear(); s_wasFighting = false;
            ResetWizardForTest();
        }

        static void AddArcaneFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            // Adds the arcane features whose gates pass, then the wizard ones.
            if (At(p, "Draconic", 18))
                r.Add(new FefClassFeatures.Feature { Id = "DraconicPresence", Name = "Draconic Presence", Text = "5 sorcery points: creatures within 18 m make a WIS save or are frightened for a minute.", Use = DraconicPresence });
            if (At(p, "ChaosSorcery", 6))
                r.Add(new FefClassFeatures.Feature { Id = "BendLuck", Name = "Bend Luck", Text = "2 sorcery points: the creature you face subtracts 1d4 from its next saving throw (6 s).", Use = BendLuck });
            if (At(p, "Fiend", 14))
                r.Add(new FefClassFeatures.Feature { Id = "HurlThroughHell", Name = "Hurl Through Hell", Text = "Once per long rest: your next hit within 10 s banishes the creature for 6 s and deals 10d10 x2 psychic (not to fiends).", Use = HurlThroughHell });
            if (At(p, "FeyPatron", 1))
                r.Add(new FefClassFeatures.Feature { Id = "FeyPresence", Name = "Fey Presence", Text = "Once per short rest: creatures within 4.5 m make a WIS save or are charmed for 6 s.", Use = FeyPresence });
            if (At(p, "FeyPatron", 14))
                r.Add(new FefClassFeatures.Feature { Id = "DarkDelirium", Name = "Dark Delirium", Text = "Once per short rest: the creature you face (18 m) makes a WIS save or is charmed for a minute.", Use = DarkDelirium });
            if (At(p, "DeepDreamer", 14))
                r.Add(new FefClassFeatures.Feature { Id = "CreateThrall", Name = "Create Thrall", Text = "An incapacitated, charmed, prone or restrained humanoid you face (6 m) is charmed by you for an hour.", Use = CreateThrall });
            if (At(p, "Genie", 6))
                r.Add(new FefClassFeatures.Feature { Id = "ElementalGift", Name = "Elemental Gift", Text = "Fly for 10 minutes (proficiency bonus uses per long rest).", Use = ElementalGift });
            if (At(p, "Genie", 14))
            {
                // When a spell is picked, the text names it.
                FairyAbility? wish = Wish(p);
                r.Add(new FefClassFeatures.Feature
                {
                    Id = "LimitedWish",
                    Name = "Limited Wish",
                    Text = wish != null ? "Cast " + FairyTraits.SpellName(wish.Value) + " with no slot, once per long rest." : "Cast the spell you picked on the class picks tab, with no slot, once per long rest.",
                    Use = LimitedWish,
                });
            }
            if (At(p, "Undead", 14))
                r.Add(new FefClassFeatures.Feature { Id = ProjectionKey, Name = "Spirit Projection", Text = "Once per long rest: for a minute you can fly and take half damage from bludgeoning, piercing and slashing.", Use = SpiritProjection });
            AddWizardFeatures(p, r);
        }

        /// <summary>Resource maxima for the arcane subclass rows.</summary>
        static int ArcaneResourceMax(Player p, string res)
        {
            // Elemental Gift allows as many uses as the proficiency bonus; the others allow 1.
            // Unknown ids go to the wizard switch.
            switch (res)
            {
                case "SpellThief": return At(p, "Spellthief", 17) ? 1 : 0;
                case "DarkLuck": return At(p, "Fiend", 6) ? 1 : 0;
                case "HurlThroughHell": return At(p, "Fiend", 14) ? 1 : 0;
                case "FeyPresence": return At(p, "FeyPatron", 1) ? 1 : 0;
                case "DarkDelirium": return At(p, "FeyPatron", 14) ? 1 : 0;
                case "ElementalGift": return At(p, "Genie", 6) ? FifthEd.ProficiencyBonus(p) : 0;
                case "LimitedWish": return At(p, "Genie", 14) ? 1 : 0;
                case ProjectionKey: return At(p, "Undead", 14) ? 1 : 0;
            }
            return WizardResourceMax(p, res);
        }

        /// <summary>Display labels for the arcane subclass resources.</summary>
        static string ArcaneResourceLabel(string res)
        {
            // Unknown ids go to WizardResourceLabel, which gives null when it doesn't know them
            // either.
            switch (res)
            {
                case "SpellThief": return "Spell Thief";
                case "DarkLuck": return "Dark One's Own Luck";
                case "HurlThroughHell": return "Hurl Through Hell";
                case "FeyPresence": return "Fey Presence";
                case "DarkDelirium": return "Dark Delirium";
                case "ElementalGift": return "Elemental Gift";
                case "LimitedWish": return "Limited Wish";
                case ProjectionKey: return "Spirit Projection";
            }
            return WizardResourceLabel(res);
        }

        // Draconic Ancestor and Fiendish Resilience are picked on the Class tab.
        public static void DrawArcanePicks(Player p, GUIStyle h, GUIStyle small, GUIStyle btn, GUIStyle sel)
        {
            // Lays out one button per kind and starts a new row after every sixth. The current
            // kind uses the selected style, and a click calls set.
            void pick(string title, string[] kinds, string cur, Action<string> set)
            {
                GUILayout.Label(FefLoc.L(title), h);
                GUILayout.BeginHorizontal();
                int c = 0;
                foreach (string k in kinds)
                {
                    if (GUILayout.Button(FefLoc.L(k), cur == k ? sel : btn, GUILayout.Width(110f), GUILayout.Height(26f))) set(k);
                    if (++c % 6 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.EndHorizontal();
            }
            // The current value is DragonType's name, so Fire shows selected when nothing is
            // stored.
            if (At(p, "Draconic", 1)) pick("Dragon Ancestor", DragonKinds, DragonType(p).ToString(), k => CD.Set(p, DragonKey, k));
            // Clicks go through PickFiendRes, so the rest lock applies.
            if (At(p, "Fiend", 10)) pick("Fiendish Resilience (changes after a rest)", FiendKinds, FiendRes(p), k => PickFiendRes(p, k));
        }

        /// <summary>
        /// Only Genie 14 shows the Limited Wish spell list, stored under WishKey.
        /// </summary>
        public static void DrawArcaneSpellPicks(Player p, Action<string, string, string[], int> pickList)
        {
            if (At(p, "Genie", 14)) pickList("Limited Wish: a spell of 6th level or lower, from any class", WishKey, WishOptions(), 1);
        }

        // --- wizard schools and artificer specialists --------------------------------

        public static int ProjectedAbsorbs;
        /// <summary>
        /// Counters for Sculpt Spells and Expert Divination, the conjured torch key, the Alter
        /// Memories count, the elixir buff keys and the last elixir drunk.
        /// </summary>
        public static int SculptedHits;
        public const string ConjuredKey = "fef_conjured";
        public static int ExpertRefunds;
        public static int Forgotten;
        public const string SwiftKey = "ElixirSwiftness";
        public const string ResilienceKey = "ElixirResilience";
        public const string ElixirFlightKey = "ElixirFlight";
        public static string LastElixir;
        public static int CannonBurstHits;
        /// <summary>
        /// One-second throttle for WizardTick.
        /// </summary>
        static float s_wizNext;

        /// <summary>
        /// -999 matches no game day, so the first PortentDice call rolls.
        /// </summary>
        static int s_portentDay = -999;
        /// <summary>
        /// Today's Portent dice; one static list for the local player.
        /// </summary>
        static readonly List<int> s_portent = new List<int>();
        /// <summary>
        /// Creatures seen charmed, so AlterMemoriesTick notices when their charm ends.
        /// </summary>
        static readonly HashSet<Character> s_charmed = new HashSet<Character>();
        static float s_malleableAt = -99f;
        /// <summary>
        /// Index order must match the switch cases in ExperimentalElixir (0 healing … 4 flight).
        /// </summary>
        public static readonly string[] Elixirs = { "healing", "swiftness", "resilience", "boldness", "flight" };
        /// <summary>
        /// -1 draws at random; 0 or more forces that elixir index.
        /// </summary>
        public static int TestElixir = -1;
        /// <summary>
        /// Deadline for the Siegesmith 15 +2 AC, and the Arcane Jolt cooldown start.
        /// </summary>
        static float s_fortifiedUntil = -1f;
        static float s_joltAt = -99f;

        /// <summary>Sculpt Spells (Evocation 2): your spells spare players and tames.</summary>
        public static bool Sculpted(Player caster, Character victim)
        {
            // Applies only while a spell is current and the caster is Evocation 2; players and
            // tamed creatures are spared.
            if (caster == null || victim == null || !FairyCombat.CurrentSpell.HasValue || !At(caster, "Evocation", 2)) return false;
            return victim is Player || victim.IsTamed();
        }

        public static float CantripSaveShare(Player p, float normal)
        {
            // Evocation 6 raises the share taken on a successful save to at least half: 0 becomes
            // 0.5, and a share already above half stays.
            return At(p, "Evocation", 6) ? Mathf.Max(normal, 0.5f) : normal;
        }

        public static bool EmpoweredEvocation(Player p)
        {
            // True for evocation spells, and also when no spell is current.
            if (!At(p, "Evocation", 10)) return false;
            FairyAbility? a = FairyCombat.CurrentSpell;
            return !a.HasValue || FefSpellPrep.SchoolOf(a.Value) == "Evocation";
        }

        /// <summary>
        /// Siegesmith 5 reports the Arcane Firearm bonus.
        /// </summary>
        public static bool ArcaneFirearm(Player p) { return At(p, "Siegesmith", 5); }

        /// <summary>Projected Ward (Abjuration 6): your ward takes a tame's hits within 9 m.</summary>
        public static void ProjectedWard(Player p, Character victim, HitData hit)
        {
            // The ward covers only tamed non-players within 9 m. It absorbs min(total, ward
            // points) and scales the rest: a 30-damage hit against 12 points absorbs 12 and keeps
            // 18/30 = 0.6 of every type.
            if (p == null || victim == null || hit == null || victim is Player || !victim.IsTamed() || !At(p, "Abjuration", 6)) return;
            if (Vector3.Distance(p.transform.position, victim.transform.position) > 9f) return;
            var state = p.GetComponent<FairyClassState>();
            if (state == null || state.WardPoints <= 0f) return;
            float total = hit.GetTotalDamage();
            if (total <= 0f) return;
            float absorbed = Mathf.Min(total, state.WardPoints);
            state.ConsumeWard(absorbed);
            hit.m_damage.Modify((total - absorbed) / total);
            ProjectedAbsorbs++;
        }

        public static int AbjurationCheckBonus(Player p)
        {
            // Abjuration 10 adds proficiency to the ability check.
            return At(p, "Abjuration", 10) ? FifthEd.ProficiencyBonus(p) : 0;
        }

        /// <summary>Minor Conjuration (Conjuration 2): a torch in your pack for an hour.</summary>
        public static bool MinorConjuration(Player p)
        {
            // Only one conjured torch at a time. Its custom data holds the expiry: network time
            // plus 3600 s, as a whole-second string, which ExpireConjured compares against.
            Inventory inv = p.GetInventory();
            GameObject torch = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Torch") : null;
            if (inv == null || torch == null) return false;
            if (inv.GetAllItems().Any(i => i.m_customData != null && i.m_customData.ContainsKey(ConjuredKey)))
            { p.Message(MessageHud.MessageType.Center, FefLoc.L("Your conjured torch is still here.")); return false; }
            ItemDrop.ItemData item = inv.AddItem(torch.name, 1, 1, 0, 0L, "", false, false);
            if (item == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No room in your pack.")); return false; }
            item.m_customData[ConjuredKey] = ((long)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d) + 3600L).ToString();
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Minor Conjuration: a torch glimmers into your pack for an hour."));
            ArcaneCount++;
            return true;
        }

        public static void ExpireConjured(Player p)
        {
            // Walks a copy of the inventory because items are removed while iterating. Items
            // without a parseable stamp are left alone, and an equipped expired torch is
            // unequipped before removal.
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            foreach (ItemDrop.ItemData i in inv.GetAllItems().ToList())
            {
                string v; long until;
                if (i.m_customData == null || !i.m_customData.TryGetValue(ConjuredKey, out v) || !long.TryParse(v, out until) || now < until) continue;
                if (p.IsItemEquiped(i)) p.UnequipItem(i, false);
                inv.RemoveItem(i);
            }
        }

        public static bool FocusedConjuration(Player p, FairyAbility a)
        {
            // Conjuration 10 keeps concentration on conjuration-school spells.
            return At(p, "Conjuration", 10) && FefSpellPrep.SchoolOf(a) == "Conjuration";
        }

        /// <summary>
        /// Conjuration 14 reports Durable Summons.
        /// </summary>
        public static bool DurableSummons(Player p) { return At(p, "Conjuration", 14); }

        /// <summary>Portent (Divination 2): the day's dice, rolled once per game day.</summary>
        public static List<int> PortentDice(Player p)
        {
            // Rolls two d20s per game day, three at Divination 14. It returns the shared list
            // itself, so UsePortent's Remove spends a die for the rest of the day. A level gained
            // mid-day adds no die until the day changes.
            if (!At(p, "Divination", 2)) return new List<int>();
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            if (day != s_portentDay)
            {
                s_portentDay = day;
                s_portent.Clear();
                int count = At(p, "Divination", 14) ? 3 : 2;
                for (int i = 0; i < count; i++) s_portent.Add(UnityEngine.Random.Range(1, 21));
            }
            return s_portent;
        }

        public static void SetPortentForTest(Player p, params int[] dice)
        {
            // Calls PortentDice first so today is recorded and the injected dice aren't rerolled
            // over.
            PortentDice(p);
            s_portent.Clear();
            s_portent.AddRange(dice);
        }

        /// <summary>The lowest portent die that makes the save, spent; 0 if none does.</summary>
        public static int UsePortent(Player p, int bonus, int dc)
        {
            // Picks the lowest die that saves: a 20 always saves, a 1 never does, and any other d
            // saves when d + bonus ≥ dc. With dice 4, 12 and 17, bonus 2 and DC 14, both 12 and 17
            // qualify and 12 is spent.
            List<int> dice = PortentDice(p);
            var good = dice.Where(d => d == 20 || (d != 1 && d + bonus >= dc)).OrderBy(d => d).ToList();
            if (good.Count == 0) return 0;
            dice.Remove(good[0]);
            ArcaneCount++;
            return good[0];
        }

        public static bool ThirdEye(Player p)
        {
            // No resource; darkvision lasts 28800 s.
            FefBuffs.Add(p, FairyAbility.Darkvision.ToString(), 28800f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("The Third Eye: you see in the dark until your next long rest."));
            return true;
        }

        /// <summary>Split Enchantment (Enchantment 10): the nearest second creature within 9 m.</summary>
        public static Character SplitTarget(Player p, FairyAbility a, Character first)
        {
            // Only enchantment spells at Enchantment 10. The second target is the enemy nearest
            // the first within 9 m of it, never the first itself.
            if (first == null || !At(p, "Enchantment", 10) || FefSpellPrep.SchoolOf(a) != "Enchantment") return null;
            Character second = SubclassMechanics.EnemiesNear(first.transform.position, 9f, p)
                .Where(c => c != first)
                .OrderBy(c => Vector3.Distance(c.transform.position, first.transform.position))
                .FirstOrDefault();
            if (second != null) ArcaneCount++;
            return second;
        }

        /// <summary>Alter Memories (Enchantment 14): a creature whose charm ends forgets you.</summary>
        public static void AlterMemoriesTick(Player p)
        {
            // Below Enchantment 14 the tracking set is cleared. Otherwise charmed non-players
            // within 40 m are added, dead ones are dropped, and any tracked creature whose charm
            // has ended is removed and made to forget.
            if (!At(p, "Enchantment", 14)) { s_charmed.Clear(); return; }
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsPlayer() && FefCond.Has(c, Cond.Charmed) && Vector3.Distance(c.transform.position, p.transform.position) < 40f)
                    s_charmed.Add(c);
            foreach (Character c in s_charmed.ToList())
            {
                if (c == null || c.IsDead()) s_charmed.Remove(c);
                else if (!FefCond.Has(c, Cond.Charmed)) { s_charmed.Remove(c); Forget(c); }
            }
        }

        public static void Forget(Character c)
        {
            // Clears the alert flag and, for a monster AI, its target creature.
            BaseAI ai = c != null ? c.GetBaseAI() : null;
            if (ai == null) return;
            ai.SetAlerted(false);
            var monster = ai as MonsterAI;
            if (monster != null) monster.m_targetCreature = null;
            Forgotten++;
        }

        public static bool MalleableIllusions(Player p)
        {
            // Checks run in order: Minor Illusion up, the 6 s cooldown, a target within 18 m. The
            // cooldown starts only once a target is found.
            var traits = p.GetComponent<FairyTraits>();
            if (traits == null || !traits.MinorIllusionActive) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Malleable Illusions: cast Minor Illusion first.")); return false; }
            if (Time.time < s_malleableAt + 6f) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Malleable Illusions: once a turn (6 s).")); return false; }
            Character c = Faced(p, 18f);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            s_malleableAt = Time.time;
            string why; bool saved = FefSaves.Creature(c, Abil.INT, FifthEd.SpellSaveDC(p), true, "Malleable Illusions", out why); FefSaves.ShowSaveText(c, saved, Abil.INT);
            if (!saved)
            {
                FefVisuals.Mark(c, "distracted", 6f);
                ArcaneCount++;
            }
            ArcaneLastText = c.GetHoverName() + (saved ? " sees through it." : " is distracted!");
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Malleable Illusions: ") + ArcaneLastText);
            return true;
        }

        public static bool IllusoryReality(Player p)
        {
            // Target found before the use is spent; no save, restrained for 60 s, or 6 s on a
            // boss.
            Character c = Faced(p, 18f);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            if (!FifthEd.TrySpendResource(p, "IllusoryReality", 1, false)) return false;
            FefCond.Apply(c, Cond.Restrained, c.IsBoss() ? 6f : 60f);
            ArcaneCount++;
            ArcaneLastText = c.GetHoverName() + " is caught in a cage made real!";
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Illusory Reality: ") + ArcaneLastText);
            return true;
        }

        public static bool CommandUndead(Player p)
        {
            // Range 18 m; CommandUndeadOn does the checks.
            Character c = Faced(p, 18f);
            if (c == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("No creature in front of you.")); return false; }
            return CommandUndeadOn(p, c);
        }

        public static bool CommandUndeadOn(Player p, Character c)
        {
            // The type and boss check runs before the resource is spent. The save follows payment,
            // so a success still uses it up. Taming only happens on the client that owns the
            // creature's view.
            if (!FefCreatures.IsType(c, CreatureType.Undead) || c.IsBoss())
            {
                ArcaneLastText = "Command Undead works on undead (not on a boss).";
                p.Message(MessageHud.MessageType.Center, FefLoc.L(ArcaneLastText));
                return false;
            }
            if (!FifthEd.TrySpendResource(p, "CommandUndead", 1, false)) return false;
            string why; bool saved = FefSaves.Creature(c, Abil.CHA, FifthEd.SpellSaveDC(p), true, "Command Undead", out why); FefSaves.ShowSaveText(c, saved, Abil.CHA);
            if (!saved && c.m_nview != null && c.m_nview.IsOwner())
            {
                c.SetTamed(true);
                ArcaneCount++;
            }
            ArcaneLastText = c.GetHoverName() + (saved ? " resists your command." : " obeys you!");
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Command Undead: ") + ArcaneLastText);
            return true;
        }

        public static bool ExperimentalElixir(Player p)
        {
            // Healing is 2d4 + INT modifier (at least 0), doubled: INT +3 with rolls 2 and 4 heals
            // 18. Swiftness lasts 3600 s, resilience and flight 600 s, and boldness sends Heroism
            // for 60 s.
            if (!FifthEd.TrySpendResource(p, "Elixir", 1, false)) return false;
            int pick = TestElixir >= 0 ? TestElixir : UnityEngine.Random.Range(0, Elixirs.Length);
            LastElixir = Elixirs[pick];
            int intMod = Mathf.Max(0, FifthEd.Mod(p, Abil.INT));
            switch (pick)
            {
                case 0: p.Heal((UnityEngine.Random.Range(1, 5) + UnityEngine.Random.Range(1, 5) + intMod) * 2f, true); break;
                case 1: FefBuffs.Add(p, SwiftKey, 3600f); break;
                case 2: FefBuffs.Add(p, ResilienceKey, 600f); break;
                case 3: FefSpellData.SendBuff(p, FairyAbility.Heroism, 60f); break;
                case 4: FefBuffs.Add(p, ElixirFlightKey, 600f); break;
            }
            // Alchemist 9 adds a 2d6 + INT heal, doubled, after any elixir.
            if (At(p, "Alchemist", 9)) p.Heal((UnityEngine.Random.Range(1, 7) + UnityEngine.Random.Range(1, 7) + intMod) * 2f, true);
            ArcaneCount++;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Experimental Elixir: ") + FefLoc.L(LastElixir));
            return true;
        }

        public static bool LesserRestoration(Player p)
        {
            // Spends a use and removes blinded, deafened, paralyzed and poisoned.
            if (!FifthEd.TrySpendResource(p, "LesserRestoration", 1, false)) return false;
            foreach (Cond c in new[] { Cond.Blinded, Cond.Deafened, Cond.Paralyzed, Cond.Poisoned }) FefCond.Remove(p, c);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Lesser Restoration."));
            return true;
        }

        /// <summary>
        /// The swiftness elixir gives +20%.
        /// </summary>
        public static float SwiftBonus(Player p) { return FefBuffs.Has(p, SwiftKey) ? 0.2f : 0f; }

        /// <summary>
        /// Two shots at Siegesmith 15, otherwise one.
        /// </summary>
        public static int CannonShots(Player p) { return At(p, "Siegesmith", 15) ? 2 : 1; }

        public static bool CannonBursts(Player p) { return At(p, "Siegesmith", 9); }

        public static void OnCannonFired(Player p)
        {
            // Each shot at Siegesmith 15 opens 6 s of +2 AC, read by ArcaneAc.
            if (At(p, "Siegesmith", 15)) s_fortifiedUntil = Time.time + 6f;
        }

        /// <summary>Explosive Cannon: half the cannonball's damage to the others within 3 m.</summary>
        public static void CannonBurst(Player p, Character hitTarget, HitData.DamageTypes dmg)
        {
            // Half the cannonball damage goes to each enemy within 3 m of the struck creature, but
            // not to that creature.
            if (!CannonBursts(p) || hitTarget == null) return;
            HitData.DamageTypes burst = dmg;
            burst.Modify(0.5f);
            foreach (Character c in SubclassMechanics.EnemiesNear(hitTarget.transform.position, 3f, p).Where(c => c != hitTarget).ToList())
            {
                SubclassMechanics.DealDamage(p, c, burst);
                CannonBurstHits++;
            }
            FefVisuals.Nova(hitTarget.GetCenterPoint(), Dmg5.Force, 3f);
        }

        public static int ArcaneAc(Player p)
        {
            // Local player only: +2 during the fortified window and +1 from the resilience elixir.
            if (p != Player.m_localPlayer) return 0;
            int ac = 0;
            if (Time.time < s_fortifiedUntil && At(p, "Siegesmith", 15)) ac += 2;
            if (FefBuffs.Has(p, ResilienceKey)) ac++;
            return ac;
        }

        /// <summary>
        /// The flight elixir counts as arcane flight.
        /// </summary>
        static bool WizardFlight(Player p) { return FefBuffs.Has(p, ElixirFlightKey); }

        /// <summary>Versatile Trickster and Expert Divination on your casts.</summary>
        public static void OnArcaneCast(Player p, FairyAbility a)
        {
            // Local player only. Mage Hand at Spellthief 13 distracts a creature faced within 10 m
            // for 6 s.
            if (p == null || p != Player.m_localPlayer) return;
            if (a == FairyAbility.MageHand && At(p, "Spellthief", 13))
            {
                Character c = Faced(p, 10f);
                if (c != null)
                {
                    FefVisuals.Mark(c, "distracted", 6f);
                    ArcaneCount++;
                }
            }
            int lvl = SpellAccess.SpellLevel(a);
            // Expert Divination: for a divination spell of level 2 or higher, it searches down
            // from min(5, level - 1) and restores the highest used lower slot. For a level 4 spell
            // it checks slots 3, 2 and 1 and returns after the first refund.
            if (lvl >= 2 && At(p, "Divination", 6) && FefSpellPrep.SchoolOf(a) == "Divination" && FifthEd.UsesSlots(p))
            {
                FifthEd.State st = FifthEd.GetState(p);
                for (int s = Mathf.Min(5, lvl - 1); s >= 1; s--)
                {
                    if (st.SlotsUsed[s] <= 0) continue;
                    st.SlotsUsed[s]--;
                    FifthEd.Save(p, st);
                    ExpertRefunds++;
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Expert Divination: a spell slot comes back."));
                    return;
                }
            }
        }

        static bool WizardCondImmune(Player p, Cond k)
        {
            // Alchemist 15 gives poison immunity.
            return k == Cond.Poisoned && At(p, "Alchemist", 15);
        }

        static void WizardAttacker(Player p, Character target, HitData hit, bool weapon, bool spell)
        {
            // Arcane Jolt fires at most once every 6 s on a weapon hit and spends a use. It adds
            // 2d6 as generic damage, doubled.
            if (weapon && At(p, "ForgeWarden", 9) && Time.time >= s_joltAt + 6f && FifthEd.TrySpendResource(p, "ArcaneJolt", 1, true))
            {
                s_joltAt = Time.time;
                hit.m_damage.m_damage += (UnityEngine.Random.Range(1, 7) + UnityEngine.Random.Range(1, 7)) * 2f;
                ArcaneCount++;
            }
        }

        static void WizardVictim(Player p, HitData hit)
        {
            // Alchemist 15 halves the poison part of incoming hits.
            if (At(p, "Alchemist", 15)) hit.m_damage.m_poison *= 0.5f;
        }

        static void WizardTick(Player p)
        {
            // Runs once a second: first the charm check, then torch expiry.
            if (Time.time < s_wizNext) return;
            s_wizNext = Time.time + 1f;
            AlterMemoriesTick(p);
            ExpireConjured(p);
        }

        static void ResetWizardForTest()
        {
            // Clears the fortified window, the cooldowns, the charm tracking and the forced
            // elixir.
            s_fortifiedUntil = -1f;
            s_joltAt = s_malleableAt = -99f;
            s_charmed.Clear();
            TestElixir = -1;
        }

        static void AddWizardFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            // Adds the wizard and artificer features whose gates pass.
            if (At(p, "Conjuration", 2))
                r.Add(new FefClassFeatures.Feature { Id = "MinorConjuration", Name = "Minor Conjuration", Text = "A torch glimmers into your pack; it's gone after an hour.", Use = MinorConjuration });
            if (At(p, "Divination", 10))
                r.Add(new FefClassFeatures.Feature { Id = "ThirdEye", Name = "The Third Eye", Text = "Darkvision until your next long rest.", Use = ThirdEye });
            if (At(p, "Illusion", 6))
                r.Add(new FefClassFeatures.Feature { Id = "MalleableIllusions", Name = "Malleable Illusions", Text = "With your Minor Illusion up: the creature you face makes an INT save or is distracted for 6 s.", Use = MalleableIllusions });
            if (At(p, "Illusion", 14))
                r.Add(new FefClassFeatures.Feature { Id = "IllusoryReality", Name = "Illusory Reality", Text = "Once per long rest: the creature you face is restrained for a minute (a boss 6 s).", Use = IllusoryReality });
            if (At(p, "Necromancy", 14))
                r.Add(new FefClassFeatures.Feature { Id = "CommandUndead", Name = "Command Undead", Text = "Once per short rest: the undead you face makes a CHA save or becomes your ally.", Use = CommandUndead });
            if (At(p, "Alchemist", 3))
                r.Add(new FefClassFeatures.Feature { Id = "ExperimentalElixir", Name = "Experimental Elixir", Text = "Drink a random elixir: healing, swiftness, resilience, boldness or flight.", Use = ExperimentalElixir });
            if (At(p, "Alchemist", 9))
                r.Add(new FefClassFeatures.Feature { Id = "LesserRestoration", Name = "Lesser Restoration", Text = "End blinded, deafened, paralyzed and poisoned on you (INT uses a long rest).", Use = LesserRestoration });
        }

        static int WizardResourceMax(Player p, string res)
        {
            // Elixir uses go 1, 2 and 3 at Alchemist 3, 6 and 15. Lesser Restoration and Arcane
            // Jolt allow the INT modifier in uses, with at least 1. -1 means the id is unknown.
            switch (res)
            {
                case "IllusoryReality": return At(p, "Illusion", 14) ? 1 : 0;
                case "CommandUndead": return At(p, "Necromancy", 14) ? 1 : 0;
                case "Elixir": return At(p, "Alchemist", 15) ? 3 : At(p, "Alchemist", 6) ? 2 : At(p, "Alchemist", 3) ? 1 : 0;
                case "LesserRestoration": return At(p, "Alchemist", 9) ? Mathf.Max(1, FifthEd.Mod(p, Abil.INT)) : 0;
                case "ArcaneJolt": return At(p, "ForgeWarden", 9) ? Mathf.Max(1, FifthEd.Mod(p, Abil.INT)) : 0;
                default: return -1;
            }
        }

        static string WizardResourceLabel(string res)
        {
            // Null for unknown ids, which ends ResourceLabel's chain.
            switch (res)
            {
                case "IllusoryReality": return "Illusory Reality";
                case "CommandUndead": return "Command Undead";
                case "Elixir": return "Experimental Elixir";
                case "LesserRestoration": return "Lesser Restoration";
                case "ArcaneJolt": return "Arcane Jolt";
                default: return null;
            }
        }
    }
}

/*
 * Holds the subclass catalogue, each player's stored subclass choice with the rules that decide
 * when it is active, and an IMGUI window for picking one. SubclassDefs joins the base definitions
 * with two extension tables into All, and Get looks ids up through a case-insensitive index built
 * on first use. Subclass keeps the raw id in the owner's m_customData and copies it to the ZDO so
 * remote clients can read it. Get, Is and All then accept a stored or slotted id only when its
 * class matches and its unlock level is reached. FairySubclassPicker lists ForClass for the class
 * being browsed and passes each pick to FefSubclassSlots.Choose, showing any blocking reason it
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Class subclasses, D&D style: a set of effects that switch on once you
    /// are high enough level in your class.
    /// </summary>
    public static class SubclassDefs
    {
        /// <summary>
        /// Stays null until the first Get call builds it from All; every later lookup reuses the
        /// same dictionary.
        /// </summary>
        private static Dictionary<string, SubclassDef> _byId;

        /// <summary>The subclass with this id (case-insensitive), or null.</summary>
        public static SubclassDef Get(string id)
        {
            // Null or empty ids return before the index is touched, so a missing choice from
            // GetStored passes straight through as null.
            if (string.IsNullOrEmpty(id)) return null;
            // ToDictionary uses OrdinalIgnoreCase, so "berserker" finds Berserker, and it throws
            // if two entries in All share an id ignoring case.
            if (_byId == null) _byId = All.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);
            return _byId.TryGetValue(id, out SubclassDef def) ? def : null;
        }

        /// <summary>The subclasses of a class that are on offer.</summary>
        public static IEnumerable<SubclassDef> ForClass(string classId)
        {
            // Unlike Get, the ClassId test here is an exact, case-sensitive string match. Entries
            // FefPatrons.Offered rejects are dropped, so a class can show fewer choices than All
            // holds for it. The query is deferred and runs again on each enumeration.
            return All.Where(d => d.ClassId == classId && FefPatrons.Offered(d.Id));
        }

        /// <summary>Class level at which a class picks its subclass.</summary>
        public static int UnlockLevel(string classId)
        {
            // A null or unknown class id falls to default, so Cleric gives 1, Wizard gives 2, and
            // Fighter, Runesmith or null all give 3.
            switch (classId)
            {
                case "Cleric":
                case "Sorcerer":
                case "Warlock":
                    return 1;
                case "Druid":
                case "Wizard":
                    return 2;
                default:
                    return 3;
            }
        }

        // The base subclasses; the expansion packs' ones are appended in All.
        private static readonly SubclassDef[] s_baseDefs = new SubclassDef[]
        {
            // Barbarian
            new SubclassDef("Berserker", "Barbarian", "Path of the Berserker", "Frenzy: while raging, your hits deal an extra 15% damage and attacks cost 20% less stamina."),
            new SubclassDef("BearSpirit", "Barbarian", "Path of the Bear Spirit", "Bear Spirit: while raging you also take 50% less fire, frost, lightning, poison and spirit damage."),
            new SubclassDef("Fervent", "Barbarian", "Path of the Fervent", "Fervent Strike: while raging, your first hit on each target adds 8 spirit damage (scales with level)."),

            // Bard
            new SubclassDef("Lore", "Bard", "College of Lore", "Cutting Words: Bardic Inspiration also saps every enemy within 10m, making them deal 30% less damage for 10s. Bonus Proficiencies: three more skills. Additional Magical Secrets (L6): two spells from any class's list. Peerless Skill (L14)."),
            new SubclassDef("Skald", "Bard", "College of the Skald", "Combat Inspiration: your Bardic Inspiration die also adds to the ally's next weapon damage; medium armour. Extra Attack (L6). Battle Magic (L14): after a spell, your next weapon hit deals double."),

            // Cleric
            new SubclassDef("Life", "Cleric", "Life Domain", "Disciple of Life: every heal you cast (Channel Divinity, Cure Wounds, Healing Word, Mass Healing Word...) is 50% stronger."),
            new SubclassDef("Light", "Cleric", "Sun Domain", "Warding Flare: a reaction that halves a hit from a creature within 9 m. Radiance of the Dawn (Channel Divinity, L2): radiant light burns the foes around you. Learn Burning Hands and Fireball."),
            new SubclassDef("Tempest", "Cleric", "Storm Domain", "Wrath of the Storm: melee attackers within 5m take 12 lightning damage (scales with level, 2s cooldown). Learn Thunderwave and Shatter."),

            // Druid
            new SubclassDef("Moon", "Druid", "Circle of the Beast", "Combat Wild Shape: while in Wild Shape you take 30% less damage and your beast attacks deal 20% more."),
            new SubclassDef("Land", "Druid", "Circle of the Land", "Bonus Cantrip and Natural Recovery. Circle Spells by your land (class picks tab), always prepared. Land's Stride (L6), Nature's Ward (L10), Nature's Sanctuary (L14)."),

            // Fighter
            new SubclassDef("Champion", "Fighter", "Champion", "Improved Critical: your weapon attacks score a critical hit on a roll of 19 or 20."),
            new SubclassDef("Tactician", "Fighter", "Tactician", "Combat Superiority: learn maneuvers (Trip, Precision, Riposte, Parry...) fuelled by superiority dice (4 d8, back on a short rest). Arm one with G."),
            new SubclassDef("Spellblade", "Fighter", "Spellblade", "Spellcasting (L3): INT, the wizard list - 2 cantrips and 3 spells known (more as you level), abjuration or evocation except one from any school at 3, 8, 14 and 20. Pick them on the Spells tab."),

            // Monk
            new SubclassDef("OpenHand", "Monk", "Way of the Open Hand", "Open Hand Technique: unarmed hits knock enemies back. Wholeness of Body (6): heal yourself 3 x your monk level, once per long rest (class feature key)."),
            new SubclassDef("Shadow", "Monk", "Way of Dusk", "Shadow Arts: +30% stealth, and learn Pass without Trace and Darkness-cloaked Misty Step."),

            // Paladin
            new SubclassDef("Devotion", "Paladin", "Oath of Devotion", "Channel Divinity (G): Sacred Weapon (a minute: +CHA to hit, weapon hits +10% and +4 spirit) or Turn the Unholy. Aura of Devotion (7), Purity of Spirit (15), Holy Nimbus (20)."),
            new SubclassDef("Ancients", "Paladin", "Oath of the Green", "Channel Divinity (G): Nature's Wrath or Turn the Faithless. Aura of Warding (7): 25% less fire, frost, lightning, poison and spirit damage. Undying Sentinel (15), Elder Champion (20)."),
            new SubclassDef("Vengeance", "Paladin", "Oath of Retribution", "Channel Divinity (G): Vow of Enmity (a minute of advantage against one creature) or Abjure Enemy. Relentless Avenger (7), Soul of Vengeance (15), Avenging Angel (20)."),

            // Ranger
            new SubclassDef("Hunter", "Ranger", "Hunter", "Colossus Slayer: +8 damage (scales with level) against targets that are already wounded."),
            new SubclassDef("BeastWarden", "Ranger", "Beast Warden", "Animal Companion: press your class secondary key to bond with a beast of CR 1/4 or lower (wolf, boar, giant rat, giant frog, giant poisonous snake or stirge). It follows you and fights at your side, gains 10% health per level and +5% damage per proficiency point; Bestial Fury (L11): +50% damage. Press the key again to make it stay, follow or leave."),
            new SubclassDef("NightWarden", "Ranger", "Night Warden", "Night Ambush: +50% damage on your first hit against an unhurt target, and +20% stealth."),

            // Rogue
            new SubclassDef("Thief", "Rogue", "Thief", "Fast Hands / Second-Story Work: every action costs 15% less stamina. Supreme Sneak (9), Use Magic Device (13), Thief's Reflexes (17)."),
            new SubclassDef("Assassin", "Rogue", "Assassin", "Assassinate: +60% damage against creatures that haven't noticed you yet. Infiltration Expertise (9), Impostor (13), Death Strike (17)."),
            new SubclassDef("Spellthief", "Rogue", "Spellthief", "Spellcasting (L3): INT, the wizard list - Mage Hand, 2 cantrips and 3 spells known (more as you level), enchantment or illusion except one from any school at 3, 8, 14 and 20. Pick them on the Spells tab. Magical Ambush (9), Versatile Trickster (13), Spell Thief (17)."),

            // Sorcerer
            new SubclassDef("Draconic", "Sorcerer", "Draconic Bloodline", "Dragon Ancestor (pick its damage type) and Draconic Resilience: +2 max health per level. Elemental Affinity (L6): your spells of your ancestor's type deal 25% more, and you resist it. Dragon Wings (14), Draconic Presence (18)."),
            new SubclassDef("ChaosSorcery", "Sorcerer", "Chaos Sorcery", "Wild Magic Surge: after a leveled spell, a d20 roll of 1 rolls on the d100 surge table (fire, flight, invisibility, healing, hens...). Tides of Chaos (G): advantage on your next attack or save, once per long rest - your next leveled spell then surges and brings it back. Bend Luck (6), Controlled Chaos (14), Spell Bombardment (18)."),

            // Warlock
            new SubclassDef("Fiend", "Warlock", "The Fiend", "Dark One's Blessing: killing a creature heals you for 10 (scales with level). Expanded spells (Burning Hands, Command, Scorching Ray, Fireball...). Dark One's Own Luck (6), Fiendish Resilience (10), Hurl Through Hell (14)."),
            new SubclassDef("FeyPatron", "Warlock", "The Fey Patron", "Fey Presence (G): charm the creatures next to you, once per short rest. Expanded spells (Faerie Fire, Sleep, Calm Emotions, Blink...). Misty Escape (6): dropping below 30% health teleports you away and turns you invisible for 5s (60s cooldown). Beguiling Defenses (10), Dark Delirium (14)."),

            // Wizard
            new SubclassDef("Evocation", "Wizard", "School of Evocation", "Sculpt Spells: your spells never hurt allies. Potent Cantrip (6), Empowered Evocation (10): your evocation spells deal 25% more damage. Overchannel (14)."),
            new SubclassDef("Abjuration", "Wizard", "School of Warding", "Warding Shield: your ward is twice as strong, and Shield/Mage Armor last twice as long."),

            // Runesmith
            new SubclassDef("Alchemist", "Runesmith", "Alchemist", "Experimental Elixir (G): a random elixir, more uses at 6 and 15. Alchemical Savant (5): your heals are 50% stronger. Restorative Reagents (9), Chemical Mastery (15)."),
            new SubclassDef("Siegesmith", "Runesmith", "Siegesmith", "Eldritch Cannon (Z). Arcane Firearm (5): your spells and Eldritch Cannon deal 25% more damage. Explosive Cannon (9), Fortified Position (15). Siege Master: ballistae and catapults within 20 m hit at +2 and deal 25% more damage."),
            new SubclassDef("ForgeWarden", "Runesmith", "Forge Warden", "Battle Ready: your weapon hits deal 15% more damage and add 5 lightning damage. Forge Defender: press your class secondary key to build a construct that follows you and fights at your side - 10% more health per level, +5% damage per proficiency point, Improved Defender (L15) +25%. Press it again to make it stay or follow, repair it (3 per long rest) or dismiss it."),
        };

        /// <summary>
        /// Static initializers run in textual order, so s_baseDefs is already filled here. The
        /// order base, FefSubclasses120.New, then FefPatrons.New is the order ForClass lists
        /// subclasses in the picker.
        /// </summary>
        public static readonly SubclassDef[] All = s_baseDefs
            .Concat(FefSubclasses120.New)
            .Concat(FefPatrons.New)
            .ToArray();
    }

    /// <summary>Your subclass, stored with the rest of your character.</summary>
    public static class Subclass
    {
        /// <summary>
        /// The same string serves as the m_customData key and, once hashed, as the ZDO key.
        /// </summary>
        public const string Key = "fairyrace.subclass";     // ZDO custom key
        /// <summary>
        /// The hash is computed once; GetStored and Set both use it, so they must agree on Key.
        /// </summary>
        private static readonly int ZdoKey = Key.GetStableHashCode();

        /// <summary>The raw choice as last seen here: the owner reads its own m_customData, remote players read the ZDO copy.</summary>
        public static string GetStored(Player player)
        {
            // A null player yields null, which every caller here treats as no choice.
            if (player == null) return null;
            ZNetView nv = player.m_nview;
            // The owning client treats its own m_customData as the authoritative copy, while every
            // other client can only see what the owner last wrote to the ZDO.
            if (nv != null && nv.IsValid() && nv.IsOwner())
            {
                return player.m_customData != null && player.m_customData.TryGetValue(Key, out string v) ? v : null;
            }
            // A missing view, a missing ZDO and a stored empty string all end as null, so a choice
            // cleared with Set(player, "") reads as no choice on remote clients.
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            string zv = zdo != null ? zdo.GetString(ZdoKey, "") : "";
            return string.IsNullOrEmpty(zv) ? null : zv;
        }

        /// <summary>The choice is live only while the player is at least level <see cref="SubclassDefs.UnlockLevel"/> of the matching class.</summary>
        public static string Get(Player player)
        {
            // Three filters in order: the stored id must name a known subclass, that subclass must
            // belong to the current main class, and the class level must reach the unlock level.
            // For example, a stored "Tempest" on a player whose Cleric level from FefPhbGates.Lvl
            // is 0 fails 0 < 1 and returns null.
            SubclassDef d = SubclassDefs.Get(GetStored(player));
            if (d == null) return null;
            // A stored id left over from a different main class is kept in storage but ignored
            // here.
            if (PlayerClass.Get(player) != d.ClassId) return null;
            if (FefPhbGates.Lvl(player, d.ClassId) < SubclassDefs.UnlockLevel(d.ClassId)) return null;
            return d.Id;
        }

        /// <summary>True when the player has this subclass chosen and active - as their main class, or as a multiclass slot.</summary>
        public static bool Is(Player player, string id)
        {
            // Unknown ids fail at once because SubclassDefs.Get returns null for them.
            if (player == null || id == null) return false;
            SubclassDef def = SubclassDefs.Get(id);
            if (def == null) return false;
            // For the player's main class only the stored choice counts, through Get; the
            // multiclass slot table is not consulted on this path.
            if (PlayerClass.Get(player) == def.ClassId) return Get(player) == def.Id;
            // With multiclassing off, subclasses of any class other than the main one are never
            // active.
            if (!FefPhbMulticlass.On) return false;
            // A secondary class's subclass needs both its slot to hold this id and that class's
            // own level to reach its unlock level.
            return FefSubclassSlots.Of(player, def.ClassId) == def.Id
                   && FefPhbGates.Lvl(player, def.ClassId) >= SubclassDefs.UnlockLevel(def.ClassId);
        }

        /// <summary>Every active subclass this player has: their main one plus one per multiclass branch that has a choice and is at its unlock level. The main subclass is first.</summary>
        public static List<string> All(Player player)
        {
            // The result is always a fresh list, so callers may change it.
            var list = new List<string>();
            if (player == null) return list;
            // Get runs first, so the main subclass, when active, is always at index 0.
            string main = Get(player);
            if (main != null) list.Add(main);
            if (!FefPhbMulticlass.On) return list;
            string cls = PlayerClass.Get(player);
            foreach (FefClassLedger.Entry e in FefClassLedger.Entries(player))
            {
                // Ledger entries for the main class are skipped because Get already settled that
                // case above.
                if (e.Class == cls) continue;                                    // main class covered above
                string id = FefSubclassSlots.Of(player, e.Class);
                // Is rechecks the unlock level, and Contains stops an id from being added twice if
                // the ledger repeats a class.
                if (id != null && Is(player, id) && !list.Contains(id)) list.Add(id);
            }
            return list;
        }

        /// <summary>The active subclass id for a specific class - the main subclass if that is cls, else that class's slot (or null).</summary>
        public static string OfClass(Player player, string cls)
        {
            // Null player or class gives null.
            if (player == null || cls == null) return null;
            // The main class reads the stored choice; any other class reads its multiclass slot.
            // Either result is then validated by Is, so a choice below its unlock level gives
            // null.
            string id = PlayerClass.Get(player) == cls ? Get(player) : FefSubclassSlots.Of(player, cls);
            return id != null && Is(player, id) ? id : null;
        }

        /// <summary>True when the player has any active subclass (main or multiclass).</summary>
        public static bool Any(Player player) => Get(player) != null || (FefPhbMulticlass.On && All(player).Count > 0);

        /// <summary>Levels the player has in the subclass's own class.</summary>
        public static int ClassLevel(Player player, string id) => FefPhbGates.SubLvl(player, id);

        /// <summary>Store the raw choice. Own copy goes to m_customData; remote copies via ZDO.</summary>
        public static void Set(Player player, string id)
        {
            // Without a player there is nowhere to store the choice, so the call does nothing.
            if (player == null) return;
            // The dictionary is created on demand so the first pick works on a fresh character.
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            // Null or empty ids remove the key rather than storing an empty value.
            if (string.IsNullOrEmpty(id)) player.m_customData.Remove(Key);
            else player.m_customData[Key] = id;
            ZNetView nv = player.m_nview;
            // Only the owner writes the ZDO, and a null id is written as "", which GetStored on
            // other clients reads back as null. On a non-owner, only local m_customData changes.
            if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(ZdoKey, id ?? "");
        }

        /// <summary>What blocks picking it now, or null when the pick is allowed. Class must match, the subclass be offered and the unlock level reached.</summary>
        public static string CanChoose(Player player, SubclassDef def)
        {
            // Checks run in order and the first failure is the message returned, so a player with
            // no class sees "Pick a class first." before any level message.
            if (player == null || def == null) return "Unknown subclass.";
            string cls = PlayerClass.Get(player);
            if (cls == null) return "Pick a class first.";
            if (cls != def.ClassId) return def.Name + " is a " + def.ClassId + " subclass.";
            // A subclass that FefPatrons.Offered rejects is blocked, and its option text is quoted
            // in the message.
            if (!FefPatrons.Offered(def.Id)) return def.Name + " is an optional subclass the DM hasn't switched on (" + FefPatrons.OptionText(def.Id) + ").";
            int need = SubclassDefs.UnlockLevel(cls);
            // The unlock threshold is compared here with PlayerLevel.Level. For example, a level 1
            // Wizard gets "Wizards choose a subclass at character level 2 (you're level 1)."
            int have = PlayerLevel.Level(player);
            if (have < need) return cls + "s choose a subclass at character level " + need + " (you're level " + have + ").";
            return null;
        }

        /// <summary>One line for the Character Sheet.</summary>
        public static string Describe(Player player)
        {
            // Starts from the raw stored id rather than Get, so a chosen but not yet active
            // subclass can still be described.
            SubclassDef d = SubclassDefs.Get(GetStored(player));
            string cls = PlayerClass.Get(player);
            if (cls == null) return "Subclass: pick a class first.";
            // No stored choice, or one from another class, counts as none: the line shows the
            // unlock level if it is not yet reached, otherwise a prompt to choose.
            if (d == null || d.ClassId != cls)
            {
                int need = SubclassDefs.UnlockLevel(cls);
                if (PlayerLevel.Level(player) < need) return "Subclass: unlocks at character level " + need + ".";
                return "Subclass: none chosen yet - click Choose Subclass.";
            }
            // Get applies the class-level check, so a stored choice below its unlock level is
            // shown with an "(inactive until level N)" note.
            bool active = Get(player) != null;
            return "Subclass: " + d.Name + (active ? "" : " (inactive until level " + SubclassDefs.UnlockLevel(cls) + ")") + " - " + d.Description;
        }

        /// <summary>
        /// Character level at which your held subclass grants this FairyAbility as a
        /// spell, or int.MaxValue if it doesn't: the earlier of the subclass's own
        /// grant level and its circle spell level.
        /// </summary>
        public static int SpellUnlockLevel(Player player, FairyAbility a)
        {
            // Only the stored main-class choice is considered; multiclass slots never grant spells
            // through this method.
            SubclassDef def = SubclassDefs.Get(GetStored(player));
            if (def == null || PlayerClass.Get(player) != def.ClassId) return int.MaxValue;
            // int.MaxValue from either side means no grant, so the Min picks whichever of the two
            // levels is real. If neither grants the spell, the result stays int.MaxValue.
            return Math.Min(SpellUnlockLevelFor(def, a), FefSubclassLadder.CircleSpellLevel(player, def, a));
        }

        /// <summary>The subclass's own grant level for a spell (never below the class's unlock level), or int.MaxValue if it grants none.</summary>
        public static int SpellUnlockLevelFor(SubclassDef def, FairyAbility a)
        {
            // A null definition grants nothing.
            if (def == null) return int.MaxValue;
            // int.MaxValue stays the result unless some table lists this subclass and ability
            // together.
            int lvl = int.MaxValue;
            // Each matching grant is raised to at least the class unlock level, and the lowest
            // such level across all three tables wins. For example, Fiend Fireball appears at 5
            // and the Warlock unlock is 1, so the result is 5. A Wizard grant listed at level 1
            // would become 2.
            foreach ((string id, FairyAbility ability, int appears) g in SpellGrants)
                if (g.id == def.Id && g.ability == a) lvl = Math.Min(lvl, Math.Max(g.appears, SubclassDefs.UnlockLevel(def.ClassId)));
            foreach ((string id, FairyAbility ability, int appears) g in FefSubclasses120.Grants)
                if (g.id == def.Id && g.ability == a) lvl = Math.Min(lvl, Math.Max(g.appears, SubclassDefs.UnlockLevel(def.ClassId)));
            foreach ((string id, FairyAbility ability, int appears) g in FefPatrons.Grants)
                if (g.id == def.Id && g.ability == a) lvl = Math.Min(lvl, Math.Max(g.appears, SubclassDefs.UnlockLevel(def.ClassId)));
            return lvl;
        }

        /// <summary>Subclasses that grant this FairyAbility (for tooltips) - distinct names.</summary>
        public static IEnumerable<string> SubclassesGranting(FairyAbility a)
        {
            // Unknown ids fall back to the raw id text. Distinct drops repeats, so Fireball lists
            // Sun Domain and The Fiend once each even if several tables grant it.
            return SpellGrants.Concat(FefSubclasses120.Grants).Concat(FefPatrons.Grants).Where(g => g.Item2 == a)
                              .Select(g => SubclassDefs.Get(g.Item1)?.Name ?? g.Item1).Distinct();
        }

        // Spells each base subclass grants, with the level they appear at.
        private static readonly (string id, FairyAbility ability, int appears)[] SpellGrants = new[]
        {
            ("Light", FairyAbility.BurningHands, 1),
            ("Light", FairyAbility.Fireball, 5),
            ("Tempest", FairyAbility.Thunderwave, 1),
            ("Tempest", FairyAbility.Shatter, 3),
            ("Shadow", FairyAbility.PassWithoutTrace, 3),
            ("Shadow", FairyAbility.MistyStep, 6),
            ("Spellthief", FairyAbility.MageHand, 3),
            // Warlock: the Fiend's and the Fey Patron's expanded lists.
            ("Fiend", FairyAbility.BurningHands, 1),
            ("Fiend", FairyAbility.Command, 1),
            ("Fiend", FairyAbility.BlindnessDeafness, 3),
            ("Fiend", FairyAbility.ScorchingRay, 3),
            ("Fiend", FairyAbility.Fireball, 5),
            ("Fiend", FairyAbility.StinkingCloud, 5),
            ("Fiend", FairyAbility.FireShield, 7),
            ("Fiend", FairyAbility.WallOfFire, 7),
            ("Fiend", FairyAbility.FlameStrike, 9),
            ("FeyPatron", FairyAbility.FaerieFire, 1),
            ("FeyPatron", FairyAbility.Sleep, 1),
            ("FeyPatron", FairyAbility.CalmEmotions, 3),
            ("FeyPatron", FairyAbility.Blink, 5),
            ("FeyPatron", FairyAbility.PlantGrowth, 5),
            ("FeyPatron", FairyAbility.DominateBeast, 7),
            ("FeyPatron", FairyAbility.GreaterInvisibility, 7),
        };
    }

    /// <summary>
    /// Window to pick your subclass, one tab per class you hold. Once chosen, a
    /// subclass is locked until it is reset.
    /// </summary>
    public class FairySubclassPicker : MonoBehaviour
    {
        /// <summary>
        /// Set by SetOpen to the last picker whose state changed; IsOpen reads it.
        /// </summary>
        private static FairySubclassPicker s_instance;
        /// <summary>
        /// Sized in unscaled units; OnGUI's matrix multiplies it by UiScale on screen.
        /// </summary>
        private Rect _rect = new Rect(0f, 0f, 680f, 560f);
        private bool _open;
        private Vector2 _scroll;
        private string _message;
        private string _cls;             // the class being browsed (null = your current one)

        /// <summary>
        /// Built together by EnsureStyles on the first OnGUI while open, because GUI.skin is only
        /// available inside OnGUI.
        /// </summary>
        private GUIStyle _title, _body, _button, _small, _window;
        /// <summary>
        /// Static, so one backdrop texture is shared by every picker instance.
        /// </summary>
        private static Texture2D s_bg;

        public static void Toggle()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // The picker lives on the local player object; it is reused if one is already
            // attached.
            FairySubclassPicker w = p.GetComponent<FairySubclassPicker>() ?? p.gameObject.AddComponent<FairySubclassPicker>();
            // On opening, the first class FefSubclassSlots.Pending lists is shown, or null when
            // none is pending, which DrawWindow turns into the main class.
            if (!w._open) w._cls = FefSubclassSlots.Pending(p).FirstOrDefault();   // land on a class owed a subclass
            w.SetOpen(!w._open);
        }

        public static bool IsOpen => s_instance != null && s_instance._open;

        private void SetOpen(bool open)
        {
            // Repeated calls with the same state return early, so input blocking is never
            // requested twice in a row.
            if (_open == open) return;
            _open = open;
            s_instance = this;
            _message = null;
            // Any exception from BlockInput is swallowed, so opening or closing still goes ahead.
            try { GUIManager.BlockInput(open); } catch { }
            if (open)
            {
                float s = UiScale;
                // Centred in scaled coordinates. For a 1920x1080 screen at scale 1 this gives x =
                // (1920 - 680) / 2 = 620 and y = (1080 - 560) / 2 = 260. At 3840x2160 with scale 2
                // the result is the same, because the screen is first divided by 2.
                _rect.x = (Screen.width / s - _rect.width) / 2f;
                _rect.y = (Screen.height / s - _rect.height) / 2f;
            }
        }

        private void Update()
        {
            if (!_open) return;
            // The window closes when its player is gone, is no longer the local player, or is
            // dead.
            Player p = GetComponent<Player>();
            if (p == null || p != Player.m_localPlayer || p.IsDead()) { SetOpen(false); return; }
            if (FefEscGuard.Pressed()) SetOpen(false);
        }

        private void OnDestroy()
        {
            // If the component is destroyed while open, the input block is released here, because
            // SetOpen will not run again.
            if (_open) { try { GUIManager.BlockInput(false); } catch { } }
        }

        /// <summary>
        /// Heights below 1080 clamp to 1 before the accessibility factor applies; at 1440 the base
        /// is 1.333.
        /// </summary>
        private static float UiScale => Mathf.Max(1f, Screen.height / 1080f) * FefAccessibility.UiScale;

        private void EnsureStyles()
        {
            // _title doubles as the built flag, since every style is created in the same pass.
            if (_title != null) return;
            // Opaque backdrop so the world never shows through behind the text.
            if (s_bg == null)
            {
                // A single opaque pixel is enough because the window style stretches its
                // background texture.
                s_bg = new Texture2D(1, 1);
                s_bg.SetPixel(0, 0, new Color(0.13f, 0.10f, 0.08f, 1f));
                s_bg.Apply();
            }
            _window = new GUIStyle(GUI.skin.window);
            _window.normal.background = s_bg;
            _window.onNormal.background = s_bg;
            _window.padding = new RectOffset(16, 16, 12, 12);
            _title = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _title.normal.textColor = new Color(1f, 0.85f, 0.5f);
            _body = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true };
            _body.normal.textColor = new Color(0.95f, 0.90f, 0.80f);
            _small = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, fontStyle = FontStyle.Italic };
            _small.normal.textColor = new Color(0.85f, 0.80f, 0.70f);
            _button = new GUIStyle(GUI.skin.button) { fontSize = 17 };
        }

        private void OnGUI()
        {
            // Runs every frame, before the open check.
            FefImguiSkin.Use();
            if (!_open) return;
            EnsureStyles();
            // GUI.depth orders whole OnGUI callers, and lower values are drawn in front.
            GUI.depth = -1000;        // dialog layer - above any open menu (GUI.depth biggest = back)
            Matrix4x4 saved = GUI.matrix;
            float s = UiScale;
            // Everything drawn by the window, including _rect, is scaled by s; the saved matrix is
            // restored right after.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            // Other GUIs may leave tinted colors behind; reset all three each frame.
            GUI.color = Color.white; GUI.contentColor = Color.white; GUI.backgroundColor = Color.white;
            // The fixed id keeps the window's identity across frames, and storing the returned
            // rect keeps any drag position.
            _rect = GUI.Window(0x5ABC1A55, _rect, DrawWindow, "", _window);
            GUI.matrix = saved;
        }

        private void DrawWindow(int id)
        {
            // The local player is re-read every frame, and the window closes if it has gone.
            Player p = Player.m_localPlayer;
            if (p == null) { SetOpen(false); return; }
            string mainCls = PlayerClass.Get(p);             // null until you've taken a class
            var slots = FefSubclassSlots.Classes(p);         // your main class, then each active multiclass class
            string cls = _cls;                               // the class whose picker is showing; defaults to your main
            // Falls back to the main class when nothing is browsed or the browsed class is no
            // longer among the slots; _cls itself is left unchanged.
            if (cls == null || !slots.Any(e => e.Class == cls)) cls = mainCls;

            // Placed from the window's own width, so it stays in the top-right corner of the
            // window.
            if (GUI.Button(new Rect(_rect.width - 46f, 10f, 34f, 30f), "X", _button)) { SetOpen(false); return; }
            GUILayout.Label(FefLoc.L("Choose Subclass"), _title);
            GUILayout.Space(4f);

            // With a single active class the tab row is hidden and only that class is shown.
            if (slots.Count > 1)     // one tab per active class
            {
                GUILayout.BeginHorizontal();
                foreach (FefClassLedger.Entry e in slots)
                {
                    string cname = e.Class;
                    // For example, Wizard with 3 levels and an empty slot reads "Wizard 3 *",
                    // because 3 >= 2.
                    string label = cname + " " + e.Levels + (FefSubclassSlots.Of(p, e.Class) == null && e.Levels >= SubclassDefs.UnlockLevel(e.Class) ? " *" : "");   // * marks an unlocked class whose subclass is still owed a pick
                    // The new tab shows from the next frame, since this frame's cls was captured
                    // above; any old message is cleared.
                    if (GUILayout.Button(FefLoc.L(label), _button)) { _cls = e.Class; _message = null; }
                }
                GUILayout.EndHorizontal();
            }

            // Reached only when there is no main class and no valid browsed class, so the subclass
            // list is never drawn without a class.
            if (cls == null)
            {
                GUILayout.Label(FefLoc.L("You don't have a class yet. Pick one on the Character Sheet's Class tab first."), _body);
                if (!string.IsNullOrEmpty(_message)) GUILayout.Label(FefLoc.L(_message), _body);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(FefLoc.L("Close"), _button)) SetOpen(false);
                GUI.DragWindow();
                return;
            }

            int unlock = SubclassDefs.UnlockLevel(cls);
            // Shows the class level from FefSubclassSlots.ClassLevel next to that class's unlock
            // level.
            GUILayout.Label(FefLoc.L(cls + " subclasses unlock at " + cls + " level " + unlock + " (you're " + cls + " " + FefSubclassSlots.ClassLevel(p, cls) + "). Once chosen it's locked: only a trader's Reset subclass changes it."), _small);
            // The Character Sheet line describes only the main class, so it is left out for other
            // tabs.
            if (cls == mainCls) GUILayout.Label(FefLoc.L(Subclass.Describe(p)), _body);
            GUILayout.Space(6f);

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(260f));
            // The highlight comes from the slot table for this class, not from GetStored.
            string current = FefSubclassSlots.Of(p, cls);                    // the highlighted one for THIS class
            foreach (SubclassDef d in SubclassDefs.ForClass(cls))
            {
                GUILayout.BeginVertical(GUI.skin.box);
                bool chosen = d.Id == current;
                GUILayout.Label(FefLoc.L(d.Name + (chosen ? "  (current)" : "")), _body);
                GUILayout.Label(FefLoc.L(d.Description), _small);
                // The current choice's button is disabled; GUI.enabled is restored after each
                // entry so later controls stay clickable.
                GUI.enabled = !chosen;
                if (GUILayout.Button(FefLoc.L(chosen ? "Chosen" : "Choose " + d.Name), _button))
                {
                    // Choose returns null on success or a reason string, which replaces the
                    // message shown under the list.
                    string blocked = FefSubclassSlots.Choose(p, cls, d.Id);
                    if (blocked != null) _message = blocked;
                    else
                    {
                        // The success text shows both in the window and as a centre-screen
                        // message.
                        _message = "You are now following the " + d.Name + ".";
                        p.Message(MessageHud.MessageType.Center, FefLoc.L(_message));
                    }
                }
                GUI.enabled = true;
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();

            if (!string.IsNullOrEmpty(_message)) GUILayout.Label(FefLoc.L(_message), _body);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(FefLoc.L("Close"), _button)) SetOpen(false);
            // Placed after all controls so that clicks on buttons are handled first, while the
            // rest of the window can still be dragged.
            GUI.DragWindow();
        }
    }
}

/*
 * Runs turn-based encounters. The server holds the real fight state (the order of entries, round,
 * index, turn id, timers, grants), changes it through requests and DM commands, and sends it out
 * as one '|'-separated line that every client unpacks into the same static fields. Clients roll
 * their own initiative and send it in. They notice new turn ids to rebuild per-turn budgets, end
 * their own turns, and drive the creature whose turn it is when they own its network instance.
 * Hold decides from Current who is frozen. Fights start from alerts, hits or scans, and end when
 * one side runs out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // Turn-based fights: 2014-style initiative and turn order, speed in
    // metres and 5-foot squares, the DM's countdown. This decides when
    // everyone may act and move - the same hold-and-release freeze,
    // rebuilt per turn.
    public static class FefCombat
    {
        // --- Entry ------------------------------------------------------------------

        public class Entry
        {
            // Key "p:<name>" for a player, "c:<zdoid>" for a creature in the world.
            public string Key;
            public string Name;
            public int Init;      // d20 + bonus this fight
            public int Dex;       // bonus, for the tie-break
            public bool Gone;     // out of the fight: dead, left the realm...
            public bool Surprised;
            public bool Ally;     // companion helps (fef hire) - no enemy status
            /// <summary>
            /// Prefab groups enemies of one kind. ServerJoinCreatures gives a newcomer the
            /// initiative of a living enemy with the same prefab, and ServerReroll rolls such a
            /// group once, so stacked creatures always share a number.
            /// </summary>
            public string Prefab = "";

            /// <summary>
            /// The key prefix decides the side: "p:" is a player and anything else is a creature. A
            /// creature not flagged Ally counts as an enemy. ServerTick checks IsEnemy when it ends
            /// a fight that has no enemies left.
            /// </summary>
            public bool IsPlayer => Key.StartsWith("p:");
            public bool IsEnemy => !IsPlayer && !Ally;

            /// <summary>
            /// Eight '~' fields in a fixed order, which Unpack reads by position. Name and Prefab
            /// pass through Clean, so they can't hold '~', ';' or '|' and their spaces become
            /// underscores. Example: a player "Ana Lee" with Init 17 and Dex 3 packs as
            /// "p:Ana_Lee~Ana_Lee~17~3~0~0~~0".
            /// </summary>
            public string Pack()
            {
                return Key + "~" + Clean(Name) + "~" + Init + "~" + Dex + "~" + (Gone ? 1 : 0) + "~" + (Surprised ? 1 : 0) + "~" + Clean(Prefab) + "~" + (Ally ? 1 : 0);
            }

            public static Entry Unpack(string s)
            {
                string[] f = s.Split('~');
                // Rows with fewer than six fields give null, and the caller skips them. The
                // seventh (prefab) and eighth (ally) fields are optional, so a shorter row still
                // reads, with an empty prefab and no ally flag.
                if (f.Length < 6)
                {
                    return null;
                }
                // Underscores in the name turn back into spaces, which undoes Clean. The key keeps
                // its underscores, so keys are always compared in their cleaned form. Numbers go
                // through I, which gives 0 for anything it can't parse.
                return new Entry { Key = f[0], Name = f[1].Replace('_', ' '), Init = I(f[2]), Dex = I(f[3]), Gone = f[4] == "1", Surprised = f[5] == "1", Prefab = f.Length > 6 ? f[6] : "", Ally = f.Length > 7 && f[7] == "1" };
            }
        }

        // --- Config -----------------------------------------------------------------

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> Everywhere;
        public static ConfigEntry<bool> AutoEndTurn;
        public static ConfigEntry<bool> RefillStamina;
        public static ConfigEntry<bool> ShowRing;
        public static ConfigEntry<bool> ShowMarkers;
        public static ConfigEntry<bool> BattleClock;
        public static ConfigEntry<bool> MapEnemies;
        public static ConfigEntry<float> TurnSeconds;
        public static ConfigEntry<float> MonsterTurnSeconds;
        public static ConfigEntry<float> EncounterRadius;
        public static ConfigEntry<KeyboardShortcut> EndTurnKey;
        public static ConfigEntry<KeyboardShortcut> DashKey;
        public static ConfigEntry<KeyboardShortcut> DisengageKey;
        public static ConfigEntry<KeyboardShortcut> DodgeKey;
        public static ConfigEntry<KeyboardShortcut> WindowKey;

        /// <summary>
        /// Binds every setting, and has to run before the rest of the class reads them. Readers
        /// still fall back to defaults wherever a ConfigEntry is null. The last step installs Hold
        /// as the per-character freeze rule.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 Turn-based", "Enabled", false, FairyRacePlugin.AdminOnly("Fights inside Realm Forge places become turn-based (2014 initiative, movement and actions). Off: the DM can still start one with fef combat start."));
            Everywhere = cfg.Bind("2 Turn-based", "Everywhere", false, FairyRacePlugin.AdminOnly("With Enabled on: every fight in the world is turn-based, not only fights in Realm Forge places. (fef combat mode off|realms|everywhere sets both.)"));
            ShowMarkers = cfg.Bind("1 Interface", "ShowSideMarkers", true, "Turn-based fights: a red ring under enemies and a green ring under allies.");
            BattleClock = cfg.Bind("2 Turn-based", "BattleClock", true, FairyRacePlugin.AdminOnly("During a turn-based fight the world clock (day and night) stands still and moves on 6 seconds for every round, like a 5e round."));
            MapEnemies = cfg.Bind("1 Interface", "MapEnemies", true, "Turn-based fights: every enemy in the fight shows as a red pin on the map and minimap.");
            TurnSeconds = cfg.Bind("2 Turn-based", "TurnSeconds", 0f, FairyRacePlugin.AdminOnly("Seconds a player has for a turn before it passes on. 0 = no timer (end your turn with the EndTurn key)."));
            MonsterTurnSeconds = cfg.Bind("2 Turn-based", "MonsterTurnSeconds", 8f, FairyRacePlugin.AdminOnly("Longest a creature's turn may take (its AI usually finishes sooner)."));
            EncounterRadius = cfg.Bind("2 Turn-based", "EncounterRadius", 20f, FairyRacePlugin.AdminOnly("Hostile creatures within this many metres of a player join the fight."));
            // This setting is stored on FefSpeeds, not in this class. At 1.5 a 30-foot speed is
            // six squares, or 9 m.
            FefSpeeds.MetresPerFiveFeet = cfg.Bind("2 Turn-based", "MetresPerFiveFeet", 1.5f, FairyRacePlugin.AdminOnly("How many metres one 5-foot square is. 1.5 = true scale (30 ft = 9 m); Valheim's big creatures may feel better at 2."));
            AutoEndTurn = cfg.Bind("2 Turn-based", "AutoEndTurn", true, FairyRacePlugin.AdminOnly("A player's turn ends by itself once their action, bonus action and movement are all used."));
            RefillStamina = cfg.Bind("2 Turn-based", "RefillStamina", true, FairyRacePlugin.AdminOnly("Stamina is full at the start of each of your turns (Valheim stamina doesn't fit turns)."));
            ShowRing = cfg.Bind("1 Interface", "ShowMovementRing", true, "Show a ring on the ground for the movement you have left this turn.");
            EndTurnKey = FefHotkeys.Bind(cfg, "EndTurn", new KeyboardShortcut(KeyCode.Backspace), "Turn-based fights: end your turn.");
            DashKey = FefHotkeys.Bind(cfg, "TurnDash", new KeyboardShortcut(KeyCode.None), "Turn-based fights: take the Dash action (your speed again). Unbound by default (fef turn dash).");
            DisengageKey = FefHotkeys.Bind(cfg, "TurnDisengage", new KeyboardShortcut(KeyCode.None), "Turn-based fights: take the Disengage action. Unbound by default (fef turn disengage).");
            DodgeKey = FefHotkeys.Bind(cfg, "TurnDodge", new KeyboardShortcut(KeyCode.None), "Turn-based fights: take the Dodge action. Unbound by default (fef turn dodge).");
            WindowKey = FefHotkeys.Bind(cfg, "CombatWindow", new KeyboardShortcut(KeyCode.None), "DM: open the turn-based combat window (fef combat window).");
            // FefFreeze asks this delegate whether a given character must stand still, so the turn
            // rule here decides who is frozen.
            FefFreeze.TurnHold = Hold;
        }

        // --- Fight state (server's copy is authoritative; clients mirror it) --------

        public static bool Active;
        /// <summary>
        /// Paused holds everyone inside the fight (Hold returns true), and ServerTick stops
        /// counting the turn down.
        /// </summary>
        public static bool Paused;
        public static bool FreeRoam;         // everyone may move, rounds go on
        public static int Phase;             // 0 none, 1 rolling, 2 running
        /// <summary>The Phase values by name (both spellings are in use).</summary>
        public static class Ph { public const int None = 0, Initiative = 1, Playing = 2; }
        public static class Phases { public const int None = 0, Initiative = 1, Combat = 2; }
        public static string Realm = "";
        /// <summary>
        /// Cleared at every turn change by ServerNext and ServerPrev, and carried in the packed
        /// line as "ctl". Within this class only Unpack writes it otherwise.
        /// </summary>
        public static string Control = "";
        public static bool LegendaryByDm;    // the DM picks the bosses' legendary and lair actions this fight
        public static int Round;
        /// <summary>
        /// Position in Order of the running turn, and -1 before the first turn. ServerNext
        /// increments before reading, so -1 leads to entry 0.
        /// </summary>
        public static int Index = -1;
        /// <summary>
        /// Bumped at every turn change and fight start. "done" and "busy" requests carry it, and
        /// the server ignores any whose id no longer matches, so a late message can't end the
        /// following turn.
        /// </summary>
        public static int TurnId;
        public static float Timer;          // player turn length (0 = none)
        public static float MonsterTimer = 8f;
        /// <summary>
        /// Seconds left in the running turn, where -1 means no limit. The server counts it down and
        /// passes the turn at zero. Clients only mirror it for display.
        /// </summary>
        public static float Remaining = -1f;
        /// <summary>
        /// Changes with each DM grant. Clients apply Grant once per serial (see s_grantApplied), so
        /// a resync that carries the same grant again doesn't hand it out twice.
        /// </summary>
        public static int GrantSerial;
        public static string Grant = "";    // "action" | "bonus" | "reaction" | "move:<feet>" | "fresh"
        public static readonly List<Entry> Order = new List<Entry>();
        /// <summary>
        /// Players listed here are left out of Hold and out of target picks, and RollMine never
        /// enters them into the order.
        /// </summary>
        public static readonly HashSet<string> DmOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // left the order this fight
        public static int RerollSerial;            // a DM reroll, for us to notice
        /// <summary>
        /// Set on the server by ServerReroll. Together with RerollSerial it tells each client
        /// whether its player must roll again.
        /// </summary>
        public static readonly HashSet<string> RerollWho = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // player names, or "*" for everyone
        /// <summary>
        /// When the initiative window closes. ServerStart sets it 2.5 s ahead, which gives clients
        /// time to send their rolls before ServerTick sorts the order.
        /// </summary>
        private static float s_rollEnd;
        /// <summary>
        /// One-second countdown between ServerTick's sweeps for players who left and for creatures
        /// that are dead, missing or have strayed.
        /// </summary>
        private static float s_check;
        /// <summary>
        /// Counts down from 5 after every Broadcast. At zero ServerTick broadcasts the whole state
        /// again.
        /// </summary>
        private static float s_resync;
        /// <summary>
        /// Bumped whenever the contents or order of Order change. IsAllyInOrder compares against it
        /// to know when its cached id set is stale.
        /// </summary>
        private static int s_orderStamp;
        /// <summary>
        /// Keys of entries that lose their next turn. ServerNext removes a key as it skips that
        /// entry, so each mark is used once. This set is not packed, so only the server's copy is
        /// ever filled.
        /// </summary>
        private static readonly HashSet<string> s_skipNext = new HashSet<string>();
        /// <summary>
        /// Rerolled initiatives that wait for the next round, key to value. ApplyRerolls writes
        /// them in and resorts the order.
        /// </summary>
        private static readonly Dictionary<string, int> s_pendingInit = new Dictionary<string, int>();
        /// <summary>
        /// Player keys that have already answered the latest reroll request, so a second answer is
        /// ignored.
        /// </summary>
        private static readonly HashSet<string> s_rerollAnswered = new HashSet<string>();

        public static bool ReactionUsed;
        public static bool LocalDodging;
        /// <summary>
        /// True only while TickEffects runs its forced status-effect update. The finally block
        /// there always lowers it again.
        /// </summary>
        public static bool SeBypass;
        /// <summary>
        /// Diagnostic counters. CreatureTurnsSeen grows in OnTurnStart for every creature turn this
        /// machine sees, and StoodUp and StoodUpFt record how often StandUp ran and its last cost
        /// in feet.
        /// </summary>
        public static int CreatureTurnsSeen;
        public static bool HeldOnCreatureTurn;
        public static float CreatureMovedThisTurn;
        public static int StoodUp;
        public static float StoodUpFt;
        public static string LastEvent = "";

        // The turn in play, or null out of turns (between turns the order is
        // mid-change and "current" means nothing yet).
        public static Entry Current => Active && Phase == 2 && Index >= 0 && Index < Order.Count ? Order[Index] : null;

        /// <summary>
        /// Tells other code whether an entry is marked to lose its next turn. The answer comes from
        /// s_skipNext, which is never packed, so on a client that isn't the server it is always
        /// false.
        /// </summary>
        public static bool SkipPending(string key)
        {
            return s_skipNext.Contains(key);
        }

        // --- Server -----------------------------------------------------------------

        private static float s_extUsed;
        /// <summary>
        /// Together with s_extUsed, tracks how many seconds of "busy" extensions the running
        /// creature turn has already had. Both reset whenever TurnId differs from s_extTurn.
        /// </summary>
        private static int s_extTurn = -1;

        // "~" separates fields inside rows, "|" separates fields in the whole and ";" separates rows - every one of them must be out of 'Clean' names: a creature's name with a "|" in it cut the row short,
        // so "fef combat list" lost it and the rows beside it.
        public static string Clean(string s)
        {
            // Example: "Grey|Wolf One" becomes "GreyWolf_One". Underscores stand for spaces, so a
            // name that already had underscores reads back with spaces in their place.
            return (s ?? "").Replace("~", "").Replace(";", "").Replace("|", "").Replace(" ", "_");
        }

        // Invariant: these fields cross RPCs, names and a marker position, and a comma-number dropped on a German PC read back as 0 - so every fight started there stood chained.
        private static int I(string s)
        {
            int v;
            // Invariant culture on both ends: S writes numbers with a dot and these parse them
            // with a dot, whatever the machine's locale. Anything unreadable becomes 0.
            return int.TryParse(s, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// The float counterpart of I, with the same rule. A malformed number becomes 0f instead of
        /// failing.
        /// </summary>
        private static float F(string s)
        {
            float v;
            return float.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        /// <summary>
        /// One decimal at most, in invariant culture: 12.34 is written "12.3", 8 is "8", and -1 is
        /// "-1".
        /// </summary>
        private static string S(float f)
        {
            return f.ToString("0.#", CultureInfo.InvariantCulture);
        }

        // The fight's realm on this machine: found by key even away from the realm's own centre.
        public static FefRealmBuild.Instance Inst => Active && !IsArea ? FefRealm.Find(Realm) : null;

        /// <summary>
        /// Whether a point belongs to the running fight. For an area fight this is the flat circle
        /// of InArea around the parsed centre, and otherwise the realm instance's own Contains
        /// test. It is false whenever no fight is active or the realm isn't found on this machine.
        /// </summary>
        public static bool InFight(Vector3 p)
        {
            if (!Active)
            {
                return false;
            }
            if (IsArea)
            {
                return InArea(AreaCenter, p);
            }
            FefRealmBuild.Instance inst = Inst;
            return inst != null && inst.Contains(p, 1.15f);
        }

        /// <summary>
        /// False until Init has bound the setting. EverywhereOn needs On as well, so ModeName gives
        /// exactly the off, realms or everywhere word the mode command sets.
        /// </summary>
        public static bool On => Enabled != null && Enabled.Value;
        public static bool EverywhereOn => On && Everywhere != null && Everywhere.Value;
        public static string ModeName => !On ? "off" : EverywhereOn ? "everywhere" : "realms";

        // An out-in-the-world encounter rather than a realm fight: the ground above it is the fight's only limit.
        public static bool IsArea => Realm != null && Realm.Length > 0 && Realm[0] == '@';

        // How far from the encounter's centre a creature may stand and still
        //  be in the fight - a little further than our pull (EncounterRadius).
        public static float AreaRadius => (EncounterRadius != null ? EncounterRadius.Value : 40f) * 1.5f;

        /// <summary>
        /// AreaCenter caches its parse and reads Realm again only when the string differs from the
        /// one it parsed last, so the many InFight calls don't split the key every time.
        /// </summary>
        private static string s_areaParsed;
        private static Vector3 s_areaCenter;

        public static Vector3 AreaCenter
        {
            get
            {
                if (s_areaParsed != Realm)
                {
                    s_areaParsed = Realm;
                    // TrimStart drops the '@', so "@10,0.5,-3" splits into 10, 0.5 and -3. A key
                    // with fewer than three numbers gives the world origin.
                    string[] f = (Realm ?? "").TrimStart('@').Split(',');
                    s_areaCenter = f.Length >= 3 ? new Vector3(F(f[0]), F(f[1]), F(f[2])) : Vector3.zero;
                }
                return s_areaCenter;
            }
        }

        public static string AreaKey(Vector3 c) // "@x,y,z" - the '@' marks an area fight (see IsArea)
        {
            return "@" + S(c.x) + "," + S(c.y) + "," + S(c.z);
        }

        /// <summary>
        /// Checks horizontal distance against AreaRadius and vertical distance against 60 m. With
        /// EncounterRadius 20, AreaRadius is 30: a point 25 m away and 10 m higher is inside, and
        /// one 31 m away on level ground is not.
        /// </summary>
        public static bool InArea(Vector3 center, Vector3 p)
        {
            Vector2 flat = new Vector2(p.x - center.x, p.z - center.z);
            return flat.magnitude <= AreaRadius && Mathf.Abs(p.y - center.y) < 60f;
        }

        // A creature that may take part in a turn-based fight: a hostile,
        // living, physical character - not players, not tamed fellows, not the
        // world's passive fauna.
        public static bool Fightable(Character c)
        {
            // A dead creature, a player, or anything friendly never enters an order, whatever its
            // faction. The cheap checks run before the component lookup.
            if (c == null || c is Player || c.IsDead() || IsFriendly(c))
            {
                return false;
            }
            if (c.GetFaction() == Character.Faction.AnimalsVeg)
            {
                return false; // passive fauna carry no initiative and stand still while turn-based fights go on around them
            }
            return c.GetComponent<MonsterAI>() != null; // no MonsterAI: ambient animals, not a fight
        }

        // Tamed creatures, and anything that fights for the player factions.
        public static bool IsFriendly(Character c)
        {
            // Used both to keep such characters out of the order and to treat them as allies of
            // the players in Hold, PickTarget and ScanStart.
            return c != null && (c.IsTamed() || c.GetFaction() == Character.Faction.Players);
        }

        // The freeze rule during a turn-based fight: a character inside the
        // fight's box may only act on its own turn (or the DM's), and rests
        // where it stands in between.
        public static bool Hold(Character c)
        {
            // Nobody is held outside a fight, in free roam, or for null. The InFight check below
            // leaves characters outside the fight's bounds free even while a fight runs.
            if (!Active || FreeRoam || c == null)
            {
                return false;
            }
            if (!InFight(c.transform.position))
            {
                return false;
            }
            Player p = c as Player;
            if (p != null && DmOut.Contains(p.GetPlayerName()))
            {
                return false; // the DM joined in - anything goes for them
            }
            // While paused or still rolling initiative, everyone inside is held, players and
            // creatures alike.
            if (Paused || Phase != 2)
            {
                return true;
            }
            Entry cur = Current;
            // When no entry is current (an index out of range while the order changes), everyone
            // is held rather than anyone being let go.
            if (cur == null)
            {
                return true;
            }
            if (p != null)
            {
                // A player may move only on a player entry whose name matches theirs, compared
                // without regard to case.
                return !cur.IsPlayer || !cur.Name.Equals(p.GetPlayerName(), StringComparison.OrdinalIgnoreCase);
            }
            if (IsFriendly(c))
            {
                // Companions in the order act only on their own entry's turn. The match uses the
                // "c:" key built from their ZDOID text.
                if (IsAllyInOrder(c))
                {
                    return cur.Key != "c:" + c.GetZDOID();
                }
                // A companion not in the order acts on the turn of the nearest
                // player - otherwise it would sit out the whole fight.
                if (!cur.IsPlayer)
                {
                    return true;
                }
                // The nearest living player, by squared distance, counts as the owner, and the
                // companion acts only when the current player is that one. Example: on Ana's turn,
                // a companion 5 m from Ana and 3 m from Bo stays held.
                Player owners = null;
                float best = float.MaxValue;
                foreach (Player q in Player.GetAllPlayers())
                {
                    if (q == null || q.IsDead())
                    {
                        continue;
                    }
                    float d = (q.transform.position - c.transform.position).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        owners = q;
                    }
                }
                return owners == null || !owners.GetPlayerName().Equals(cur.Name, StringComparison.OrdinalIgnoreCase);
            }
            // Any other creature acts only on its own entry's turn.
            return cur.Key != "c:" + c.GetZDOID();
        }

        // The battle clock stands still during a turn-based fight (any fight
        // bubble, realm or not - the world must not move under people in a
        // fight) and moves on by whole rounds as they pass (server and host).
        public static bool ClockHeld => Active && !FreeRoam && (BattleClock == null || BattleClock.Value);

        /// <summary>
        /// Adds six seconds of network time per round. Nothing happens for zero or negative rounds,
        /// without ZNet, or with the battle clock off. Three rounds move the clock 18 s. A failure
        /// inside SetNetTime is swallowed.
        /// </summary>
        public static void AdvanceClock(int rounds)
        {
            if (rounds <= 0 || ZNet.instance == null || (BattleClock != null && !BattleClock.Value))
            {
                return;
            }
            try { ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 6.0 * rounds); }
            catch { }
        }

        /// <summary>
        /// Creature keys are "c:" followed by the ZDOID's string form, so this compares that text,
        /// the same way Hold and ServerJoinCreatures do.
        /// </summary>
        public static bool IsCurrent(ZDOID id)
        {
            Entry cur = Current;
            return cur != null && cur.Key == "c:" + id;
        }

        // Companions in the order are helpers: they aren't held while a player's turn runs.
        private static readonly HashSet<ZDOID> s_allyIds = new HashSet<ZDOID>();
        /// <summary>
        /// Starts at -1 so the first call always builds the cache. After that it equals
        /// s_orderStamp until the order changes again.
        /// </summary>
        private static int s_allyStamp = -1;

        public static bool IsAllyInOrder(Character c)
        {
            if (c == null || !Active)
            {
                return false;
            }
            if (s_allyStamp != s_orderStamp)
            {
                s_allyStamp = s_orderStamp;
                s_allyIds.Clear();
                foreach (Entry en in Order)
                {
                    ZDOID z;
                    // Substring(2) strips the "c:" prefix. Entries that are Gone, aren't allies,
                    // or whose id can't be parsed stay out of the cache.
                    if (en.Ally && !en.Gone && FefFreeze.TryId(en.Key.Substring(2), out z))
                    {
                        s_allyIds.Add(z);
                    }
                }
            }
            return s_allyIds.Count > 0 && s_allyIds.Contains(c.GetZDOID());
        }

        public static bool CurrentIsAlly
        {
            get
            {
                Entry cur = Current;
                return cur != null && cur.Ally;
            }
        }

        // Companions (fef hire) near the fight's players join it: "id~name~bonus~prefab~surprised~ally".
        public static string CompanionList(Func<Vector3, bool> inside)
        {
            // Only living players inside the fight's bounds count. With none of them, no companion
            // joins and the list is empty.
            List<Player> players = Player.GetAllPlayers().Where(p => p != null && !p.IsDead() && inside(p.transform.position)).ToList();
            if (players.Count == 0)
            {
                return "";
            }
            // The same pull creatures get, widened by half: with EncounterRadius 20, a companion
            // within 30 m of any such player joins.
            float r = (EncounterRadius != null ? EncounterRadius.Value : 20f) * 1.5f;
            List<string> parts = new List<string>();
            foreach (FefHireling f in FefHireling.All)
            {
                // Skipped are hirelings without a humanoid, brawlers, those told to wait, those
                // without a network id, the dead, and anything outside the bounds.
                if (f == null || f.Hum == null || f.IsBrawler || f.Waiting || f.Id == ZDOID.None || f.Hum.IsDead() || !inside(f.transform.position))
                {
                    continue;
                }
                if (!players.Any(p => Vector3.Distance(p.transform.position, f.transform.position) <= r))
                {
                    continue;
                }
                // The row has the same shape as CreatureList's, plus a sixth field "1" for ally.
                // The surprised field is always 0, and the fixed prefab "FEF_Hireling" is shared
                // by all companions, which never stack since stacking only looks at enemies.
                parts.Add(f.Id + "~" + Clean(f.Name) + "~" + FefSpeeds.InitiativeBonus(f.Hum) + "~FEF_Hireling~0~1");
            }
            return string.Join(";", parts);
        }

        /// <summary>
        /// Appends companion rows to the creature rows with the same ';'. A failure while listing
        /// companions is logged and the creatures are sent on their own, so the fight request still
        /// goes out.
        /// </summary>
        private static string WithCompanions(string creatures, Func<Vector3, bool> inside)
        {
            string comp = "";
            try { comp = CompanionList(inside); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("fef combat companions: " + ex.Message); }
            if (string.IsNullOrEmpty(comp))
            {
                return creatures;
            }
            return string.IsNullOrEmpty(creatures) ? comp : creatures + ";" + comp;
        }

        /// <summary>
        /// Matches the local player's name against the current player entry. It is false on
        /// creature turns and outside Phase 2.
        /// </summary>
        public static bool MyTurn
        {
            get
            {
                Entry cur = Current;
                Player me = Player.m_localPlayer;
                return cur != null && me != null && cur.IsPlayer && cur.Name.Equals(me.GetPlayerName(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// True for any living (not Gone) player entry with the local player's name, whatever turn
        /// it is and wherever the player stands.
        /// </summary>
        public static bool IAmCombatant
        {
            get
            {
                Player me = Player.m_localPlayer;
                return Active && me != null && Order.Any(e => e.IsPlayer && !e.Gone && e.Name.Equals(me.GetPlayerName(), StringComparison.OrdinalIgnoreCase));
            }
        }

        // Projectiles inside a running turn-based fight wait with the rest of
        // the fight.
        public static bool HoldsProjectilesAt(Vector3 p)
        {
            // Follows Hold's rule for a point. Projectiles in the fight's bounds wait while
            // paused, while rolling, or while any turn is current, which leaves the per-owner
            // decision to ProjectileMayFly.
            return Active && !FreeRoam && InFight(p) && (Paused || Phase != 2 || Current != null);
        }

        // What a projectile must satisfy to fly: its owner is not held (its
        // turn) and the fight isn't frozen.
        public static bool ProjectileMayFly(Projectile pr)
        {
            // A projectile with no owner, or during a time stop, never flies. Otherwise it flies
            // only in a running, unpaused turn where Hold frees its owner.
            if (!Active || FefFreeze.TimeStop)
            {
                return false;
            }
            Character o = pr != null ? pr.m_owner : null;
            if (o == null)
            {
                return false;
            }
            return !Paused && Phase == 2 && !Hold(o);
        }

        // --- State packing ('v1' line, one broadcast whenever the server changes anything) ---

        public static string Pack()
        {
            // Key=value fields after a "v1" tag, joined by '|'. Unpack ignores keys it doesn't
            // know and fields without '='. The grant and reroll fields are serial, ':' and
            // payload, so "g=4:move:15" is serial 4 with grant "move:15", split at the first
            // colon.
            StringBuilder s = new StringBuilder("v1");
            s.Append("|a=").Append(Active ? 1 : 0).Append("|ph=").Append(Phase).Append("|r=").Append(Realm ?? "");
            s.Append("|rd=").Append(Round).Append("|i=").Append(Index).Append("|t=").Append(TurnId);
            s.Append("|tm=").Append(S(Timer)).Append("|mt=").Append(S(MonsterTimer)).Append("|rem=").Append(S(Remaining));
            s.Append("|pa=").Append(Paused ? 1 : 0).Append("|fr=").Append(FreeRoam ? 1 : 0);
            // Names in the DM and reroll lists go through Clean, so a ';' or '|' inside a name
            // can't break those lists or the line.
            s.Append("|dm=").Append(string.Join(";", DmOut.Select(Clean)));
            s.Append("|g=").Append(GrantSerial).Append(':').Append(Grant ?? "");
            s.Append("|ctl=").Append(Control ?? "").Append("|lp=").Append(LegendaryByDm ? 1 : 0);
            s.Append("|rr=").Append(RerollSerial).Append(':').Append(string.Join(";", RerollWho.Select(Clean)));
            // The order goes last. Each entry is an Entry.Pack row and the rows are joined with
            // ';', which Clean keeps out of every field.
            s.Append("|o=").Append(string.Join(";", Order.Select(e => e.Pack())));
            return s.ToString();
        }

        public static void Unpack(string s)
        {
            // Keeps the old round, phase and realm before the state is wiped, for the clock step
            // at the end.
            bool wasActive = Active;
            int prevRound = Round;
            int prevPhase = Phase;
            string prevRealm = Realm;
            // Everything the line describes is reset first, so a missing field reads as no fight.
            // TurnId, the timers, Remaining, the grant and the reroll serial are not reset and
            // keep their old values when the line lacks them.
            Order.Clear();
            DmOut.Clear();
            RerollWho.Clear();
            Paused = FreeRoam = Active = false;
            Phase = 0;
            Realm = "";
            Round = 0;
            Index = -1;
            Control = "";
            LegendaryByDm = false;
            foreach (string f in (s ?? "").Split('|'))
            {
                int eq = f.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string k = f.Substring(0, eq);
                string v = f.Substring(eq + 1);
                switch (k)
                {
                    case "a": Active = v == "1"; break;
                    case "ph": Phase = I(v); break;
                    case "r": Realm = v; break;
                    case "rd": Round = I(v); break;
                    case "i": Index = I(v); break;
                    case "t": TurnId = I(v); break;
                    case "tm": Timer = F(v); break;
                    case "mt": MonsterTimer = F(v); break;
                    case "rem": Remaining = F(v); break;
                    case "pa": Paused = v == "1"; break;
                    case "ctl": Control = v; break;
                    case "lp": LegendaryByDm = v == "1"; break;
                    case "fr": FreeRoam = v == "1"; break;
                    case "dm":
                        foreach (string n in v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Turns underscores back into spaces. DmOut holds display names and
                            // compares them without regard to case.
                            DmOut.Add(n.Replace('_', ' '));
                        }
                        break;
                    case "g":
                    {
                        int c = v.IndexOf(':');
                        // A grant field with nothing before the ':' is ignored, and the previous
                        // grant and serial stay.
                        if (c > 0)
                        {
                            GrantSerial = I(v.Substring(0, c));
                            Grant = v.Substring(c + 1);
                        }
                        break;
                    }
                    case "rr":
                    {
                        int c = v.IndexOf(':');
                        if (c > 0)
                        {
                            RerollSerial = I(v.Substring(0, c));
                            foreach (string n in v.Substring(c + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                // Reroll names stay in cleaned form, with underscores. That is how
                                // ClientTick and ServerPlayerReroll look them up, through Clean.
                                RerollWho.Add(n);
                            }
                        }
                        break;
                    }
                    case "o":
                        foreach (string t in v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            Entry en = Entry.Unpack(t);
                            if (en != null)
                            {
                                Order.Add(en);
                            }
                        }
                        // The order was rebuilt, so IsAllyInOrder's cached ids must be refreshed.
                        s_orderStamp++;
                        break;
                }
            }
            // A fight already going when the pack arrives (a round tick or a resync, not the start of one): note whose turn is running.
            if (Active && Phase == 2)
            {
                Entry e0 = Current;
                if (e0 != null)
                {
                    // Called on every pack during a running fight, resyncs included, so it sees
                    // the same key and turn id more than once.
                    FefCombatPlus.NoteTurnStart(e0.Key, TurnId);
                }
            }
            // The server moved the battle clock by the rounds this update
            // carries; a client copies it as rounds pass.
            if (!IsServer && wasActive && Active && prevPhase == 2 && Phase == 2 && prevRealm == Realm && Round > prevRound && Round - prevRound < 5)
            {
                // Only on clients, only for the same running fight in the same realm, and only for
                // a jump of 1 to 4 rounds. From round 3 to 5 the clock moves 12 s. The server's
                // own copy never steps here because ServerNext already moved it.
                AdvanceClock(Round - prevRound);
            }
            FefCombatRunner.Ensure();
        }

        // --- Wire -------------------------------------------------------------------

        public const string RpcState = "FEF_CombatState";
        public const string RpcReq = "FEF_CombatReq";

        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<string>(RpcState, (sender, st) =>
                {
                    if (FromServer(sender)) // the fight's state only ever comes from the server - a player mustn't be able to start, end or steer one
                    {
                        Unpack(st);
                    }
                });
            }
            catch (ArgumentException) { }
            try
            {
                // Requests are acted on only on the server. Any client may send one, and OnRequest
                // checks each against the fight state before acting.
                ZRoutedRpc.instance.Register<string>(RpcReq, (sender, line) =>
                {
                    if (IsServer)
                    {
                        OnRequest(sender, line);
                    }
                });
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// With no ZNet at all, this machine counts as the server.
        /// </summary>
        public static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>
        /// A state line is accepted only from the server's peer id. On the server itself it is
        /// accepted only from its own uid, because Broadcast's routed call to everyone arrives
        /// there too.
        /// </summary>
        private static bool FromServer(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return true; // hosting locally: we are the server
            }
            if (net.IsServer())
            {
                return sender == ZNet.GetUID(); // our own copy coming back
            }
            ZNetPeer server = net.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        /// <summary>
        /// Every state change on the server ends here. The whole state goes to all peers (target
        /// 0), or straight into Unpack when there is no routed RPC system. Resetting s_resync puts
        /// the next periodic resync 5 s after this send.
        /// </summary>
        public static void Broadcast()
        {
            s_resync = 5f; // long fights: a resync now and then covers a missed packet
            string line = Pack();
            if (ZRoutedRpc.instance == null)
            {
                Unpack(line); // offline: keep the client's mirror current
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcState, line);
        }

        /// <summary>
        /// The server, or a machine without routed RPCs, handles its own request directly, with its
        /// own uid (or 0 without ZNet) as sender. A client routes the request to the server.
        /// </summary>
        public static void Send(string line)
        {
            if (ZRoutedRpc.instance == null || IsServer)
            {
                OnRequest(ZNet.instance != null ? ZNet.GetUID() : 0L, line);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, line);
        }

        // A client asks the server for the fight's current state.
        public static void RequestState()
        {
            // Only a networked client asks. The server answers with a Pack sent back to the asker
            // alone.
            if (ZRoutedRpc.instance == null || IsServer)
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, "state");
        }

        // Drop what this machine remembers of a fight, so the next fight here is a fresh initiative roll,
        // not the old order read back.
        public static void ResetLocal()
        {
            // Clears the local mirror and the per-fight flags without sending anything. With
            // s_wasActive false, ClientTick treats the next active state as a fresh start and
            // rolls again.
            Active = false;
            Order.Clear();
            DmOut.Clear();
            Phase = 0;
            Index = -1;
            Realm = "";
            FefTurnBudget.Local = null;
            FefTurnBudget.Creatures.Clear();
            s_seenTurn = -1;
            ReactionUsed = false;
            LocalDodging = false;
            s_wasActive = false;
            s_rolled = false;
        }

        private static void OnRequest(long sender, string line)
        {
            // A request is '|'-separated: the first word picks the handler and the rest are its
            // arguments. Names arrive cleaned and get their underscores turned back into spaces.
            string[] a = (line ?? "").Split('|');
            switch (a[0])
            {
                case "state":
                    if (ZRoutedRpc.instance != null)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcState, Pack());
                    }
                    break;
                // start|<realm key>|<creature rows>. The checks run in order: missing fields, the
                // mode switch, a 6 s grace after the last end, then everywhere mode for '@' keys.
                // The last three apply only when no fight runs, so a start during a fight just
                // adds creatures if its key names the same fight.
                case "start":
                    if (a.Length < 3)
                    {
                        break;
                    }
                    if (!Active && !On)
                    {
                        break; // the DM's switch is off: 'fef combat mode realms' (or the config) turns fights on again
                    }
                    if (!Active && Time.time - s_endedAt < 6f)
                    {
                        break; // a fight just ended: creatures of the old one would start it again at once
                    }
                    if (!Active && a[1].StartsWith("@") && !EverywhereOn)
                    {
                        break; // out-in-the-world fights are the everywhere mode's: realms mode keeps to Realm Forge places
                    }
                    if (!Active)
                    {
                        ServerStart(a[1], a[2], sender, false);
                    }
                    else if (a[1] == Realm)
                    {
                        ServerJoinCreatures(a[2]);
                    }
                    break;
                case "join":
                    if (Active && a.Length >= 3 && a[1] == Realm)
                    {
                        ServerJoinCreatures(a[2]);
                    }
                    break;
                // pjoin|name|init|dex, sent by RollMine. It is honoured only while a fight runs,
                // in either phase.
                case "pjoin":
                    if (Active && a.Length >= 4)
                    {
                        ServerJoinPlayer(a[1].Replace('_', ' '), I(a[2]), I(a[3]));
                    }
                    break;
                case "pinit":
                    if (Active && a.Length >= 3)
                    {
                        ServerPlayerReroll(a[1].Replace('_', ' '), I(a[2]));
                    }
                    break;
                // The turn id must match. A done for an older turn, sent twice or arriving after a
                // DM skip, is dropped.
                case "done":
                    if (Active && a.Length >= 2 && I(a[1]) == TurnId && Phase == 2)
                    {
                        ServerNext("");
                    }
                    break;
                // Accepted only for a timed creature turn (Remaining >= 0) that is still current.
                case "busy":
                    if (Active && a.Length >= 2 && I(a[1]) == TurnId && Phase == 2 && Current != null && !Current.IsPlayer && Remaining >= 0f)
                    {
                        // A few extensions at a time for one creature's turn,
                        // up to 12 s in steps of 3 s, so an attack the AI never
                        // finishes can't hang player turns forever.
                        if (s_extTurn != TurnId || s_extUsed < 12f)
                        {
                            // The first busy of a new turn resets the allowance. Example: four
                            // requests add 3 s each, and a fifth finds s_extUsed at 12 and adds
                            // nothing.
                            if (s_extTurn != TurnId)
                            {
                                s_extTurn = TurnId;
                                s_extUsed = 0f;
                            }
                            Remaining += 3f;
                            s_extUsed += 3f;
                        }
                    }
                    break;
                case "leave":
                    if (Active && a.Length >= 2)
                    {
                        // Marks the named player Gone. If it was their turn the turn passes;
                        // otherwise the new state is only broadcast. A player who is already Gone
                        // changes nothing.
                        Entry gone2 = Order.FirstOrDefault(e => e.IsPlayer && e.Name.Equals(a[1].Replace('_', ' '), StringComparison.OrdinalIgnoreCase));
                        if (gone2 != null && !gone2.Gone)
                        {
                            gone2.Gone = true;
                            if (Current == gone2)
                            {
                                ServerNext("");
                            }
                            else
                            {
                                Broadcast();
                            }
                        }
                    }
                    break;
            }
        }

        // --- Server logic -----------------------------------------------------------

        private static float s_endedAt = -100f;

        public static string ServerStart(string realm, string creatures, long sender, bool byDm)
        {
            if (Active)
            {
                return "A fight is already running in " + RealmName() + ".";
            }
            FefCombatRunner.Ensure();
            Order.Clear();
            DmOut.Clear();
            // Phase 1 is the initiative window. Creatures join now, players send pjoin when they
            // unpack this state, and ServerTick sorts the order and starts the turns once
            // s_rollEnd has passed.
            Active = true;
            Phase = 1;
            Realm = realm;
            Round = 0;
            Index = -1;
            Paused = FreeRoam = false;
            s_skipNext.Clear();
            s_pendingInit.Clear();
            s_rerollAnswered.Clear();
            RerollWho.Clear();
            Timer = TurnSeconds != null ? TurnSeconds.Value : 0f;
            MonsterTimer = MonsterTurnSeconds != null ? MonsterTurnSeconds.Value : 8f;
            Remaining = -1f;
            Grant = "";
            // A new turn id, so a late done or busy from before this fight is ignored.
            TurnId++;
            // Creatures are inserted before the broadcast, so the first state clients see already
            // lists them. In Phase 1 they are appended unsorted.
            ServerJoinCreatures(creatures);
            s_rollEnd = Time.time + 2.5f;
            Broadcast();
            FefCampaign.Log("DM", "Initiative! A fight starts in " + RealmName() + (byDm ? " (the DM)" : "") + ".");
            return "Roll for initiative! The fight in " + RealmName() + " starts in a moment.";
        }

        public static string RealmName()
        {
            // An area fight is named after its biome. A realm is named after its instance, else
            // its resolved seed, else its raw key.
            if (IsArea)
            {
                return "the " + BiomeName(AreaCenter);
            }
            FefRealmBuild.Instance inst = FefRealm.Find(Realm);
            string name = inst != null ? inst.Realm.Name : FefRealm.Resolve(Realm)?.Seed ?? Realm;
            return name;
        }

        // "Swamp" rather than a bare coordinate for an out-in-the-world fight.
        private static string BiomeName(Vector3 p)
        {
            try
            {
                // Tries the game's localized biome name. A missing translation (empty, or starting
                // with '[') falls back to the enum name split between a lowercase and an uppercase
                // letter, so "BlackForest" reads "Black Forest". Any error gives "wilds".
                Heightmap.Biome f = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.None;
                if (f == Heightmap.Biome.None)
                {
                    return "wilds";
                }
                string loc = Localization.instance != null ? Localization.instance.Localize("$biome_" + f.ToString().ToLowerInvariant()) : "";
                return !string.IsNullOrEmpty(loc) && !loc.StartsWith("[") ? loc : System.Text.RegularExpressions.Regex.Replace(f.ToString(), "([a-z])([A-Z])", "$1 $2");
            }
            catch
            {
                return "wilds";
            }
        }

        private static void ServerJoinCreatures(string list)
        {
            // Rows are "zdoid~name~bonus~prefab[~surprised[~ally]]". Rows with fewer than four
            // fields, and creatures already in the order, are skipped, so repeated join requests
            // for the same creatures change nothing.
            bool any = false;
            foreach (string part in (list ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = part.Split('~');
                if (f.Length < 4)
                {
                    continue;
                }
                string key = "c:" + f[0];
                if (Order.Any(e => e.Key == key))
                {
                    continue;
                }
                int dex = I(f[2]);
                string prefab = f[3];
                bool ally = f.Length > 5 && f[5] == "1";
                // An enemy whose prefab matches a living enemy already in the order takes that
                // entry's initiative and acts next to it. Allies always roll on their own.
                Entry stack = ally ? null : Order.FirstOrDefault(e => e.IsEnemy && e.Prefab == prefab && !e.Gone);
                // The int overload of Random.Range excludes the upper bound, so this is a d20 (1
                // to 20) plus the bonus: with bonus 2, the result is 3 to 22.
                int init = stack != null ? stack.Init : UnityEngine.Random.Range(1, 21) + dex;
                // Surprise counts only when joining before round 2, and allies are never
                // surprised.
                Entry en = new Entry { Key = key, Name = f[1].Replace('_', ' '), Dex = dex, Init = init, Prefab = prefab, Ally = ally, Surprised = !ally && f.Length > 4 && f[4] == "1" && !(Round > 1) };
                Insert(en);
                any = true;
                if (ally)
                {
                    FefCombatLog.Local("init", en.Name + " rolls initiative: " + init);
                }
            }
            // Nothing is broadcast here during the initiative phase, because ServerStart
            // broadcasts itself. A join in the middle of a fight goes out at once.
            if (any && Phase == 2)
            {
                Broadcast();
            }
        }

        private static void ServerJoinPlayer(string name, int init, int dex)
        {
            // A player already in the order and not Gone keeps the first roll, so a second pjoin
            // is ignored.
            if (Order.Any(e => e.IsPlayer && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && !e.Gone))
            {
                return;
            }
            // a player who was out of the fight comes back with the new roll
            Order.RemoveAll(e => e.IsPlayer && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // The key is built from the cleaned name, which matches lookups through Clean(e.Name).
            // A player entry never carries surprise.
            Insert(new Entry { Key = "p:" + Clean(name), Name = name, Init = init, Dex = dex });
            Broadcast();
        }

        // Late joiners land in their initiative place and never interrupt the
        // turn running. While rolling, SortOrder does the job at the end.
        private static void Insert(Entry en)
        {
            // Before turns run, entries are only appended. SortOrder puts them in place when the
            // rolls close.
            if (Phase != 2)
            {
                Order.Add(en);
                s_orderStamp++;
                return;
            }
            // The new entry goes before the first entry it outranks. If that slot is at or before
            // the running turn, Index moves on by one so Current stays the same character.
            // Example: order [18, 12*, 9] with Index 1; an entry at 15 lands at slot 1, Index
            // becomes 2, and the 12 keeps its turn. The newcomer acts next round.
            int pos = Order.FindIndex(e => Before(en, e));
            if (pos < 0)
            {
                pos = Order.Count;
            }
            Order.Insert(pos, en);
            if (pos <= Index)
            {
                Index++;
            }
            s_orderStamp++;
        }

        // 2014: highest initiative first, then highest Dexterity; a tie that's
        // still a tie goes to the player.
        private static bool Before(Entry a, Entry b)
        {
            // Example: at 15 against 15 with Dex 2 against 3, the Dex 3 goes first. A player at
            // 15/2 against a creature at 15/2: the player goes first. With two tied players
            // neither is before the other, so Insert puts the newcomer after them.
            if (a.Init != b.Init)
            {
                return a.Init > b.Init;
            }
            if (a.Dex != b.Dex)
            {
                return a.Dex > b.Dex;
            }
            return a.IsPlayer && !b.IsPlayer;
        }

        private static void SortOrder()
        {
            // Ranks like Before does. OrderBy is a stable sort, so entries that tie on all three
            // keys keep their current relative order.
            List<Entry> ordered = Order.OrderByDescending(e => e.Init).ThenByDescending(e => e.Dex).ThenByDescending(e => e.IsPlayer ? 1 : 0).ToList();
            Order.Clear();
            Order.AddRange(ordered);
        }

        public static string ServerNext(string why)
        {
            if (!Active || Phase != 2 || Order.Count == 0)
            {
                return "No fight running.";
            }
            // At most Order.Count + 1 steps, so an order where everyone is Gone, surprised or
            // skipped can't loop forever. In that case the loop stops on whatever entry it
            // reached, and ServerTick's sweep handles a Gone current entry.
            for (int guard = 0; guard <= Order.Count; guard++)
            {
                Index++;
                if (Index >= Order.Count)
                {
                    // Passing the end starts a new round. Surprise ends from round 2 on, the
                    // battle clock steps 6 s (not for round 1 itself), and waiting rerolls are
                    // applied and sorted before anyone in the new round is picked.
                    Index = 0;
                    Round++;
                    foreach (Entry d in Order)
                    {
                        if (Round > 1)
                        {
                            d.Surprised = false;
                        }
                    }
                    if (Round > 1)
                    {
                        AdvanceClock(1); // the battle clock meets the round
                    }
                    ApplyRerolls();
                }
                Entry e = Order[Index];
                // Gone entries, and surprised ones in round 1, are passed over.
                if (e.Gone || e.Surprised && Round <= 1)
                {
                    continue;
                }
                // A skip mark is spent here: the entry loses this one turn and the mark is
                // removed.
                if (s_skipNext.Remove(e.Key))
                {
                    FefCombatLog.Shared("turn", e.Name, "", 0f, e.Name + " loses this turn (the DM).");
                    continue;
                }
                break;
            }
            // A fresh turn gets a new id and clears DM control. The timer is set from the player
            // or creature length, or -1 when that length is 0, and any grant is cleared.
            TurnId++;
            Control = "";
            Entry cur = Current;
            float len = cur == null ? 0f : cur.IsPlayer ? Timer : MonsterTimer;
            Remaining = len > 0f ? len : -1f;
            Grant = "";
            Broadcast();
            return why + (cur != null ? "Round " + Round + ": " + cur.Name + "'s turn." : "");
        }

        public static string ServerPrev()
        {
            if (!Active || Phase != 2)
            {
                return "No fight running.";
            }
            // Steps back over Gone entries. Going before entry 0 wraps to the last entry of the
            // previous round, never below round 1. Unlike ServerNext it doesn't touch surprise,
            // skip marks or the clock.
            for (int guard = 0; guard <= Order.Count; guard++)
            {
                Index--;
                if (Index < 0)
                {
                    Index = Order.Count - 1;
                    Round = Mathf.Max(1, Round - 1);
                }
                if (!Order[Index].Gone)
                {
                    break;
                }
            }
            TurnId++;
            Control = "";
            Entry cur = Current;
            float len = cur == null ? 0f : cur.IsPlayer ? Timer : MonsterTimer;
            Remaining = len > 0f ? len : -1f;
            Grant = "";
            Broadcast();
            return cur != null ? ("Back to " + cur.Name + "'s turn.") : "";
        }

        // 2014: a creature may delay its turn until a later one - it then acts, in place,
        // right after that one, and keeps the new place (so rounds going on
        // never bring it back). Returns true on success; otherwise why says
        // why it didn't work - pure order logic.
        public static bool DelayInOrder(List<Entry> order, int index, Entry e, Entry after, out string why)
        {
            why = "";
            int idx = order.IndexOf(e);
            int aft = order.IndexOf(after);
            if (idx < 0 || aft < 0)
            {
                why = "not in the fight";
                return false;
            }
            if (e.Gone)
            {
                why = e.Name + " is out of the fight.";
                return false;
            }
            // An entry before the running index has already acted this round. The running entry
            // itself may delay.
            if (idx < index)
            {
                why = e.Name + " has already had their turn this round.";
                return false;
            }
            // Example: order [A, B, C, D] at index 1, and B delays after D. B is removed from slot
            // 1 and inserted at slot 3, D's old index, which is now just past D, giving [A, C, D,
            // B]. B then takes D's initiative, so a later sort puts it level with D, ordered by
            // Dex and side.
            if (aft <= idx)
            {
                why = after.Name + " doesn't act after " + e.Name + " this round - pick someone later in the order (fef combat list).";
                return false;
            }
            order.RemoveAt(idx);
            order.Insert(aft, e);
            e.Init = after.Init; // the new place redone: a player who re-rolls sorts back after it
            return true;
        }

        public static string ServerDelay(Entry e, string afterWho)
        {
            if (!Active || Phase != 2)
            {
                return "Only once the turns have started.";
            }
            // With no name the target is the last living entry, which means the end of the round.
            Entry after = string.IsNullOrWhiteSpace(afterWho) ? Order.LastOrDefault(x => !x.Gone) : Find(afterWho);
            if (after == null)
            {
                return "fef: nobody called " + afterWho + " in the fight (fef combat list).";
            }
            if (after == e)
            {
                return e.Name + " is already last this round.";
            }
            bool wasCurrent = e == Current;
            string why;
            if (!DelayInOrder(Order, Index, e, after, out why))
            {
                return why;
            }
            // The delayed place stands, so a pending reroll for this entry is dropped rather than
            // moving it back next round.
            s_pendingInit.Remove(e.Key); // the place chosen, not a re-rolled one next round
            s_orderStamp++;
            FefCombatLog.Shared("turn", e.Name, "", 0f, e.Name + " delays their turn until after " + after.Name + ".");
            // When the delaying entry was current, Index now points at the entry that moved into
            // its old slot. Stepping back one lets ServerNext land there: [A, C, D, B] from index
            // 1 steps to 0, then ServerNext gives C.
            if (wasCurrent)
            {
                Index--; // ServerNext steps forward onto them, in the new place
                return ServerNext(e.Name + " waits until after " + after.Name + ". ");
            }
            Broadcast();
            return e.Name + " now acts after " + after.Name + " (initiative " + e.Init + ").";
        }

        // fef combat reroll [all|who]: initiative is rolled again. During a
        // fight the new order takes effect at the start of the next round, so
        // nobody changes places mid-round; a player's reroll waits for them -
        // the server rolls creatures, the players roll their own.
        public static string ServerReroll(string who)
        {
            if (!Active)
            {
                return "No fight running.";
            }
            who = (who ?? "").Trim();
            List<Entry> targets;
            // Empty or "all" rerolls every living entry. A name goes through Find, so "#3",
            // "current" or a name prefix also work.
            if (who == "" || who.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                targets = Order.Where(e => !e.Gone).ToList();
            }
            else
            {
                Entry f = Find(who);
                if (f == null)
                {
                    return "fef: nobody called " + who + " in the fight (fef combat list).";
                }
                targets = new List<Entry> { f };
            }
            Dictionary<string, int> stackRolls = new Dictionary<string, int>();
            List<string> rolled = new List<string>();
            bool anyPlayer = false;
            RerollWho.Clear();
            s_rerollAnswered.Clear();
            foreach (Entry e in targets)
            {
                if (e.IsPlayer)
                {
                    // Players aren't rolled here. The list names who must roll, or "*" for all
                    // when more than one entry is targeted. The serial bump makes their machines
                    // roll in RerollMine and answer with pinit.
                    RerollWho.Add(targets.Count > 1 ? "*" : Clean(e.Name));
                    anyPlayer = true;
                    continue;
                }
                int init;
                // Enemies of one prefab share a single new roll. Allies roll alone.
                if (!e.IsEnemy || !stackRolls.TryGetValue(e.Prefab, out init))
                {
                    init = UnityEngine.Random.Range(1, 21) + e.Dex; // stacked creatures re-roll together (2014)
                    if (e.IsEnemy)
                    {
                        stackRolls[e.Prefab] = init;
                    }
                }
                // In Phase 2 the number waits in s_pendingInit. Before that it replaces Init at
                // once.
                SetRerolled(e, init);
                rolled.Add(e.Name + " " + init);
            }
            if (anyPlayer) RerollSerial++; // a serial bump alone makes players notice
            Broadcast();
            string msg = "Initiative rerolled" + (rolled.Count > 0 ? ": " + string.Join(", ", rolled) : "") + (anyPlayer ? (rolled.Count > 0 ? "; " : " - ") + "the players roll their own" : "") + (Phase == 2 ? ". The new order starts next round." : ".");
            FefCombatLog.Shared("init", "", "", 0f, msg);
            return msg;
        }

        // During a fight the new number waits for the next round (above); while
        // the initial rolls are still on, nobody's turn has happened yet.
        private static void SetRerolled(Entry e, int init)
        {
            // Shared by creature rerolls and player answers, so both follow the same
            // wait-for-next-round rule.
            if (Phase == 2)
            {
                s_pendingInit[e.Key] = init;
            }
            else
            {
                e.Init = init;
            }
        }

        private static void ServerPlayerReroll(string name, int init)
        {
            Entry en = Order.FirstOrDefault(e => e.IsPlayer && !e.Gone && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // The answer counts only if this player was asked (by cleaned name or "*") and hasn't
            // answered since the request. s_rerollAnswered.Add returns false on a second answer.
            if (en == null || (!RerollWho.Contains("*") && !RerollWho.Contains(Clean(en.Name))) || !s_rerollAnswered.Add(en.Key))
            {
                return; // nothing asked for, or already answered
            }
            SetRerolled(en, init);
            FefCombatLog.Shared("init", en.Name, "", 0f, en.Name + " rerolls initiative: " + init + (Phase == 2 ? " (from next round)" : ""));
            Broadcast();
        }

        // Called when a new round begins (only mid-fight, pending rerolls only).
        private static void ApplyRerolls()
        {
            if (s_pendingInit.Count == 0)
            {
                return;
            }
            foreach (Entry e in Order)
            {
                int init;
                if (s_pendingInit.TryGetValue(e.Key, out init))
                {
                    e.Init = init;
                }
            }
            s_pendingInit.Clear();
            // Sorting moves entries without touching Index. ServerNext calls this right after
            // setting Index to 0, so the new round starts with whoever now ranks first.
            SortOrder();
            s_orderStamp++;
            FefCombatLog.Shared("init", "", "", 0f, "New initiative order: " + string.Join(", ", Order.Where(e => !e.Gone).Select(e => e.Name + " " + e.Init)));
        }

        private static void RerollMine(Player me)
        {
            // Rolls a d20 plus the same initiative bonus as the first roll and sends it as pinit.
            // The server decides whether it counts.
            int bonus = FefSpeeds.InitiativeBonus(me);
            int other;
            int die = FifthEdCombat.RollD20(0, out other);
            int total = die + bonus;
            FefDiceLog.Add("Initiative (reroll): d20 " + die + FifthEd.Signed(bonus) + " = " + total);
            me.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Initiative rerolled: " + total + " (d20 " + die + FifthEd.Signed(bonus) + ")"));
            Send("pinit|" + Clean(me.GetPlayerName()) + "|" + total);
        }

        public static string ServerEnd(string why)
        {
            if (!Active)
            {
                return "No fight running.";
            }
            int rounds = Round;
            // Clears the whole fight, skip marks and pending rolls included, but keeps TurnId, so
            // ids keep rising across fights.
            Active = false;
            Phase = 0;
            Order.Clear();
            DmOut.Clear();
            Index = -1;
            Paused = FreeRoam = false;
            Remaining = -1f;
            Control = "";
            LegendaryByDm = false;
            s_skipNext.Clear();
            s_pendingInit.Clear();
            s_rerollAnswered.Clear();
            RerollWho.Clear();
            s_endedAt = Time.time; // the creatures of the old fight must not start the next one on contact
            Broadcast();
            FefCampaign.Log("DM", "The fight ends after " + rounds + " round(s)." + (string.IsNullOrEmpty(why) ? "" : " " + why));
            // The results summary is logged only when it has something in it.
            string sur = FefCombatLog.Summary();
            if (sur.Length > 0)
            {
                FefCampaign.Log("DM", "Fight results: " + sur);
            }
            return "Fight over after " + rounds + " round(s). " + why;
        }

        // Timers, and bodies that died without anyone's turn passing them on.
        public static void ServerTick(float dt)
        {
            if (!Active)
            {
                return;
            }
            // Closes the initiative phase. The order is sorted once, and the fight goes to round 1
            // with Index -1 so ServerNext picks the first eligible entry. A fight no player rolled
            // into ends at once.
            if (Phase == 1 && Time.time >= s_rollEnd)
            {
                SortOrder();
                Phase = 2;
                Round = 1;
                Index = -1;
                if (!Order.Any(e => e.IsPlayer))
                {
                    ServerEnd("No players in the fight.");
                    return;
                }
                ServerNext("");
                return;
            }
            if (Phase != 2)
            {
                return;
            }
            // Only the server counts the turn down, and only for unpaused timed turns (Remaining >
            // 0). When it reaches zero the turn passes with a note naming whose time ran out.
            if (!Paused && Remaining > 0f)
            {
                Remaining -= dt;
                if (Remaining <= 0f)
                {
                    Entry cur = Current;
                    Jotunn.Logger.LogInfo("fef combat: " + (cur != null ? cur.Name : "?") + "'s time is up");
                }
                if (Remaining <= 0f)
                {
                    Entry cur = Current;
                    ServerNext(cur != null ? cur.Name + "'s time is up. " : "");
                    return;
                }
            }
            s_resync -= dt;
            if (s_resync <= 0f)
            {
                Broadcast();
            }
            // The membership sweep runs at most once a second.
            s_check -= dt;
            if (s_check > 0f)
            {
                return;
            }
            s_check = 1f;
            bool removed = false;
            foreach (Entry e in Order)
            {
                if (e.Gone)
                {
                    continue;
                }
                // Players go Gone when they are no longer in the network's player list; the local
                // player always counts as online. Creatures go Gone when their id won't parse,
                // their ZDO is missing or at zero health, they are companions told to wait, or, in
                // an area fight, they stray beyond 1.4 times AreaRadius (42 m with the default
                // radius of 20).
                if (e.IsPlayer)
                {
                    if (!PlayerOnline(e.Name))
                    {
                        e.Gone = true;
                        removed = true;
                    }
                }
                else
                {
                    ZDOID id;
                    if (!FefFreeze.TryId(e.Key.Substring(2), out id))
                    {
                        e.Gone = true;
                        removed = true;
                    }
                    else
                    {
                        ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                        if (z == null || z.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                        {
                            e.Gone = true;
                            removed = true;
                        }
                        else if (e.Ally && z.GetBool(FefHire.ZWaiting, false))
                        {
                            e.Gone = true; // a companion told to wait - out of the fight until someone calls it back
                            removed = true;
                        }
                        else if (IsArea && new Vector2(z.GetPosition().x - AreaCenter.x, z.GetPosition().z - AreaCenter.z).magnitude > AreaRadius * 1.4f)
                        {
                            e.Gone = true;
                            removed = true;
                        }
                    }
                }
            }
            // The end checks come before the turn check. No living enemy or no living player ends
            // the fight, whatever turn is running.
            if (!Order.Any(e => !e.Gone && e.IsEnemy))
            {
                ServerEnd("No enemies left.");
                return;
            }
            if (!Order.Any(e => !e.Gone && e.IsPlayer))
            {
                ServerEnd("No players left in the fight.");
                return;
            }
            // A current entry that just went Gone passes its turn, and ServerNext broadcasts the
            // change.
            Entry here = Current;
            if (here == null || here.Gone)
            {
                ServerNext("");
                return;
            }
            if (removed)
            {
                // Only a sweep that removed someone sends the new state and marks the order
                // changed.
                s_orderStamp++;
                Broadcast();
            }
        }

        private static bool PlayerOnline(string name)
        {
            // The server's own player is always online, and with no ZNet everyone counts as
            // online.
            Player me = Player.m_localPlayer;
            if (me != null && me.GetPlayerName().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return true;
            }
            return net.GetPlayerList().Any(pi => pi.m_name != null && pi.m_name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public static Entry Find(string who)
        {
            // Lookup order: "#n" is the n-th entry counting from 1, empty or "current" is the
            // running turn, then an exact name, then a name prefix, all without regard to case.
            // "#0" or a number past the end gives null.
            who = (who ?? "").Trim().Replace('_', ' ');
            int n;
            if (who.StartsWith("#") && int.TryParse(who.Substring(1), out n))
            {
                return n >= 1 && n <= Order.Count ? Order[n - 1] : null;
            }
            if (who == "" || who.Equals("current", StringComparison.OrdinalIgnoreCase))
            {
                return Current;
            }
            return Order.FirstOrDefault(e => e.Name.Equals(who, StringComparison.OrdinalIgnoreCase))
                ?? Order.FirstOrDefault(e => e.Name.StartsWith(who, StringComparison.OrdinalIgnoreCase));
        }

        public static string ListText()
        {
            if (!Active)
            {
                return "No fight running.";
            }
            StringBuilder s = new StringBuilder();
            // The header names the fight, its phase or round, and the pause and free-roam states.
            // The second line gives the timers.
            s.Append("Fight in ").Append(RealmName()).Append(Phase == 1 ? " - rolling initiative" : " - round " + Round).Append(Paused ? " (paused)" : "").Append(FreeRoam ? " (free roam)" : "").Append('\n');
            s.Append("Turn timer: ").Append(Timer > 0f ? S(Timer) + " s" : "off").Append(", creature turns: ").Append(S(MonsterTimer)).Append(" s");
            if (Remaining > 0f)
            {
                s.Append(", left now: ").Append(Mathf.CeilToInt(Remaining)).Append(" s");
            }
            s.Append('\n');
            for (int i = 0; i < Order.Count; i++)
            {
                Entry e = Order[i];
                // Each row has a '>' on the running turn, the number Find accepts, the initiative,
                // the name and its flags. The skip and pending marks come from sets that are never
                // packed, so they appear only on the server.
                s.Append(i == Index && Phase == 2 ? " > " : "   ").Append('#').Append(i + 1).Append(' ').Append(e.Init.ToString().PadLeft(2)).Append("  ").Append(e.Name).Append(e.IsPlayer ? " (player)" : e.Ally ? " (companion)" : "").Append(e.Gone ? " - out" : "").Append(e.Surprised && Round <= 1 ? " - surprised" : "").Append(s_skipNext.Contains(e.Key) ? " - loses next turn" : "").Append(s_pendingInit.TryGetValue(e.Key, out int pend) ? " - rerolled " + pend + " (from next round)" : "").Append('\n');
            }
            if (DmOut.Count > 0)
            {
                s.Append("Not in the order (DM): ").Append(string.Join(", ", DmOut)).Append('\n');
            }
            return s.ToString().TrimEnd();
        }

        // --- Creature discovery -----------------------------------------------------

        // Hostile creatures physically inside the realm box.
        // One way of saying which creatures belong to a fight: the realm's own box, or a circle out in the world around the players who want the fight.
        public static string CreatureList(FefRealmBuild.Instance inst, bool markSurprise)
        {
            // The realm form: an instance's own Contains test defines which positions are inside.
            return CreatureList(p => inst.Contains(p, 1.15f), markSurprise);
        }

        public static string CreatureList(Func<Vector3, bool> inside, bool markSurprise)
        {
            // The players inside are gathered first, because every creature is checked against
            // them.
            List<Player> players = Player.GetAllPlayers().Where(p => p != null && !p.IsDead() && inside(p.transform.position)).ToList();
            float radius = EncounterRadius != null ? EncounterRadius.Value : 40f;
            List<string> parts = new List<string>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Fightable(c) || !inside(c.transform.position))
                {
                    continue;
                }
                // A creature joins only within EncounterRadius of a living player inside the
                // bounds. With no such player the list is empty.
                if (!players.Any(p => Vector3.Distance(p.transform.position, c.transform.position) <= radius))
                {
                    continue;
                }
                // Hostility is judged against the first listed player only.
                if (players.Count > 0 && !BaseAI.IsEnemy(c, players[0]))
                {
                    continue; // neutral creatures (dvergr, trolls) are no fight
                }
                BaseAI ai = c.GetComponent<BaseAI>();
                // With markSurprise, a creature whose AI isn't alerted yet joins surprised and
                // loses round 1, unless it joins after round 1 (see ServerJoinCreatures).
                bool surprised = markSurprise && ai != null && !ai.IsAlerted();
                // Row: zdoid~name~initiative bonus~prefab~surprised, with name and prefab cleaned.
                // The bonus sits in the field ServerJoinCreatures reads as Dex.
                parts.Add(c.GetZDOID() + "~" + Clean(FefCreatures.Of(c)?.Name ?? FefFreeze.Name(c)) + "~" + FefSpeeds.InitiativeBonus(c) + "~" + Clean(FefCreatures.PrefabOf(c)) + "~" + (surprised ? 1 : 0));
            }
            return string.Join(";", parts);
        }

        // --- Client loop --------------------------------------------------------------

        private static int s_seenTurn = -1;
        /// <summary>
        /// The last reroll serial this machine acted on.
        /// </summary>
        private static int s_rerollSeen = -1;
        /// <summary>
        /// Time of the last done or leave sent from here. done is held back within 0.5 s of it and
        /// leave within 2 s, so one end isn't sent twice.
        /// </summary>
        private static float s_doneSent = -10f;
        /// <summary>
        /// When an automatic end is due, or -1 when none is pending.
        /// </summary>
        private static float s_autoEndAt = -1f;
        /// <summary>
        /// When a downed player's turn passes on its own, or -1.
        /// </summary>
        private static float s_downedEndAt = -1f;
        /// <summary>
        /// The creature whose turn this machine is running. A different id makes CreatureTurn start
        /// that turn afresh.
        /// </summary>
        private static ZDOID s_watch = ZDOID.None;
        public static string LastCreatureTurn = "";

        private static void OnStartedLocal()
        {
            // Resets this machine's per-fight flags once, when an active state first appears.
            s_seenTurn = -1;
            ReactionUsed = false;
            LocalDodging = false;
            s_rolled = false;
            s_rated = false;
            s_rerollSeen = RerollSerial; // a reroll from before this fight is not for it
            FefCombatPlus.ResetFight();
            FefCombatLog.FightStarted(RealmName());
            Player me2 = Player.m_localPlayer;
            // Only a player standing inside the fight rolls now. One who walks in later rolls from
            // ClientTick.
            if (me2 != null && InFight(me2.transform.position))
            {
                FefLegendaryHud.Banner("Roll for Initiative!", "Turn-based fight in " + RealmName());
                RollMine();
            }
        }

        public static void RollMine()
        {
            // s_rolled prevents a second roll in the same fight. It is cleared when the fight ends
            // or the player leaves it, so walking back in rolls again, and the server then
            // replaces the Gone entry.
            Player me = Player.m_localPlayer;
            if (me == null || s_rolled)
            {
                return;
            }
            // The DM's own initiative never enters the order either way (DmOut
            // is per fight, so this catches a DM who came along after it began).
            if (DmOut.Contains(me.GetPlayerName()))
            {
                return;
            }
            s_rolled = true;
            int bonus = FefSpeeds.InitiativeBonus(me);
            int other;
            int die = FifthEdCombat.RollD20(0, out other);
            int total = die + bonus;
            FefDiceLog.Add("Initiative: d20 " + die + FifthEd.Signed(bonus) + " = " + total);
            me.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Initiative " + total + " (d20 " + die + FifthEd.Signed(bonus) + ")"));
            // The total is d20 plus the bonus, and the Dex modifier travels separately as the
            // tie-break. Example: a 14 with bonus +3 and Dex +2 sends "pjoin|Ana_Lee|17|2".
            Send("pjoin|" + Clean(me.GetPlayerName()) + "|" + total + "|" + FifthEd.Mod(me, Abil.DEX));
        }

        // Set once this machine has rolled for the current fight.
        private static bool s_rolled;
        /// <summary>
        /// What ClientTick saw on the previous frame, so a start and an end are each handled once.
        /// </summary>
        private static bool s_wasActive;
        // The fight's rating is logged once per fight.
        private static bool s_rated;
        /// <summary>
        /// The last round seen while turns ran, so the end-of-fight log can report it after Unpack
        /// has already reset Round.
        /// </summary>
        private static int s_lastRound;

        private static void OnEndedLocal()
        {
            // Stops any creature driving here, so DriveTurn falls back to the normal AI.
            DriveChar = null;
            s_tgt = null;
            s_localEnd = Time.time;
            FefCombatLog.FightEnded(s_lastRound);
            FefCombatPlus.ResetFight();
            FefTbAllies.FightEnded();
            FefTurnBudget.Local = null;
            // Per-turn creature budgets are dropped, but those in HandCreatures stay.
            foreach (ZDOID id in FefTurnBudget.Creatures.Keys.Where(k => !FefTurnBudget.HandCreatures.ContainsKey(k)).ToList())
            {
                FefTurnBudget.Creatures.Remove(id);
            }
            ReactionUsed = false;
            LocalDodging = false;
            s_rolled = false;
            s_seenTurn = -1;
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                me.Message(MessageHud.MessageType.Center, FefLoc.L("The fight is over"));
            }
        }

        public static void ClientTick(float dt)
        {
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            // Catch fight transitions first - including while we stand outside
            // one (everyone left the realm during the rolls, or logged in there
            // later): the next fight must get its chance to start, and nothing
            // below may block that on any machine.
            if (Active && !s_wasActive)
            {
                // The transition checks come before anything that might return early, so a start
                // or end is never missed.
                s_wasActive = true;
                OnStartedLocal();
            }
            else if (!Active && s_wasActive)
            {
                s_wasActive = false;
                OnEndedLocal();
            }
            if (!Active)
            {
                s_autoEndAt = -1f;
                return;
            }
            bool inside = InFight(me.transform.position);
            // A player inside who hasn't rolled and isn't in the order rolls now, which is how
            // late arrivals join mid-fight.
            if (inside && !s_rolled && !IAmCombatant)
            {
                RollMine();
            }
            // Each new reroll serial is looked at once. Only a combatant named in cleaned form, or
            // covered by "*", answers.
            if (RerollSerial != s_rerollSeen)
            {
                s_rerollSeen = RerollSerial;
                if (IAmCombatant && (RerollWho.Contains("*") || RerollWho.Contains(Clean(me.GetPlayerName()))))
                {
                    RerollMine(me);
                }
            }
            // A combatant outside the fight during turns asks to leave, at most every 2 s, until
            // the server marks them Gone. s_rolled is cleared so coming back rolls in again.
            if (!inside && IAmCombatant && Phase == 2 && Time.time - s_doneSent > 2f)
            {
                s_doneSent = Time.time;
                Send("leave|" + Clean(me.GetPlayerName()));
                s_rolled = false;
            }
            // Clients count down between packs so the display moves. The next pack replaces it
            // with the server's value.
            if (Remaining > 0f && !Paused && !IsServer)
            {
                Remaining = Mathf.Max(0f, Remaining - dt); // server counts, clients mirror
            }
            // Turn changes are seen through TurnId, so OnTurnStart runs once per id.
            if (Phase == 2 && TurnId != s_seenTurn)
            {
                s_seenTurn = TurnId;
                OnTurnStart(me);
            }
            if (Phase == 2)
            {
                s_lastRound = Round;
            }
            // The fight's rating is logged once per fight, the first time this player is inside
            // while turns run.
            if (Phase == 2 && !s_rated && inside)
            {
                s_rated = true;
                try
                {
                    FefCombatLog.Local("head", "This fight looks " + FefCombatPlus.RateFight(me.transform.position, true));
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("fef combat rating: " + ex.Message);
                }
            }

            if (Phase != 2)
            {
                return;
            }
            Entry cur = Current;
            if (cur == null)
            {
                return;
            }
            if (!cur.IsPlayer && inside && FefFreeze.LocalHeld)
            {
                HeldOnCreatureTurn = true;
            }
            // A new grant serial means the DM gave the current turn something, and it is applied
            // once here.
            if (GrantSerial != s_grantApplied)
            {
                s_grantApplied = GrantSerial;
                ApplyGrant(cur);
            }
            // A downed player's turn passes once the death save has been shown.
            if (MyTurn && !Paused && s_downedEndAt > 0f && Time.time >= s_downedEndAt)
            {
                s_downedEndAt = -1f;
                if (FifthEdDowned.IsDowned(me) || me.IsDead())
                {
                    EndMyTurn("downed");
                }
            }
            // Auto end: once the budget is fully spent, with no swing under way and none of our
            // projectiles in the air, the turn ends 1.2 s later. Anything that changes this back,
            // such as a grant or a new swing, cancels the pending end.
            if (MyTurn && !Paused)
            {
                if (FefTurnBudget.Local == null)
                {
                    FefTurnBudget.Local = FefTurnBudget.NewFor(me);
                }
                FefBudget b = FefTurnBudget.Local;
                if (AutoEndTurn != null && AutoEndTurn.Value && b.Spent && !me.InAttack() && !OwnProjectilesFlying(me))
                {
                    if (s_autoEndAt < 0f)
                    {
                        s_autoEndAt = Time.time + 1.2f; // a sword hits at the end of its swing
                    }
                    else if (Time.time >= s_autoEndAt)
                    {
                        EndMyTurn("auto");
                    }
                }
                else
                {
                    s_autoEndAt = -1f;
                }
            }
            else
            {
                s_autoEndAt = -1f;
            }

            // A creature's turn: the machine that owns its instance runs it.
            ZDOID id;
            // A creature turn is driven only on the machine that owns the creature's network view.
            // Elsewhere DriveChar stays null, and a note is logged at most every 3 s.
            if (!cur.IsPlayer && !Paused && FefFreeze.TryId(cur.Key.Substring(2), out id))
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner())
                {
                    CreatureTurn(c, id, dt);
                }
                else
                {
                    DriveChar = null;
                    if (s_watch != id && Time.time - s_noOwnerLog > 3f)
                    {
                        s_noOwnerLog = Time.time;
                        Jotunn.Logger.LogInfo("fef combat: " + cur.Name + "'s turn, not run here (" + (c == null ? "not loaded" : "owned elsewhere") + ")");
                    }
                }
            }
            else
            {
                DriveChar = null;
            }
        }

        /// <summary>
        /// Spaces out the "not run here" log line.
        /// </summary>
        private static float s_noOwnerLog;

        private static void OnTurnStart(Player me)
        {
            FefCombatAudit.TurnStart();
            // Every turn change clears the per-turn state of the previous turn before anything
            // else reads it.
            FefTurnBudget.Local = null; // rebuilt for our own turn below, or lazily
            // Creature budgets are per turn; hand-stocked ones stay.
            foreach (ZDOID id in FefTurnBudget.Creatures.Keys.Where(k => !FefTurnBudget.HandCreatures.ContainsKey(k)).ToList())
            { FefTurnBudget.Creatures.Remove(id); }
            s_watch = ZDOID.None;
            s_idle = 0f;
            s_turnStart = Time.time;
            s_lastAttack = 0f;
            s_autoEndAt = -1f;
            DriveChar = null;
            s_tgt = null;
            s_downedEndAt = -1f;
            FefTbAllies.Reset();
            Entry cur = Current;
            if (cur == null)
            {
                return;
            }
            if (InFight(me.transform.position)) // the flow shows the turns of the fight we stand in
            {
                FefCombatLog.Local("turn", "Round " + Round + ": " + cur.Name + "'s turn");
            }
            if (MyTurn)
            {
                FefCombatPlus.LocalReady = false; // a new turn: ask again before the next big action
            }
            FefDmControl.Reset();
            // The first living entry's turn marks a new round for bosses: their legendary actions
            // refill and a lair action may run, from round 2 on.
            if (Index == FirstLiving() && Round > 1)
            {
                LegendaryEvent(null, true);
            }
            if (MyTurn)
            {
                FefRoundClock.OwnTurnStarts(me, TurnId);
                FefTurnBudget.Local = FefTurnBudget.NewFor(me);
                ReactionUsed = false;
                LocalDodging = false;
                if (RefillStamina == null || RefillStamina.Value) // stamina is full at the start of your turn
                {
                    // Fills stamina to the maximum at the start of the player's own turn, unless
                    // the setting is turned off.
                    me.AddStamina(me.GetMaxStamina());
                }
                me.Message(MessageHud.MessageType.Center, FefLoc.L("Your turn!"));
                FefDiceLog.Add("Round " + Round + ": your turn (" + FefTurnBudget.Local + ").");
                FefBudgetRing.Ensure(me);
                // A downed player rolls a death save instead of standing up. If still down after
                // it, the turn ends by itself 1.8 s later, through ClientTick's downed check.
                FifthEdDowned d = me.GetComponent<FifthEdDowned>();
                if (d != null && d.Downed)
                {
                    // a downed character makes a death save at the start of their turn
                    string saveRes = d.TurnStartSave();
                    if (d.Downed)
                    {
                        s_downedEndAt = Time.time + 1.8f; // the save is read out - then the turn passes
                        me.Message(MessageHud.MessageType.Center, FefLoc.L("Your turn: " + saveRes + " - you're down, your turn passes"));
                    }
                }
                else
                {
                    StandUp(me, FefTurnBudget.Local);
                }
            }
            else if (InFight(me.transform.position))
            {
                me.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Round " + Round + ": " + cur.Name + "'s turn"));
            }
            // Feeds the diagnostic counters and resets the creature movement tracker for this
            // turn.
            if (!cur.IsPlayer)
            {
                CreatureTurnsSeen++;
                CreatureMovedThisTurn = 0f;
            }
        }

        private static void StandUp(Player me, FefBudget b)
        {
            // Only a prone player with a budget and a status-effect manager stands up. Otherwise
            // nothing changes.
            if (me == null || b == null || !FefCond.Has(me, Cond.Prone))
            {
                return;
            }
            SEMan se = me.GetSEMan();
            if (se == null)
            {
                return;
            }
            // All three prone-like effects are removed, so none of them outlasts the stand.
            se.RemoveStatusEffect(FefCond.HashOf(Cond.Prone), true);
            se.RemoveStatusEffect(FairyStatusEffects.Prone, true);
            se.RemoveStatusEffect(FefMonsterSE.Hash("Knocked"), true);
            // Half the speed, rounded down to whole 5-foot steps: speed 30 costs 15 ft, and speed
            // 25 costs 10 ft (12.5 rounded down). UsedFt is capped at the speed, so movement left
            // never goes below zero.
            float cost = Mathf.Floor(b.SpeedFt * 0.5f / 5f) * 5f; // 2014: standing up costs half your speed, in legal feet
            b.UsedFt = Mathf.Min(b.SpeedFt, b.UsedFt + cost);
            StoodUp++;
            StoodUpFt = cost;
            me.Message(MessageHud.MessageType.TopLeft, FefLoc.L("You stand up from prone (" + Mathf.RoundToInt(cost) + " ft of your movement)"));
            FefCombatLog.Local("act", me.GetPlayerName() + " stands up from prone (half their movement)");
        }

        /// <summary>
        /// Index of the first entry not Gone, or 0 when everyone is gone.
        /// </summary>
        private static int FirstLiving()
        {
            for (int i = 0; i < Order.Count; i++)
            {
                if (!Order[i].Gone)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// The creature whose turn this machine drives. DriveTurn acts only for it, and it is
        /// cleared whenever the turn ends or isn't this machine's to run.
        /// </summary>
        public static Character DriveChar;
        private static Character s_tgt;
        /// <summary>
        /// s_swingReadyAt spaces the swings apart. s_weaponPick limits weapon choice to once every
        /// 0.5 s. s_busySent limits busy requests to one a second.
        /// </summary>
        private static float s_swingReadyAt;
        private static float s_weaponPick;
        private static float s_busySent;
        /// <summary>
        /// s_retreatTo and s_retreatUntil hold an archer's step back, which lasts 2.5 s at most,
        /// and s_retreated allows one step per turn.
        /// </summary>
        private static float s_retreatUntil;
        private static Vector3? s_retreatTo;
        private static bool s_retreated;
        /// <summary>
        /// s_turnStart, s_idle, s_lastAttack and s_lastPos feed CreatureTurn's end-of-turn checks.
        /// s_failSince marks when swings began failing to start, or -1 when none have failed.
        /// </summary>
        private static float s_turnStart;
        private static float s_idle;
        private static float s_lastAttack;
        private static Vector3 s_lastPos;
        private static float s_failSince = -1f;

        // --- Diagnostics (fef debug / fef combat debug) -----------------------------

        public static int CreatureSwingsThisTurn;
        public static int CreatureDashes;
        public static string LastTargetPick = "";

        private static void CreatureTurn(Character c, ZDOID id, float dt)
        {
            // A companion's turn goes to FefTbAllies when the creature has a hireling component,
            // and its budget is made once per turn.
            if (CurrentIsAlly)
            {
                FefHireling fh = c.GetComponent<FefHireling>();
                if (fh != null)
                {
                    if (s_watch != id)
                    {
                        s_watch = id;
                        s_turnStart = Time.time;
                        CreatureSwingsThisTurn = 0;
                        FefTurnBudget.Creatures[id] = FefTurnBudget.NewFor(c);
                        FefTbAllies.Begin(fh);
                    }
                    FefTbAllies.Tick(fh, dt);
                    return;
                }
            }
            // The first frame of a creature's turn resets the per-turn trackers, gives it a fresh
            // budget, picks a target and points its AI at it. It then returns, so driving starts
            // on the next frame.
            if (s_watch != id)
            {
                s_watch = id;
                s_idle = 0f;
                s_turnStart = Time.time;
                s_lastPos = c.transform.position;
                s_lastAttack = 0f;
                s_tgt = null;
                s_swingReadyAt = Time.time + 0.2f;
                s_failSince = -1f;
                s_weaponPick = 0f;
                CreatureSwingsThisTurn = 0;
                s_retreatTo = null;
                s_retreated = false;
                FefTurnBudget.Creatures[id] = FefTurnBudget.NewFor(c);
                LastCreatureTurn = c.m_name + ": started (" + FefTurnBudget.Creatures[id] + ", held " + FefFreeze.IsHeld(c) + ")";
                Jotunn.Logger.LogInfo("fef combat: " + LastCreatureTurn);
                DriveChar = c;
                s_tgt = PickTarget(c, FefTurnBudget.Creatures[id], null);
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai != null && s_tgt != null)
                {
                    ai.m_targetCreature = s_tgt;
                    ai.m_targetStatic = null;
                    try { ai.SetAlerted(true); } catch { }
                }
                return;
            }
            DriveChar = c;
            // A budget that went missing in between, for example cleared by OnTurnStart, is
            // rebuilt fresh.
            FefBudget b = FefTurnBudget.Of(c);
            if (b == null)
            {
                FefTurnBudget.Creatures[id] = b = FefTurnBudget.NewFor(c);
            }
            bool attacking = c.InAttack();
            if (attacking)
            {
                s_lastAttack = Time.time;
            }
            float moved = (c.transform.position - s_lastPos).magnitude;
            s_lastPos = c.transform.position;
            // Idle time grows while the creature neither attacks nor moves 2 cm in a frame, and
            // resets to zero otherwise.
            s_idle = !attacking && moved < 0.02f ? s_idle + dt : 0f;
            float held = Time.time - s_turnStart;
            CreatureMovedThisTurn = Mathf.Max(CreatureMovedThisTurn, b.UsedFt);

            bool swings = c is Humanoid && c.GetComponent<MonsterAI>() != null; // only humanoid monsters with a MonsterAI swing weapons
            bool inReach = s_tgt != null && InReachOf(c, s_tgt);
            // A swing is possible with attacks left, a target, and either reach already or
            // movement left to close in.
            bool haveSwing = b.Attacks > 0 && s_tgt != null && (inReach || b.LeftFt > 0.05f);
            bool canClose = FefDmControl.Controlled;
            // A weapon-swinging creature that can't reach its target, has no movement left and is
            // 0.6 s into its turn takes the Dash action. Its action and attacks are spent and its
            // speed is added again, so it can close in but not attack.
            if (!canClose && !attacking && !inReach && s_tgt != null && b.Attacks > 0 && !b.AttackTaken && !b.Dashed && b.LeftFt <= 0.05f && held > 0.6f && swings)
            {
                b.Dashed = true;
                b.Actions = 0;
                b.Attacks = 0; // you Dashed instead of attacking (SRD action economy)
                int sp;
                b.SpeedFt += FefSpeeds.CreatureFeet(c, out sp);
                s_idle = 0f;
                CreatureDashes++;
                FefCombatLog.Local("dash", c.GetHoverName() + " takes the Dash action");
                return; // spend the Dash's movement before ending the turn
            }
            bool wantsMove = b.Dashed && b.LeftFt > 0.05f && s_tgt != null && !inReach && !c.IsDead();
            // End-of-turn checks, first match wins: dead; DM control, which never ends here; still
            // dashing toward the target, up to 14 s; no attacks left and 0.7 s since the last; no
            // target after 1 s; no possible swing after 0.6 s; swings failing for 2 s; a
            // non-swinger idle 1.5 s after 3 s; or idle 3 s after 4 s while not attacking.
            bool done;
            if (c.IsDead())
            {
                done = true;
            }
            else if (canClose)
            {
                done = false; // control taken: the DM ends the turn
            }
            else if (wantsMove && held < 14f)
            {
                done = false; // cover the distance first
            }
            else if (b.Attacks == 0 && !attacking && Time.time - s_lastAttack > 0.7f)
            {
                done = true;
            }
            else if (s_tgt == null && !attacking && held > 1f)
            {
                done = true;
            }
            else if (!haveSwing && !attacking && held > 0.6f && Time.time - s_lastAttack > 0.7f)
            {
                done = true;
            }
            else if (s_failSince > 0f && Time.time - s_failSince > 2f && !attacking)
            {
                done = true; // swings that keep failing to start for 2 s end the turn
            }
            else if (!swings && held > 3f && s_idle > 1.5f)
            {
                done = true; // creatures with no weapon swing that stand idle: nothing more to wait for
            }
            else if (held > 4f && s_idle > 3f)
            {
                done = !attacking; // got stuck somewhere and does nothing
            }
            else
            {
                done = false;
            }
            // Near the end of a timed turn, under 2.5 s, with a swing possible or under way, ask
            // the server for 3 s more, at most once a second.
            if (!done && !canClose && Remaining >= 0f && Remaining < 2.5f && Time.time - s_busySent > 1f && (attacking || haveSwing))
            {
                // only while a swing is in reach (or in flight)
                s_busySent = Time.time;
                Send("busy|" + TurnId);
            }
            // The done goes out only when none of the creature's own projectiles is still flying,
            // and not within 0.5 s of the previous one. Effects tick and bosses react on this
            // machine first.
            if (done && !OwnProjectilesFlying(c) && Time.time - s_doneSent > 0.5f)
            {
                s_doneSent = Time.time;
                LastCreatureTurn = c.m_name + ": done after " + held.ToString("0.0") + " s, moved " + b.UsedFt.ToString("0") + " ft, swings " + CreatureSwingsThisTurn + ", attacks left " + b.Attacks + ", idle " + s_idle.ToString("0.0") + " s, target " + (s_tgt != null ? s_tgt.m_name : "none");
                Jotunn.Logger.LogInfo("fef combat: " + LastCreatureTurn);
                DriveChar = null;
                FefCombatAudit.TurnDone(c, "done");
                TickEffects(c);
                LegendaryEvent(c, false);
                Send("done|" + TurnId);
            }
        }

        // An AI turn that ends outside CreatureTurn's own decision.
        public static bool FinishCreatureTurn(Character c, string summary)
        {
            // Returns false when a done went out within the last 0.5 s, so two paths can't end one
            // turn twice.
            if (c == null || Time.time - s_doneSent < 0.5f)
            {
                return false;
            }
            s_doneSent = Time.time;
            LastCreatureTurn = c.m_name + ": " + summary;
            Jotunn.Logger.LogInfo("fef combat: " + LastCreatureTurn);
            DriveChar = null;
            FefCombatAudit.TurnDone(c, summary);
            TickEffects(c);
            LegendaryEvent(c, false);
            Send("done|" + TurnId);
            return true;
        }

        // An AI turn finishing on its own asks for more time when its turn
        // is nearly out, at most once a second.
        public static void AskMoreTime()
        {
            // Follows the same limits as CreatureTurn's busy request: under 2.5 s left, on a timed
            // turn, once a second.
            if (Remaining >= 0f && Remaining < 2.5f && Time.time - s_busySent > 1f)
            {
                s_busySent = Time.time;
                Send("busy|" + TurnId);
            }
        }

        // DM took control explicitly (fef combat control me): the turn still
        // needs its end, once, from here - no movement-based heuristics.
        public static void EndControlledTurn(Character c)
        {
            // Uses the same 0.5 s guard as the other end paths, so only one done leaves this
            // machine.
            if (c == null || Time.time - s_doneSent < 0.5f)
            {
                return;
            }
            s_doneSent = Time.time;
            FefBudget b = FefTurnBudget.Of(c);
            LastCreatureTurn = c.m_name + ": done (DM) after " + (Time.time - s_turnStart).ToString("0.0") + " s, moved " + (b != null ? b.UsedFt.ToString("0") : "?") + " ft, swings " + CreatureSwingsThisTurn;
            Jotunn.Logger.LogInfo("fef combat: " + LastCreatureTurn);
            DriveChar = null;
            FefCombatAudit.TurnDone(c, "DM ended it");
            TickEffects(c);
            LegendaryEvent(c, false);
            Send("done|" + TurnId);
        }

        // Best target inside the fight: a player or friendly creature, scored
        // by distance, reach, health and tactics.
        public static Character PickTarget(Character c, FefBudget b, Character current)
        {
            BaseAI ownai = c.GetComponent<BaseAI>();
            Humanoid h = c as Humanoid;
            ItemDrop.ItemData wpn = h != null ? h.GetCurrentWeapon() : null;
            // Reach is the weapon's AI attack range, at least 1.5 m, or 2.5 m with no weapon.
            // Without a budget the creature is assumed to have 9 m of movement.
            float swing = wpn != null ? Mathf.Max(1.5f, wpn.m_shared.m_aiAttackRange) : 2.5f;
            float can = b != null ? FefSpeeds.FtToM(b.LeftFt) : 9f;
            Character best = null;
            float bestScore = float.MaxValue;
            string bestWhy = "";
            FefTactic tac = FefTactics.Of(c);
            foreach (Character t in Character.GetAllCharacters())
            {
                if (t == null || t == c || t.IsDead() || !InFight(t.transform.position) || !BaseAI.IsEnemy(c, t))
                {
                    continue;
                }
                Player p = t as Player;
                if (p != null && DmOut.Contains(p.GetPlayerName()))
                {
                    continue; // the DM stepped out of the order
                }
                // Candidates are players and friendly creatures that are enemies of the chooser,
                // alive and inside the fight.
                if (t is Player || IsFriendly(t))
                {
                    float d = Vector3.Distance(c.transform.position, t.transform.position) - t.GetRadius();
                    bool inReach = d <= swing + can;
                    // Lower is better. Example: a target 4 m away at half health and in reach
                    // scores 4 + 2 = 6 before tactics, while one out of reach scores over 1000, so
                    // any reachable target wins. The previous target gets 6 taken off, and a
                    // downed player gets 500 added.
                    float score = d;
                    if (!inReach)
                    {
                        score += 1000f;
                    }
                    if (t == current)
                    {
                        score -= 6f; // keep one target per round between turns
                    }
                    score += t.GetHealthPercentage() * 4f;
                    if (p != null && FifthEdDowned.IsDowned(p))
                    {
                        score += 500f; // a downed character is picked last
                    }
                    score += FefTactics.Score(c, tac, t, d);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = t;
                        bestWhy = (inReach ? "in reach" : "nearest") + ", " + d.ToString("0.0") + " m";
                    }
                }
            }
            LastTargetPick = c.m_name + " [" + tac + "] -> " + (best != null ? best.m_name + " (" + bestWhy + ")" : "none");
            return best;
        }

        public static bool InReachOf(Character c, Character t)
        {
            // Stricter than PickTarget's reach: there is no 1.5 m floor and no movement added, and
            // the weapon's minimum range counts, so a target too close for the weapon is out of
            // reach.
            Humanoid h = c as Humanoid;
            ItemDrop.ItemData wpn = h != null ? h.GetCurrentWeapon() : null;
            float swing = wpn != null ? wpn.m_shared.m_aiAttackRange : 2.5f;
            float minr = wpn != null ? wpn.m_shared.m_aiAttackRangeMin : 0f;
            float d = Vector3.Distance(c.transform.position, t.transform.position) - t.GetRadius();
            // AttackRange measures from the swinger to the target's edge.
            return d < swing && d >= minr;
        }

        // Walks toward a point; true once it is there (or the move is done).
        public static bool Go(MonsterAI ai, float dt, Vector3 point, float dist)
        {
            // Arrival is judged on flat distance with at least 1 m of slack. Returns false while
            // the path is still being walked.
            if (Utils.DistanceXZ(point, ai.transform.position) <= Mathf.Max(dist, 1f))
            {
                ai.StopMoving();
                return true;
            }
            if (!ai.MoveTo(dt, point, dist, true))
            {
                return false;
            }
            return ai.MoveAndAvoid(dt, point, dist, true);
        }

        // The creature's turn, in place of its own AI update. Returns false
        // where the normal AI should run.
        public static bool DriveTurn(MonsterAI ai, float dt)
        {
            Character c = ai.m_character;
            Humanoid h = c as Humanoid;
            // Acts only for DriveChar when it is a humanoid, in a running unpaused fight, and has
            // a budget. Every other case returns false, and the normal AI update goes on.
            if (h == null || c != (Character)DriveChar || !Active || Paused || Phase != 2)
            {
                return false;
            }
            FefBudget b = FefTurnBudget.Of(c);
            if (b == null)
            {
                return false;
            }
            // A companion's own turn runs its own driver.
            if (CurrentIsAlly && !FefDmControl.Controlled && c.GetComponent<FefHireling>() != null)
            {
                return FefTbAllies.Drive(c.GetComponent<FefHireling>(), ai, b, dt);
            }
            // Clearing the structure target each frame keeps the AI on creatures during the turn.
            ai.m_targetStatic = null; // no wandering off after structures during a turn
            if (FefDmControl.Controlled)
            {
                // Under DM control, only the controlling machine drives. The creature stands still
                // on every other machine.
                if (FefDmControl.Mine)
                {
                    return FefDmControl.Drive(ai, c, b, dt);
                }
                ai.StopMoving(); // someone else's puppet: stands still while they act
                return true;
            }

            // Mid-swing nothing is changed, and a swing under way clears the failure clock.
            if (c.InAttack())
            {
                s_failSince = -1f;
                return true;
            }
            if (s_tgt == null || s_tgt.IsDead() || !InFight(s_tgt.transform.position))
            {
                s_tgt = PickTarget(c, b, null);
            }
            if (s_tgt == null)
            {
                ai.StopMoving();
                return true; // nobody to fight
            }
            ai.m_targetCreature = s_tgt;
            try { if (!ai.IsAlerted()) ai.SetAlerted(true); } catch { }
            // BaseAI.Attack stamps a per-humanoid cooldown on the swung item
            // (lastAttackTime): a creature with more attacks in its turn lifts
            // it so the checks allow a new swing at once. Own attack
            // animations still want a moment of their own in between, hence
            // the timer below.
            if (b.Attacks > 0)
            {
                foreach (ItemDrop.ItemData item in h.GetInventory().GetAllItems())
                {
                    if (item != null && item.IsWeapon())
                    {
                        item.m_lastAttackTime = -1000f;
                    }
                }
            }
            // Weapon choice is tried at most every 0.5 s, and an error inside it is swallowed.
            if (Time.time >= s_weaponPick)
            {
                s_weaponPick = Time.time + 0.5f;
                try
                {
                    h.EquipBestWeapon(s_tgt, null, null, null); // weighs reach, damage and cost for the current target
                }
                catch { }
            }
            ItemDrop.ItemData wpn = h.GetCurrentWeapon();
            // A creature with no weapon after the pick stands and waits for the end checks.
            if (wpn == null)
            {
                ai.StopMoving();
                return true;
            }
            // A retreating archer: let the step back happen.
            if (s_retreatTo != null)
            {
                if (b.LeftFt <= 0.05f || Time.time > s_retreatUntil || Go(ai, dt, s_retreatTo.Value, 0.5f))
                {
                    s_retreatTo = null;
                    ai.StopMoving();
                }
                else
                {
                    return true;
                }
            }
            // An archer steps back from a close enemy: before the first shot,
            // with movement left, once per turn.
            if (!s_retreated && b.Attacks > 0 && b.LeftFt > 10f && FefTactics.Of(c) == FefTactic.Archer)
            {
                Character close = null;
                float closeD = 4f;
                foreach (Character t in Character.GetAllCharacters())
                {
                    if (t == null || t == c || t.IsDead() || !BaseAI.IsEnemy(c, t) || !InFight(t.transform.position))
                    {
                        continue;
                    }
                    float d = Vector3.Distance(t.transform.position, c.transform.position);
                    if (d < closeD)
                    {
                        closeD = d;
                        close = t;
                    }
                }
                // The check is made once per turn whether anyone is close or not. Only an enemy
                // nearer than 4 m triggers the step.
                s_retreated = true;
                if (close != null)
                {
                    Vector3 away = c.transform.position - close.transform.position;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.01f)
                    {
                        away = -c.transform.forward;
                    }
                    // The step is half the remaining movement, at most 7 m, straight away from the
                    // closest enemy, or backwards when the two stand on the same spot.
                    float back = Mathf.Min(FefSpeeds.FtToM(b.LeftFt) * 0.5f, 7f);
                    s_retreatTo = c.transform.position + away.normalized * back;
                    s_retreatUntil = Time.time + 2.5f;
                    return true;
                }
            }
            // In reach with attacks left: stop, face the target, and swing once the target is
            // within the weapon's angle (at least 10 degrees) and 0.3 s have passed since the last
            // swing. A failed start sets the failure clock.
            if (b.Attacks > 0 && InReachOf(c, s_tgt))
            {
                ai.StopMoving();
                ai.LookAt(s_tgt.GetCenterPoint());
                float px = Mathf.Max(10f, wpn.m_shared.m_aiAttackMaxAngle);
                if (Time.time >= s_swingReadyAt && ai.IsLookingAt(s_tgt.transform.position, px, wpn.m_shared.m_aiInvertAngleCheck))
                {
                    if (ai.DoAttack(s_tgt, false))
                    {
                        s_swingReadyAt = Time.time + 0.3f;
                        s_failSince = -1f;
                        s_lastAttack = Time.time;
                        CreatureSwingsThisTurn++;
                    }
                    else if (s_failSince < 0f)
                    {
                        s_failSince = Time.time;
                    }
                }
                return true;
            }
            // Otherwise the creature closes in while movement is left. When movement runs out it
            // stands and faces the target.
            if (b.Attacks > 0 || b.Dashed)
            {
                if (b.LeftFt > 0.05f)
                {
                    Go(ai, dt, s_tgt.transform.position, 0f);
                    return true;
                }
            }
            ai.StopMoving();
            ai.LookAt(s_tgt.GetCenterPoint());
            return true;
        }

        // Arrow still in flight from this creature's own shot: ending the
        // turn would freeze it before the hit registers.
        public static bool OwnProjectilesFlying(Character c)
        {
            // Looks through the live projectile list for one owned by this character that hasn't
            // hit yet.
            foreach (Projectile pr in FefLive.Live<Projectile>(FefLive.Projectiles))
            {
                if (pr != null && pr.m_owner == c && !pr.m_didHit)
                {
                    return true;
                }
            }
            return false;
        }

        public static string EndMyTurn(string why)
        {
            Player me = Player.m_localPlayer;
            if (me == null || !Active)
            {
                return "No fight running.";
            }
            // A DM driving a creature ends that creature's turn with the same key or command.
            if (FefDmControl.Mine && DriveChar != null)
            {
                EndControlledTurn(DriveChar);
                return "The monster's turn ends.";
            }
            if (!MyTurn)
            {
                return "It isn't your turn.";
            }
            if (Time.time - s_doneSent < 0.5f)
            {
                return "Ending your turn..."; // the earlier send is still on its way - don't fire twice
            }
            s_doneSent = Time.time;
            s_autoEndAt = -1f;
            // Ticks effects and runs boss reactions before the done is sent, the same order the
            // creature paths use.
            FefCombatAudit.TurnDone(me, "ended (" + why + ")");
            TickEffects(me);
            LegendaryEvent(me, false);
            Send("done|" + TurnId);
            return "You end your turn.";
        }

        // Status effects move on by one round at the end of a character's
        // turn, on the machine that owns the character.
        public static void TickEffects(Character c)
        {
            try
            {
                SEMan se = c.GetSEMan();
                ZNetView nv = c.m_nview;
                // Only the owner of the character updates its effects, so each character's effects
                // move on exactly once per turn.
                if (se == null || nv == null || !nv.IsValid() || !nv.IsOwner())
                {
                    return;
                }
                // SeBypass is raised only around this forced 6 s update. The finally lowers it
                // even when the update throws.
                SeBypass = true;
                se.Update(nv.GetZDO(), 6f); // six seconds: one round
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("fef combat: effect tick: " + ex.Message);
            }
            finally
            {
                SeBypass = false;
            }
        }

        // Legendary bosses in the fight: at a round's start their actions are
        // refilled and a lair action may run; after someone else's turn a
        // boss may spend one legendary action.
        private static void LegendaryEvent(Character endedTurn, bool roundStart)
        {
            if (Paused)
            {
                return;
            }
            // ToArray copies the live list first, so actions that add or remove bosses can't
            // disturb the loop.
            foreach (FefLegendaryBoss b in FefLive.Live<FefLegendaryBoss>(FefLive.Bosses).ToArray())
            {
                try
                {
                    Character c = b.GetComponent<Character>();
                    if (c == null || c.IsDead() || c == endedTurn || !InFight(c.transform.position))
                    {
                        continue;
                    }
                    // Only the boss's owner runs its actions, so they happen once.
                    if (c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
                    {
                        continue;
                    }
                    // The boss's private fields and methods are reached by name through Harmony's
                    // Traverse. A failure there is caught per boss and logged below.
                    HarmonyLib.Traverse tb = HarmonyLib.Traverse.Create(b);
                    if (roundStart)
                    {
                        tb.Field("_actions").SetValue(3); // legendary actions: back to 3 per round
                        if (FefLegendaryPicks.DmPicks)
                        {
                            continue; // the DM picks the boss's actions
                        }
                        if (FefLegendary.LairActions == null || FefLegendary.LairActions.Value)
                        {
                            // Lair actions aim at players within 40 m. Legendary actions aim at
                            // players within 22 m, one whenever another character's turn ends,
                            // while the count lasts.
                            List<Player> at = tb.Method("PlayersNear", 40f).GetValue<List<Player>>();
                            if (at != null && at.Count > 0)
                            {
                                tb.Method("DoLairAction", at).GetValue();
                            }
                        }
                    }
                    else
                    {
                        int actions = tb.Field("_actions").GetValue<int>();
                        if (actions <= 0)
                        {
                            continue;
                        }
                        if (FefLegendaryPicks.DmPicks)
                        {
                            continue; // the DM picks the boss's actions
                        }
                        List<Player> players = tb.Method("PlayersNear", 22f).GetValue<List<Player>>();
                        if (players == null || players.Count == 0)
                        {
                            continue;
                        }
                        tb.Field("_actions").SetValue(actions - 1);
                        tb.Method("DoLegendaryAction", players).GetValue();
                    }
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("fef combat: legendary: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The last grant serial applied on this machine.
        /// </summary>
        private static int s_grantApplied;

        private static void ApplyGrant(Entry cur)
        {
            // The budget to change is ours on our turn, or else the creature's if this machine
            // keeps one for it. A reaction grant needs no budget.
            if (string.IsNullOrEmpty(Grant))
            {
                return;
            }
            FefBudget b = null;
            if (MyTurn)
            {
                b = FefTurnBudget.Local;
            }
            else
            {
                ZDOID id;
                if (!cur.IsPlayer && FefFreeze.TryId(cur.Key.Substring(2), out id))
                {
                    FefTurnBudget.Creatures.TryGetValue(id, out b);
                }
            }
            // A move grant carries its feet after the colon. Without them, 30 ft is added.
            string[] p = Grant.Split(':');
            if (p[0] == "reaction")
            {
                if (MyTurn)
                {
                    ReactionUsed = false;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L("The DM gives you your reaction back"));
                }
                return;
            }
            if (b == null)
            {
                return;
            }
            switch (p[0])
            {
                // An extra action clears AttackTaken, and a creature also gets a full Attack
                // action's attacks, at least one.
                case "action":
                    b.Actions++;
                    b.AttackTaken = false;
                    if (!cur.IsPlayer)
                    {
                        b.Attacks += Mathf.Max(1, b.AttacksMax); // an extra Attack action
                    }
                    break;
                case "bonus":
                    b.Bonus++;
                    b.BonusSwing = false;
                    break;
                case "move":
                    b.SpeedFt += p.Length > 1 ? F(p[1]) : 30f;
                    break;
                case "fresh":
                {
                    FefBudget f = cur.IsPlayer ? FefTurnBudget.NewFor(Player.m_localPlayer) : null;
                    if (f != null)
                    {
                        FefTurnBudget.Local = f;
                    }
                    ZDOID fid;
                    if (!cur.IsPlayer && FefFreeze.TryId(cur.Key.Substring(2), out fid) && ZNetScene.instance != null)
                    {
                        GameObject fgo = ZNetScene.instance.FindInstance(fid);
                        Character fc = fgo != null ? fgo.GetComponent<Character>() : null;
                        if (fc != null)
                        {
                            FefTurnBudget.Creatures[fid] = FefTurnBudget.NewFor(fc);
                        }
                    }
                    break;
                }
            }
            if (MyTurn)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L("The DM gives you more: " + FefTurnBudget.Local));
            }
        }

        public static void OnLocalSpent(string what)
        {
            LastEvent = what;
        }

        // --- Making a fight start by itself -----------------------------------------

        private static float s_nextTrigger;

        public static void OnAlerted(BaseAI ai)
        {
            // s_nextTrigger limits triggers to one every 1.5 s. StartFromHit and ScanStart set it
            // to zero to skip the wait.
            if (!On || ai == null || Time.time < s_nextTrigger)
            {
                return;
            }
            Character c = ai.m_character;
            if (!Fightable(c))
            {
                return;
            }
            // A creature already in the running order doesn't trigger anything again.
            if (Active && Order.Any(e => e.Key == "c:" + c.GetZDOID()))
            {
                return;
            }
            FefRealmBuild.Instance inst = FefRealm.InstanceAt(c.transform.position);
            if (inst != null)
            {
                if (Active && Realm != inst.Key)
                {
                    return; // another fight's creature: a visitor must not start a second fight over the first
                }
                List<Player> players = Player.GetAllPlayers().Where(p => p != null && !p.IsDead() && inst.Contains(p.transform.position, 1.15f)).ToList();
                if (players.Count == 0 || !players.Any(p => BaseAI.IsEnemy(c, p))) // neutral creatures (dvergr traders, trolls in camps) are no fight
                {
                    return;
                }
                s_nextTrigger = Time.time + 1.5f;
                // Inside a realm this is a start, or a join if this realm's fight is running. It
                // sends the realm's creatures, marked surprised only for a fresh start, plus
                // nearby companions.
                Send((Active ? "join|" : "start|") + inst.Key + "|" + WithCompanions(CreatureList(inst, !Active), p => inst.Contains(p, 1.15f)));
                return;
            }
            // Out in the world: everywhere mode only
            if (!EverywhereOn)
            {
                return;
            }
            // During an out-in-the-world fight a creature alerted inside it joins that fight; none starts a second one.
            if (Active)
            {
                // Only creatures inside the running area fight may join it.
                if (!IsArea || !InFight(c.transform.position))
                {
                    return;
                }
                s_nextTrigger = Time.time + 1.5f;
                Send("join|" + Realm + "|" + WithCompanions(CreatureList(InFight, false), InFight));
                return;
            }
            float radius = EncounterRadius != null ? EncounterRadius.Value : 40f;
            // Takes the nearest living hostile player within the radius who isn't inside any
            // realm. The fight's centre is halfway between that player and the creature: a player
            // at (0,0,0) and a creature at (10,0,4) give (5,0,2).
            Player first = Player.GetAllPlayers().Where(p => p != null && !p.IsDead() && FefRealm.InstanceAt(p.transform.position) == null
                && Vector3.Distance(p.transform.position, c.transform.position) <= radius && BaseAI.IsEnemy(c, p)).OrderBy(p => Vector3.Distance(p.transform.position, c.transform.position)).FirstOrDefault();
            if (first == null)
            {
                return; // no hostile player near: no fight
            }
            Vector3 center = (first.transform.position + c.transform.position) / 2f;
            s_nextTrigger = Time.time + 1.5f;
            Send("start|" + AreaKey(center) + "|" + WithCompanions(CreatureList(p => InArea(center, p), true), p => InArea(center, p)));
        }

        // A hit between a creature and someone starts a fight the same way an
        // alert does (OnAlerted), with no wait between triggers.
        public static void StartFromHit(Character creature, Character other)
        {
            // No hit starts a second fight, and only creatures that could be in one count.
            if (!On || Active || creature == null || !Fightable(creature))
            {
                return;
            }
            if (FairySelfTest.Running && !HitStartInTests)
            {
                return; // a self-test's own units must not start a fight its harness never asked for
            }
            MonsterAI ai = creature.GetComponent<MonsterAI>();
            if (ai == null)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead())
            {
                return;
            }
            // Out in the world, only everywhere mode starts fights.
            if (FefRealm.InstanceAt(creature.transform.position) == null && !EverywhereOn)
            {
                return;
            }
            // Uses this machine's end time with 6.5 s of grace, a little longer than the server's
            // 6 s.
            if (Time.time - s_localEnd < 6.5f)
            {
                return; // the fight just ended: its own creatures may still be finishing their hits on us
            }
            s_nextTrigger = 0f; // a real hit, not a poll period: nothing to wait out
            HitStarts++;
            LastHitStart = creature.m_name + " and " + (other != null ? other.m_name : "?");
            Jotunn.Logger.LogInfo("fef combat: a hit starts the fight (" + LastHitStart + ")");
            OnAlerted(ai);
        }

        private static float s_nextStartScan;
        public static int HitStarts;
        public static bool HitStartInTests; // self-tests that want hits to start fights
        public static string LastHitStart = "";
        public static string ScanWhy = ""; // why the last scan found no fight to start (fef combat trigger)
        private static float s_localEnd = -100f;

        public static void ScanStart()
        {
            // Runs at most once a second. ScanWhy records why nothing started, for the trigger
            // command.
            if (!On || Active || Time.time < s_nextStartScan)
            {
                return;
            }
            s_nextStartScan = Time.time + 1f;
            if (Time.time - s_localEnd < 6.5f)
            {
                ScanWhy = "just ended"; // its creatures may still be finishing their hits
                return;
            }
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead())
            {
                return;
            }
            if (FefRealm.InstanceAt(me.transform.position) == null && !EverywhereOn)
            {
                ScanWhy = "not in a realm";
                return; // realms mode only watches Realm Forge places
            }
            // Only alerted, fightable creatures within EncounterRadius of us are considered.
            float radius = EncounterRadius != null ? EncounterRadius.Value : 20f;
            System.Text.StringBuilder why = new System.Text.StringBuilder();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player)
                {
                    continue;
                }
                float d = Vector3.Distance(c.transform.position, me.transform.position);
                if (d > radius)
                {
                    continue; // only creatures near us
                }
                if (!Fightable(c))
                {
                    why.Append(c.name).Append(":not fightable ");
                    continue;
                }
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null || !ai.IsAlerted())
                {
                    why.Append(c.name).Append(":calm ");
                    continue;
                }
                Character target = null;
                try { target = ai.GetTargetCreature(); }
                catch { }
                // A creature counts as hunting when it targets a player, or a friendly within the
                // radius of us. An alerted creature within 8 m counts anyway.
                bool after = target is Player || (target != null && IsFriendly(target) && Vector3.Distance(target.transform.position, me.transform.position) <= radius);
                if (!after && d > 8f)
                {
                    why.Append(c.name).Append(":not hunting ");
                    continue; // alerted but not by us: not ours to start a fight over
                }
                // Neutral creatures (dvergr, trolls) are not enemies: no fight about them.
                if (!BaseAI.IsEnemy(c, me))
                {
                    why.Append(c.name).Append(":not enemy ");
                    continue;
                }
                ScanWhy = "start: " + c.name + " at " + d.ToString("0.0") + " m";
                s_nextTrigger = 0f;
                OnAlerted(ai);
                return;
            }
            ScanWhy = why.Length > 0 ? why.ToString() : "nobody near";
        }

        private static float s_nextScan;

        public static void ScanJoin()
        {
            // Runs every 2 s during turns, only for a player inside the fight.
            if (!Active || Phase != 2 || Time.time < s_nextScan)
            {
                return;
            }
            s_nextScan = Time.time + 2f;
            Player me = Player.m_localPlayer;
            if (me == null || !InFight(me.transform.position))
            {
                return;
            }
            string creatures = WithCompanions(CreatureList(InFight, false), InFight);
            if (string.IsNullOrEmpty(creatures))
            {
                return;
            }
            // Rows for creatures already in the order are dropped here. The server would skip them
            // anyway.
            List<string> fresh = creatures.Split(';').Where(t => !Order.Any(e => e.Key == "c:" + t.Split('~')[0])).ToList();
            if (fresh.Count > 0)
            {
                Send("join|" + Realm + "|" + string.Join(";", fresh)); // ZDOID~name~dex~prefab~surprised
            }
        }

        // --- Chat commands ----------------------------------------------------------

        public static void Commands()
        {
            // The first half of combat start runs on the DM's machine, where the creatures are
            // loaded. It sends the key and creature rows to the server half, with "-" standing for
            // an empty list so the argument isn't lost.
            FefCmd start = FefAdmin.Add("combat start", "Start a turn-based fight where you stand - the realm, or out in the world the area around you (the hostile creatures near the players join).", true);
            start.Local = a =>
            {
                Player me = Player.m_localPlayer;
                if (me == null)
                {
                    FefAdmin.Out("fef: no character loaded.");
                    return;
                }
                FefRealmBuild.Instance inst = FefRealm.InstanceAt(me.transform.position);
                Vector3 center = me.transform.position;
                string key = inst != null ? inst.Key : AreaKey(center);
                string creatures = inst != null
                    ? WithCompanions(CreatureList(inst, true), p => inst.Contains(p, 1.15f))
                    : WithCompanions(CreatureList(p => InArea(center, p), true), p => InArea(center, p));
                FefAdmin.ServerLocal(start, new[] { key, string.IsNullOrEmpty(creatures) ? "-" : creatures });
            };
            start.Server = a =>
            {
                // Arguments are split again on spaces. Creature rows contain no spaces because
                // Clean turned them into underscores.
                string[] t = string.Join(" ", a).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length < 1)
                {
                    return "fef: no realm given.";
                }
                if (Active)
                {
                    return "A fight is already running (" + RealmName() + "). fef combat end first.";
                }
                string msg = ServerStart(t[0], t.Length > 1 && t[1] != "-" ? t[1] : "", 0L, true);
                if (Order.Count == 0)
                {
                    msg += " No hostile creatures near the players yet - they join when they notice someone (or fef combat add target).";
                }
                return msg;
            };
            Srv("combat end", "End the turn-based fight (everyone moves freely again).", a => ServerEnd("Ended by the DM."));
            FefCmd mode = FefAdmin.With(FefAdmin.Add("combat mode", "Which fights are turn-based: off, realms (Realm Forge places only) or everywhere.", true), FefArg.Text, "off|realms|everywhere", false);
            mode.Local = a => FefAdmin.ServerLocal(mode, a);
            mode.Server = a =>
            {
                string word = (a.Length > 0 ? a[0] ?? "" : "").Trim().ToLowerInvariant();
                if (word == "")
                {
                    return "Turn-based fights: " + ModeName + ". (fef combat mode off|realms|everywhere)";
                }
                // "on" is read as realms, and "all" or "world" as everywhere.
                if (word == "on") word = "realms";
                if (word == "all" || word == "world") word = "everywhere";
                if (word != "off" && word != "realms" && word != "everywhere")
                {
                    return "fef: combat mode off, realms or everywhere.";
                }
                // Both values are set, saved, then sent by config key to every peer, so the new
                // mode reaches other machines at once.
                if (Enabled != null) Enabled.Value = word != "off";
                if (Everywhere != null) Everywhere.Value = word == "everywhere";
                try { FairyRacePlugin.Instance?.Config?.Save(); } catch { }
                // Tell the other machines now, so 'fef combat mode everywhere'
                // takes effect everywhere.
                if (ZRoutedRpc.instance != null && ZNet.instance != null)
                {
                    foreach (ConfigEntryBase e in new ConfigEntryBase[] { Enabled, Everywhere })
                    {
                        if (e != null)
                        {
                            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "FEF_AdminCfg", FefAdmin.KeyOf(e), e.GetSerializedValue());
                        }
                    }
                }
                return "Turn-based fights: " + (word == "off" ? "off (the DM can still start one with fef combat start)." : word == "realms" ? "in Realm Forge places." : "everywhere - every fight in the world.");
            };
            // Pause and resume only flip the flag and broadcast it. The turn, order and timer are
            // kept as they are.
            Srv("combat pause", "Pause the fight: nobody moves, the timer stops.", a => { if (!Active) return "No fight running."; Paused = true; Broadcast(); return "Paused."; });
            Srv("combat resume", "Resume a paused fight.", a => { if (!Active) return "No fight running."; Paused = false; Broadcast(); return "Resumed."; });
            
            Srv("combat next", "End the current turn and go to the next one.", a => ServerNext("The DM moves on. "));
            
            Srv("combat prev", "Go back to the previous turn.", a => ServerPrev());
            FefAdmin.Add("combat list", "The initiative order (and #numbers for the other commands).", false).Local = a => FefAdmin.Out(ListText());
            FefCmd timer = FefAdmin.With(FefAdmin.Add("combat timer", "Seconds a player has per turn, or off (no timer).", true), FefArg.Text, "seconds|off", true);
            timer.Local = a => FefAdmin.ServerLocal(timer, a);
            timer.Server = a =>
            {
                string w = (a[0] ?? "").ToLowerInvariant();
                // "off" or "0" turns the timer off. Anything else is clamped to 5 to 3600 s, and
                // an unreadable number reads as 0, which clamps to 5.
                Timer = w == "off" || w == "0" ? 0f : Mathf.Clamp(F(w), 5f, 3600f);
                if (Active)
                {
                    Entry cur = Current;
                    if (cur != null && cur.IsPlayer)
                    {
                        // A player turn already running restarts on the new length. A creature
                        // turn keeps its time.
                        Remaining = Timer > 0f ? Timer : -1f;
                    }
                    Broadcast();
                }
                if (TurnSeconds != null)
                {
                    TurnSeconds.Value = Timer;
                }
                return "Player turn timer: " + (Timer > 0f ? S(Timer) + " s." : "off.");
            };
            FefCmd mtimer = FefAdmin.With(FefAdmin.Add("combat monstertimer", "Longest a creature's turn may take, in seconds.", true), FefArg.Text, "seconds", true);
            mtimer.Local = a => FefAdmin.ServerLocal(mtimer, a);
            mtimer.Server = a =>
            {
                // Clamped to 2 to 120 s. It takes effect from the next creature turn.
                MonsterTimer = Mathf.Clamp(F(a[0]), 2f, 120f);
                if (MonsterTurnSeconds != null)
                {
                    MonsterTurnSeconds.Value = MonsterTimer;
                }
                if (Active)
                {
                    Broadcast();
                }
                return "Creature turns: up to " + S(MonsterTimer) + " s.";
            };
            FefCmd add = FefAdmin.With(FefAdmin.Add("combat addtime", "More seconds for the current turn (also starts a timer if there was none).", true), FefArg.Text, "seconds", true);
            add.Local = a => FefAdmin.ServerLocal(add, a);
            add.Server = a =>
            {
                if (!Active)
                {
                    return "No fight running.";
                }
                // A turn with no timer (-1) starts from 0, so addtime 30 leaves 30 s.
                Remaining = Mathf.Max(0f, Remaining) + Mathf.Clamp(F(a[0]), 1f, 3600f);
                Broadcast();
                return Mathf.CeilToInt(Remaining) + " s left on this turn.";
            };
            WhoCmd("combat skip", "Skip someone's turn (theirs now: next; later: they lose their next turn). No name: the current turn.", (e, rest) =>
            {
                // Skipping the current entry passes the turn at once. A later entry is marked to
                // lose its next turn instead.
                if (e == Current)
                {
                    return ServerNext(e.Name + " is skipped. ");
                }
                if (e.Gone)
                {
                    return e.Name + " is out of the fight.";
                }
                s_skipNext.Add(e.Key);
                Broadcast();
                return e.Name + " loses their next turn.";
            }, true);
            WhoCmd("combat remove", "Take someone out of the fight (the creature or player stays where it is and is no longer held).", (e, rest) =>
            {
                // The entry stays in the order as Gone, so Hold and the sweeps leave it alone from
                // now on.
                bool wasCurrent = e == Current;
                e.Gone = true;
                if (wasCurrent)
                {
                    return ServerNext(e.Name + " leaves the fight. ");
                }
                Broadcast();
                return e.Name + " leaves the fight.";
            });
            WhoCmd("combat order", "Set someone's initiative: fef combat order <who> <number>.", (e, rest) =>
            {
                if (rest.Length == 0)
                {
                    return "fef: give the new initiative number.";
                }
                // The order is sorted again so the list matches the new
                // number, and the current turn stays where it is.
                Entry cur = Current;
                // Sorting keeps the running turn on the same character by finding it again. A
                // pending reroll is dropped because the DM set the number directly.
                e.Init = I(rest[0]);
                s_pendingInit.Remove(e.Key);
                SortOrder();
                Index = cur != null ? Order.IndexOf(cur) : Index;
                Broadcast();
                return e.Name + " is on initiative " + e.Init + ".\n" + ListText();
            });
            WhoCmd("combat delay", "Someone delays their turn until later this round: fef combat delay <who> [after <who>] (default: the end of the round; no name: whoever's turn it is). They keep the new place.", (e, rest) =>
            {
                // The word "after" is optional and dropped, and the remaining words make up the
                // name.
                string[] cleaned = rest.Where(x => !string.IsNullOrWhiteSpace(x) && !x.Equals("after", StringComparison.OrdinalIgnoreCase)).ToArray();
                return ServerDelay(e, cleaned.Length > 0 ? string.Join(" ", cleaned) : "");
            }, true);
            FefCmd rr = FefAdmin.With(FefAdmin.Add("combat reroll", "Roll initiative again: everyone (all, the default) or one creature or player. While turns run, the new order starts next round.", true), FefArg.Text, "who|all", false);
            rr.Local = a => FefAdmin.ServerLocal(rr, a);
            rr.Server = a => ServerReroll(a.Length > 0 ? string.Join(" ", a) : "");
            FefCmd grant = FefAdmin.With(FefAdmin.Add("combat grant", "Give the character whose turn it is more: action, bonus, reaction, move <feet>, or fresh (a whole new turn's worth).", true), FefArg.Text, "action|bonus|reaction|move|fresh", true, FefArg.Text, "feet", false);
            grant.Local = a => FefAdmin.ServerLocal(grant, a);
            grant.Server = a =>
            {
                if (!Active || Current == null)
                {
                    return "No turn running.";
                }
                string w = (a[0] ?? "").ToLowerInvariant();
                if (!new[] { "action", "bonus", "reaction", "move", "fresh" }.Contains(w))
                {
                    return "fef: grant action, bonus, reaction, move <feet> or fresh.";
                }
                // Example: "combat grant move 15" stores "move:15". The serial bump makes each
                // client apply it once.
                Grant = w + (w == "move" ? ":" + S(a.Length > 1 ? F(a[1]) : 30f) : "");
                GrantSerial++;
                Broadcast();
                return Current.Name + " gets " + (w == "move" ? "+" + (a.Length > 1 ? a[1] : "30") + " ft" : w == "fresh" ? "a fresh turn" : "another " + w) + ".";
            };
            FefAdmin.With(FefAdmin.Add("combat add", "Add the creature under your crosshair to the fight (word: target).", true), FefArg.Text, "target", false).Local = a =>
            {
                if (!Active)
                {
                    FefAdmin.Out("No fight running.");
                    return;
                }
                Character c = FefFreeze.CrosshairCreature(80f, false);
                if (c == null)
                {
                    FefAdmin.Out("fef: no creature under your crosshair.");
                    return;
                }
                // The row goes out with surprise 0 and no ally flag, for the creature under the
                // crosshair within 80 m.
                Send("join|" + Realm + "|" + c.GetZDOID() + "~" + Clean(FefCreatures.Of(c)?.Name ?? FefFreeze.Name(c)) + "~" + FefSpeeds.InitiativeBonus(c) + "~" + Clean(FefCreatures.PrefabOf(c)) + "~0");
                FefAdmin.Out(FefFreeze.Name(c).Replace('_', ' ') + " joins the fight.");
            };
            FefCmd free = FefAdmin.With(FefAdmin.Add("combat freeroam", "on: everyone may move freely (to get into position) but the order and round are kept; off: back to turns.", true), FefArg.OnOff, "on|off", true);
            free.Local = a => FefAdmin.ServerLocal(free, a);
            free.Server = a =>
            {
                if (!Active)
                {
                    return "No fight running.";
                }
                // Free roam keeps the order, round and turn. Hold and the clock only stop holding
                // while it is on.
                FreeRoam = a[0] == "on";
                Broadcast();
                return FreeRoam ? "Free roam: everyone can move." : "Back to turns.";
            };
            FefCmd dmCmd = FefAdmin.With(FefAdmin.Add("combat dm", "on: your own character steps out of the order (moves freely, isn't held); off: back in.", true), FefArg.OnOff, "on|off", true);
            dmCmd.Local = a =>
            {
                Player m = Player.m_localPlayer;
                if (m == null)
                {
                    return;
                }
                FefAdmin.ServerLocal(dmCmd, new[] { a[0], Clean(m.GetPlayerName()) });
            };
            dmCmd.Server = a =>
            {
                string[] t = string.Join(" ", a).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length < 2)
                {
                    return "fef: who?";
                }
                string name = t[1].Replace('_', ' ');
                if (t[0] == "on")
                {
                    DmOut.Add(name);
                    Entry en = Order.FirstOrDefault(e => e.IsPlayer && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (en != null)
                    {
                        // Removing the DM's entry keeps Index on the same character. If it was the
                        // DM's turn, the step back lets ServerNext land on whoever moved into that
                        // slot.
                        bool wasCurrent = en == Current;
                        int pos = Order.IndexOf(en);
                        Order.Remove(en);
                        if (pos < Index)
                        {
                            Index--; // keep the index on the same character
                        }
                        if (wasCurrent)
                        {
                            Index--;
                            ServerNext("");
                        }
                    }
                }
                else
                {
                    // Only the name is dropped. The DM rolls back in through RollMine, which
                    // ClientTick calls once the player isn't a combatant.
                    DmOut.Remove(name);
                }
                Broadcast();
                return t[0] == "on" ? name + " is out of the order (the DM)." : name + " rolls in next time (fef combat list).";
            };
            FefCmd la = FefAdmin.With(FefAdmin.Add("combat legendaryauto", "(used by combat legendary auto) on: bosses pick their legendary and lair actions; off: the DM does.", true), FefArg.OnOff, "on|off", true);
            la.Local = a => FefAdmin.ServerLocal(la, a);
            la.Server = a =>
            {
                if (!Active)
                {
                    return "No fight running (the DM's picks last for one fight).";
                }
                // Lasts for the current fight only, because ServerEnd resets it.
                LegendaryByDm = a[0] == "off";
                Broadcast();
                return LegendaryByDm ? "You pick the legendary and lair actions this fight (fef combat legendary list)." : "The bosses pick their own legendary and lair actions.";
            };
            FefAdmin.Add("combat window", "Open or close the DM combat window.", true).Local = a =>
            {
                FefCombatWindow.Toggle();
                FefAdmin.Out(FefCombatWindow.Visible ? "Combat window open." : "Combat window closed.");
            };
            FefAdmin.Add("turn end", "End your turn in a turn-based fight.", false).Local = a => FefAdmin.Out(EndMyTurn("command"));
        }

        private static void Srv(string words, string help, Func<string[], string> server)
        {
            // Registers a DM command whose local half only forwards its words to the server, where
            // the given function runs.
            FefCmd c = FefAdmin.Add(words, help, true);
            c.Local = a => FefAdmin.ServerLocal(c, a);
            c.Server = server;
        }

        private static void WhoCmd(string words, string help, Func<Entry, string[], string> act, bool whoOptional = false)
        {
            // The first argument names the entry through Find, and the rest go to the action. When
            // the name is optional, no name means the running turn.
            FefCmd c = FefAdmin.With(FefAdmin.Add(words, help, true), FefArg.Text, "who", !whoOptional, FefArg.Text, "value", false);
            c.Local = a => FefAdmin.ServerLocal(c, a);
            c.Server = a =>
            {
                if (!Active)
                {
                    return "No fight running.";
                }
                string who = a.Length > 0 ? a[0] : "";
                Entry e = Find(who);
                if (e == null)
                {
                    return who.Length > 0 ? "fef: nobody called " + who + " in the fight (fef combat list)." : "fef: nobody's turn right now (fef combat list).";
                }
                return act(e, a.Skip(1).ToArray());
            };
        }
    }
}

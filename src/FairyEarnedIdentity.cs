/*
 * Awards titles for deeds and keeps the Adventurer's Log. Each title Def carries a predicate. Tick
 * runs at most once every 10 seconds and tests only titles not yet earned. It announces and
 * journals each new title, then stores the earned set as a '|'-joined id list. Finally it re-syncs
 * the ZDO mirror with the selected title's display name. DisplayFor reads the local player's
 * selection directly and reads the mirrored name for everyone else. FairyJournal appends "Day N:
 * text" entries to one newline-joined CustomData string capped at 150 entries, and only for the
 * local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Titles earned by deeds; the player picks one to show after their name.
    //   - earned titles are a list stored in CustomData.
    //   - the chosen title is mirrored to a ZDO string so remote peers can show it.
    public static class FairyTitles
    {
        /// <summary>
        /// Ids are joined with '|', so an id containing '|' would split into two on the next read.
        /// </summary>
        public const string EarnedKey = "fef_titles";
        public const string SelectedKey = "fef_title_sel";
        /// <summary>
        /// The mirror holds the display Name, not the Id, so remote peers can show it without
        /// looking anything up.
        /// </summary>
        public const string ZdoKey = "fef_title";

        /// <summary>
        /// Earned predicates read boss credit, level and CustomData counters; a predicate that
        /// throws counts as not earned for that check.
        /// </summary>
        public class Def { public string Id; public string Name; public string How; public Func<Player, bool> Earned; }

        // Earned is re-checked periodically
        public static readonly Def[] All = new Def[]
        {
            new Def { Id = "stagslayer", Name = "the Stag-Slayer", How = "Defeat Eikthyr.",
                Earned = p => BossCredit.Has(p, BossKey.Eikthyr) },
            new Def { Id = "elderbane", Name = "Elderbane", How = "Defeat the Elder.",
                Earned = p => BossCredit.Has(p, BossKey.Elder) },
            new Def { Id = "bonebreaker", Name = "Bane of Bonemass", How = "Defeat Bonemass.",
                Earned = p => BossCredit.Has(p, BossKey.Bonemass) },
            new Def { Id = "dragonslayer", Name = "Dragonslayer", How = "Defeat Moder.",
                Earned = p => BossCredit.Has(p, BossKey.Moder) },
            new Def { Id = "kingbreaker", Name = "Kingbreaker", How = "Defeat Yagluth.",
                Earned = p => BossCredit.Has(p, BossKey.Yagluth) },
            new Def { Id = "queensbane", Name = "Queensbane", How = "Defeat the Queen.",
                Earned = p => BossCredit.Has(p, BossKey.Queen) },
            new Def { Id = "worldsaver", Name = "Bane of Fader", How = "Defeat Fader.",
                Earned = p => BossCredit.Has(p, BossKey.Fader) },
            new Def { Id = "hero", Name = "Hero of the Realm", How = "Reach level 12.",
                Earned = p => PlayerLevel.Level(p) >= 12 },
            new Def { Id = "kallsbane", Name = "Bane of Kall", How = "Defeat Kall Fimbulbringer.",
                Earned = p => BossCredit.Has(p, BossKey.Kall) },
            new Def { Id = "worldmaster", Name = "Master of the World", How = "Reach level 20.",
                Earned = p => PlayerLevel.Level(p) >= 20 },
            new Def { Id = "veteran", Name = "the Veteran", How = "Defeat 250 creatures.",
                Earned = p => CD.GetInt(p, "fef_kills") >= 250 },
            new Def { Id = "archmage", Name = "Archmage", How = "Cast 500 spells.",
                Earned = p => CD.GetInt(p, "fef_casts") >= 500 },
            new Def { Id = "skydancer", Name = "Sky Dancer", How = "Spend 30 minutes flying.",
                Earned = p => CD.GetFloat(p, "fef_flytime") >= 1800f },
            new Def { Id = "beastfriend", Name = "Friend of Beasts", How = "As a Druid, study every Wild Shape animal.",
                Earned = p => FairyClassAbilities.WildShapePickerSpecies.All(sp => WildShapeUnlocks.IsUnlocked(p, sp)) },
            new Def { Id = "bountyhunter", Name = "Bounty Hunter", How = "Complete 5 vendor bounties.",
                Earned = p => CD.GetInt(p, "fef_bounties_done") >= 5 },
            new Def { Id = "mimicsurvivor", Name = "Mimic-Wary", How = "Survive a mimic.",
                Earned = p => CD.GetInt(p, "fef_mimics") >= 1 },
            new Def { Id = "pilgrim", Name = "the Pilgrim", How = "Pray at 3 different wayshrines.",
                Earned = p => CD.GetInt(p, "fef_shrines") >= 3 },
            new Def { Id = "devout", Name = "the Devout", How = "Swear yourself to a deity.",
                Earned = p => !string.IsNullOrEmpty(FairyDeities.Get(p)) },
            new Def { Id = "lucky", Name = "the Lucky", How = "Roll 10 natural 20s.",
                Earned = p => CD.GetInt(p, "fef_nat20") >= 10 },
            new Def { Id = "campaigner", Name = "the Campaigner", How = "Win a chapter of a Realm Forge campaign.",
                Earned = p => CD.GetInt(p, "fef_chapters_won") >= 1 },
            new Def { Id = "realmhero", Name = "Hero of the Realms", How = "Finish a Realm Forge campaign.",
                Earned = p => CD.GetInt(p, "fef_campaigns_won") >= 1 },
            new Def { Id = "pastatrest", Name = "Past Laid to Rest", How = "Finish your backstory thread in a campaign.",
                Earned = p => CD.GetInt(p, "fef_threads_done") >= 1 },
            new Def { Id = "realmwalker", Name = "the Realmwalker", How = "Visit 5 Realm Forge places.",
                Earned = p => CD.GetInt(p, "fef_realms_count") >= 5 },
            new Def { Id = "twicetold", Name = "the Twice-Told", How = "Finish two Realm Forge campaigns.",
                Earned = p => CD.GetInt(p, "fef_campaigns_won") >= 2 },
            new Def { Id = "unmasker", Name = "Unmasker of Traitors", How = "Unmask a campaign's traitor.",
                Earned = p => CD.GetInt(p, "fef_traitors") >= 1 },
            new Def { Id = "rivalbreaker", Name = "Rival-Breaker", How = "Best the rival party three times (races and fights).",
                Earned = p => CD.GetInt(p, "fef_rival_wins") >= 3 },
            new Def { Id = "rebuilder", Name = "the Rebuilder", How = "Finish rebuilding two burnt buildings.",
                Earned = p => CD.GetInt(p, "fef_rebuilt") >= 2 },
            new Def { Id = "delver", Name = "Delver of the Deep", How = "Take the hoard of an undercroft.",
                Earned = p => CD.GetInt(p, "fef_undercrofts") >= 1 },
            new Def { Id = "heartfriend", Name = "Heart-Friend", How = "See a companion's story through to the end.",
                Earned = p => CD.GetInt(p, "fef_arcs_done") >= 1 },
        };

        public static HashSet<string> Earned(Player p)
        {
            string csv = CD.Get(p, EarnedKey, "");
            // An empty string splits to a single "" that the filter drops, giving an empty set;
            // duplicate ids collapse.
            return new HashSet<string>(csv.Split('|').Where(x => x.Length > 0));
        }

        /// <summary>
        /// Linear search; a null, empty or unknown id returns null.
        /// </summary>
        public static Def Find(string id) => All.FirstOrDefault(d => d.Id == id);

        public static string Selected(Player p) => CD.Get(p, SelectedKey, "");

        public static void Select(Player p, string id)
        {
            // An empty or null id removes the stored selection, since CD.Set deletes on null.
            CD.Set(p, SelectedKey, string.IsNullOrEmpty(id) ? null : id);
            // An unknown or empty id mirrors "", which DisplayFor and the inspect window treat as
            // no title.
            Def d = Find(id ?? "");
            CD.Mirror(p, ZdoKey, d != null ? d.Name : "");
        }

        // What to render over the player's head: own state for locals, mirrored ZDO string for remotes
        public static string DisplayFor(Player p)
        {
            if (p == null)
            {
                return "";
            }
            // The local player reads its own selection directly, so its title shows even before
            // its mirror is written.
            if (p == Player.m_localPlayer)
            {
                Def d = Find(Selected(p));
                return d != null ? d.Name : "";
            }
            return CD.ReadMirror(p, ZdoKey);
        }

        // local tick: unlock detection + keep the ZDO mirror in sync
        private static float s_next;
        /// <summary>
        /// The s_next timer is static and shared, so a call within 10 seconds of the last check
        /// returns at once, whichever player is passed.
        /// </summary>
        public static void Tick(Player p)
        {
            if (Time.time < s_next)
            {
                return;
            }
            s_next = Time.time + 10f;
            // Starting from the stored set means titles already earned are skipped, and Tick never
            // removes a title.
            HashSet<string> have = Earned(p);
            bool grew = false;
            foreach (Def d in All)
            {
                if (have.Contains(d.Id))
                {
                    continue;
                }
                bool earned;
                try { earned = d.Earned(p); }
                catch { earned = false; }
                if (earned)
                {
                    have.Add(d.Id);
                    grew = true;
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("New title earned: " + d.Name + "! (Adventurer's Log)"));
                    FairyJournal.Log(p, "Earned the title \"" + d.Name + "\"");
                }
            }
            if (grew)
            {
                // HashSet order is not defined, so the stored id order may change on write; Earned
                // only reads it back as a set.
                CD.Set(p, EarnedKey, string.Join("|", have));
            }
            Def sel = Find(Selected(p));
            string cur = sel != null ? sel.Name : "";
            // Rewrites the mirror whenever it disagrees with the stored selection. For example, a
            // selection whose ZDO value was never written reads as "" and gets written here.
            if (CD.ReadMirror(p, ZdoKey) != cur)
            {
                CD.Mirror(p, ZdoKey, cur);
            }
        }
    }

    // Adventurer's Log: the player's own account of their life.
    //   - entries are "Day N: text", newest last, FIFO-capped.
    //   - own-player only: Log() ignores non-local players.
    public static class FairyJournal
    {
        /// <summary>
        /// All entries live in one CustomData string, separated by '\n'.
        /// </summary>
        private const string Key = "fef_journal";
        private const int MaxEntries = 150;

        public static void Log(Player p, string text)
        {
            // Remote players and empty text are ignored, so only the local character's own journal
            // grows.
            if (p == null || p != Player.m_localPlayer || string.IsNullOrEmpty(text))
            {
                return;
            }
            // Day 0 is used when no environment manager exists.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            List<string> list = Entries(p);
            // Newlines become spaces because '\n' separates entries; otherwise one log call would
            // read back as several entries.
            list.Add("Day " + day + ": " + text.Replace("\n", " "));
            if (list.Count > MaxEntries)
            {
                // Drops the oldest entries: with 151 entries, RemoveRange(0, 1) removes the first
                // and keeps the newest 150.
                list.RemoveRange(0, list.Count - MaxEntries);
            }
            CD.Set(p, Key, string.Join("\n", list));
        }

        public static List<string> Entries(Player p)
        {
            string raw = CD.Get(p, Key, "");
            // An empty string yields an empty list rather than one blank entry.
            return string.IsNullOrEmpty(raw) ? new List<string>() : raw.Split('\n').ToList();
        }
    }
}

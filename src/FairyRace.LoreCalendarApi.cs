using System;
using System.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>
    /// Reading a rune stone: one lore check per stone (knowing Dwarvish or Giant helps);
    /// a success grants Inspiration if the player has none.
    /// </summary>
    [HarmonyPatch(typeof(RuneStone), "Interact")]
    public static class FefRuneLore_Patch
    {

        private static void Postfix(RuneStone __instance, Humanoid character, bool hold)
        {
            // Any exception is swallowed so a failure here never breaks the game's own rune-stone
            // interaction, which has already run.
            try
            {
            // Only a plain press by the local player counts; holding the interact key or another
            // player's interaction does nothing here.
            if (hold || character is not Player p || p != Player.m_localPlayer) return;
            Vector3 pos = __instance.transform.position;
            // The key rounds the stone's x and z to whole metres, so each stone is recognised
            // across sessions; two stones that round to the same spot would share one check.
            string key = "rs" + Mathf.RoundToInt(pos.x) + "_" + Mathf.RoundToInt(pos.z);
            string seen = CD.Get(p, "fef_runes") ?? "";
            // A stone already in the comma list is ignored, so only the first reading of a stone
            // ever rolls, whether it succeeded or failed.
            if (seen.Split(',').Contains(key)) return;
            // The stone is recorded before the roll, so a failed check still uses up that stone;
            // the empty-list case avoids a leading comma.
            CD.Set(p, "fef_runes", seen.Length == 0 ? key : seen + "," + key);
            // The language bonus is 1 if the player knows either Dwarvish or Giant, never 2 for
            // both.
            if (!FefSkills.Check(p, Skill.Arcana, 12, "Rune lore", out var line,
                FefLanguages.Knows(p, "Dwarvish") || FefLanguages.Knows(p, "Giant") ? 1 : 0))
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("The old runes mean little to you (" + line + ")."));
            else if (FefDm.HasInspiration(p))
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("You know these old words well (" + line + ")."));
            else
            {
                // Inspiration is granted only when the player has none, so a success never stacks
                // a second one.
                FefDm.SetInspiration(p, true);
                p.Message(MessageHud.MessageType.Center, FefLoc.L("The runes stir a memory: you gain Inspiration"));
                FefDiceLog.Add("Rune lore: Inspiration (" + line + ")");
            }
            }
            catch { }
        }
    }
    /// <summary>Forces one weather environment on everyone, or hands the weather back to the world.</summary>
    public static class FefWeather
    {
        public const string Rpc = "FEF_ForceWeather";
        /// <summary>"" = follow the world as usual; otherwise the environment id everyone is stuck in.</summary>
        public static string Forced = "";
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            // Registering the same RPC twice throws ArgumentException; it is ignored so calling
            // this again after a reconnect is harmless.
            try { ZRoutedRpc.instance.Register<string>(Rpc, (_, env) => Apply(env)); }
            catch (ArgumentException) { }
        }
        /// <summary>
        /// Returns a status line for the console. An empty argument only reports the current state
        /// and changes nothing.
        /// </summary>
        public static string ServerSet(string env)
        {
            if (string.IsNullOrEmpty(env))
                return "Weather: " + (Forced == "" ? "the world's own" : Forced) + ". fef weather <environment>|auto.";
            // "auto" and "off" both map to the empty id, which hands the weather back to the
            // world.
            if (env.Equals("auto", StringComparison.OrdinalIgnoreCase) || env.Equals("off", StringComparison.OrdinalIgnoreCase))
                env = "";
            else if (EnvMan.instance != null)
            {
                // Names match case-insensitively, and the stored name is then taken from the
                // environment list so every client receives the exact spelling.
                var env2 = EnvMan.instance.m_environments.FirstOrDefault(e => e.m_name.Equals(env, StringComparison.OrdinalIgnoreCase));
                if (env2 == null)
                    return "fef: no environment called " + env + ". Some: " + string.Join(", ", EnvMan.instance.m_environments.Select(e => e.m_name).Take(24));
                env = env2.m_name;
            }
            // Sent to everybody, including this peer, so the sender applies it through its own RPC
            // handler; without the RPC system it applies locally only.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, env);
            else Apply(env);
            return env == "" ? "The weather follows the world again." : ("Weather forced to " + env + " for everyone.");
        }
        private static void Apply(string env)
        {
            // A null id is treated as the empty one, so Forced is never null.
            Forced = env ?? "";
            try { EnvMan.instance?.SetForceEnvironment(Forced); } catch { }
        }
    }
    /// <summary>Calendar naming built on Valheim's in-game days.</summary>
    public static class FefCalendar
    {
        public const int MonthDays = 10;
        /// <summary>Current in-game day, 1-based (fresh world starts at 1).</summary>
        public static int Day
        {
            get { return EnvMan.instance != null ? Mathf.Max(1, EnvMan.instance.GetDay()) : 1; }
        }
        public static readonly string[] Months = { "Deepwinter", "Thaw", "Seedtime", "Greening", "Blossom", "Midsummer",
                                                    "Highsun", "Harvest", "Leaffall", "Mistmoon", "Frostfall", "Yule" };
        /// <summary>Festivals: month (0-based), day, name, one-line flavor hook.</summary>
        public static readonly (int Month, int Day, string Name, string Hook)[] Festivals =
        {
            (1,  1, "Thawing Day", "the ice breaks and the first fires of spring are lit"),
            (5,  5, "Midsummer", "bonfires, dancing and the longest day"),
            (7, 10, "Harvest Home", "the last sheaf comes in and every table is full"),
            (11, 5, "Yule", "the midwinter feast: oaths are sworn and the ale flows"),
        };
        public static void Parts(int day, out int year, out int month, out int dom)
        {
            // Day 1 maps to offset 0; days below 1 are clamped to 0 so the date never goes
            // negative.
            int d = Mathf.Max(0, day - 1);
            // A year is 12 months of 10 days, 120 days. Example: day 125 gives offset 124, year 2,
            // month 0, day-of-month 5.
            year = d / (MonthDays * 12) + 1;
            month = (d / MonthDays) % 12;
            dom = d % MonthDays + 1;
        }
        /// <summary>
        /// 11, 12 and 13, and 111 to 113, take "th"; otherwise the last digit picks st, nd or rd.
        /// Example: 21 gives "21st", 12 gives "12th".
        /// </summary>
        public static string Ord(int n) => n + (n % 100 >= 11 && n % 100 <= 13 ? "th" :
            n % 10 == 1 ? "st" : n % 10 == 2 ? "nd" : n % 10 == 3 ? "rd" : "th");
        public static string DateOf(int day)
        {
            Parts(day, out int y, out int m, out int d);
            return Ord(d) + " of " + Months[m] + ", year " + y;
        }
        /// <summary>Name of the festival on a given day (null if none).</summary>
        public static string FestivalOn(int day)
        {
            Parts(day, out _, out int m, out int d);
            foreach (var f in Festivals)
                if (f.Month == m && f.Day == d) return f.Name;
            return null;
        }
        public static string Text()
        {
            int day = Day;
            var today = FestivalOn(day);
            string s = "Day " + day + ": the " + DateOf(day) + "." + (today != null ? " Today is " + today + "!" : "");
            // Searches at most one full year ahead, which covers every festival, since each recurs
            // yearly; with no festivals no "next" text is added.
            for (int i = 1; i <= MonthDays * 12; i++)
                if (FestivalOn(day + i) is string f) { s += " Next festival: " + f + " in " + i + " day" + (i == 1 ? "" : "s") + "."; break; }
            return s;
        }
        /// <summary>The last day ticked, -1 = not yet.</summary>
        private static int s_lastDay = -1;
        /// <summary>Once per new day: greets the player when it is a festival day.</summary>
        public static void Tick(Player p)
        {
            if (EnvMan.instance == null) return;
            int day = Day;
            if (day == s_lastDay) return;
            // A negative last day means the first tick since load, and the festival greeting is
            // then checked against the saved day.
            bool startup = s_lastDay < 0;
            s_lastDay = day;
            if (FestivalOn(day) is string f)
            {
                // On startup, skip a festival this player was already greeted for.
                if (!startup || CD.Get(p, "fef_fest_day") != day.ToString(System.Globalization.CultureInfo.InvariantCulture))
                {
                    CD.Set(p, "fef_fest_day", day.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // Looks the festival up by name, so festival names must stay unique or the
                    // wrong hook is shown.
                    var rec = Festivals.First(x => x.Name == f);
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("Today is " + f + ": " + rec.Hook + "."));
                    FefV135World.Cheer(p, f);
                }
            }
        }
    }
    /// <summary>Personality: character-sheet notes (traits/ideal/bond/flaw) - shown to the DM, a backdrop for roleplay.
    /// Not a chat/skill RP system.</summary>
    public static class FefPersonality
    {
        /// <summary>Stored per field: "fef_pers_" + name.</summary>
        public static readonly string[] Parts = { "traits", "ideal", "bond", "flaw" };
        public static readonly string[] Labels = { "Personality traits", "Ideal", "Bond", "Flaw" };
        public static string Key(int i) { return "fef_pers_" + Parts[i]; }
        /// <summary>Other players' copies come through the server mirror.</summary>
        public static string Get(Player p, int i)
        {
            if (p == null) return "";
            string v = p == Player.m_localPlayer ? CD.Get(p, Key(i)) : CD.ReadMirror(p, Key(i));
            return v ?? "";
        }
        public static void Set(Player p, int i, string v)
        {
            // Pipes are replaced, presumably since '|' separates fields in the mirrored data; text
            // is cut to 160 characters, matching the editor's limit.
            v = (v ?? "").Replace("|", "/").Trim();
            if (v.Length > 160) v = v.Substring(0, 160);
            // An empty note is stored as null to remove the entry, while the mirror still gets the
            // empty string.
            CD.Set(p, Key(i), v.Length == 0 ? null : v);
            CD.Mirror(p, Key(i), v);
        }
        public static string Command(Player p, string[] a)
        {
            if (p == null) return "fef: no character loaded.";
            if (a.Length == 0 || string.IsNullOrEmpty(a[0]))
                return SheetText(p).Trim().Length > 0
                    ? SheetText(p).Trim()
                    : "No personality written yet. fef personality traits|ideal|bond|flaw <text>, or the Personality section of the character sheet (L).";
            // The first argument is lowercased and a trailing 's' dropped, then matched as a
            // prefix: "trait", "ideals" and "b" all work. An empty prefix after trimming, such as
            // "s", matches "traits".
            int idx = Array.FindIndex(Parts, x => x.StartsWith(a[0].ToLowerInvariant().TrimEnd('s')));
            if (idx < 0) return "fef: personality traits|ideal|bond|flaw <text>.";
            string text = string.Join(" ", a.Skip(1));
            Set(p, idx, text);
            return text.Trim().Length > 0 ? Labels[idx] + ": " + text : Labels[idx] + " cleared.";
        }
        /// <summary>Sheet section lines: the personality notes, then languages and tools.</summary>
        public static string SheetText(Player p)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < Parts.Length; i++)
            {
                string v = Get(p, i);
                if (!string.IsNullOrEmpty(v)) sb.AppendLine(Labels[i] + ": " + v);
            }
            // Languages and tools ride along with the personality notes.
            string extra = "Languages: " + string.Join(", ", FefLanguages.Known(p)) + "\n"
                + FefTools.Text(p) + "\n";
            // Languages and tools show even when no personality is written.
            return (sb.Length > 0 ? "\nPersonality\n" + sb : "\n") + extra;
        }
        /// <summary>Sheet editor: one text field per personality part.</summary>
        public static void Draw(Player p, GUIStyle header, GUIStyle label)
        {
            GUILayout.Label(FefLoc.L("Personality"), header);
            GUILayout.Label(FefLoc.L("Traits, an ideal, a bond and a flaw (2014 PHB). The DM sees them and can reward playing to them with Inspiration."), label);
            for (int i = 0; i < Parts.Length; i++)
            {
                // The buffer is filled from storage only while null, so typing isn't overwritten
                // each frame; call Reset when the character changes.
                if (s_edit[i] == null) s_edit[i] = Get(p, i);
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L(Labels[i] + ":"), label, GUILayout.Width(150));
                string v = GUILayout.TextField(s_edit[i] ?? "", 160, GUILayout.MinWidth(260));
                if (v != s_edit[i]) { s_edit[i] = v; Set(p, i, v); }   // saved as you type
                GUILayout.EndHorizontal();
            }
        }
        /// <summary>
        /// Four slots, one per personality part; it must stay the same length as Parts.
        /// </summary>
        private static readonly string[] s_edit = new string[4];
        /// <summary>Clear the buffers (login / character switch) so the next draw reads the new character.</summary>
        public static void Reset() { for (int i = 0; i < s_edit.Length; i++) s_edit[i] = null; }
    }
    /// <summary>Realm arrivals: a player high above the world outside any built realm interior is held still
    /// (gravity released) while the realm builds, then placed at its entry. Never traps them if it hangs.</summary>
    public static class FefRealmLogin
    {
        private static float s_since = -1f;
        private static bool s_holding;
        /// <summary>True while a player is frozen waiting for their realm build.</summary>
        public static bool Holding { get { return s_holding; } }
        public static void Tick(Player p)
        {
            if (p == null || p.IsDead() || p.m_body == null) { Release(p); return; }
            // While teleporting the timer restarts, so a deliberate teleport is never held.
            if (p.IsTeleporting()) { s_since = -1f; return; }   // player intends to move
            Vector3 pos = p.transform.position;
            // Holding applies only between 1500 and 4000 metres up, outside every built realm and
            // not flying; anything else ends a hold.
            if (!(pos.y > 1500f && pos.y < 4000f) || FefRealm.InstanceAt(pos) != null || FairyFlightIsActive(p))
            {
                // Back in the world, inside a built realm or flying: if held, release and
                // place the player at the entry of the realm they are in.
                if (s_holding)
                {
                    var inst = FefRealm.InstanceAt(pos);
                    Release(p);
                    if (inst != null)
                    {
                        // The interior is finished before the move; a failure there still lets the
                        // player be placed at the entry.
                        try { FefRealmBuild.BuildDetails(inst); } catch { }
                        p.TeleportTo(inst.Entry + Vector3.up * 0.5f, p.transform.rotation, false);
                    }
                }
                s_since = -1f;
                return;
            }
            if (s_since < 0f) s_since = Time.time;
            // Waits half a second before holding, so brief passes through the band don't freeze
            // the player.
            if (Time.time - s_since < 0.5f) return;
            // After 25 seconds the hold is dropped and gravity returns, so a hung build never
            // traps the player.
            if (Time.time - s_since > 25f) { Release(p); return; }
            if (!s_holding) { s_holding = true; p.Message(MessageHud.MessageType.Center, FefLoc.L("The realm is taking shape around you...")); }
            p.m_body.linearVelocity = Vector3.zero;
            p.m_body.useGravity = false;
            // Resetting the highest air altitude each frame keeps the drop after release from
            // counting as a fall from higher up.
            p.m_maxAirAltitude = pos.y;
        }
        private static void Release(Player p)
        {
            // Only undoes what this class set: gravity is restored only if a hold was active.
            if (!s_holding) return;
            s_holding = false;
            if (p != null && p.m_body != null) p.m_body.useGravity = true;
        }
        /// <summary>Flying or feather-falling players are never held.</summary>
        private static bool FairyFlightIsActive(Player p)
        {
            var ff = p.GetComponent<FairyFlight>();
            return ff != null && (ff.Active || ff.FeatherFalling);
        }
    }
    /// <summary>Other mods can build on FairyRace: small, exception-safe events with a few
    /// safe queries. Events fire after the fact - hooking never changes any outcome, and a throwing
    /// handler is logged, never propagated. `FefApiEvents.Fired` counts successful invocations.</summary>
    public static class FefApiEvents
    {
        /// <summary>p, skill ("Insight"...), DC, success, the rolled line.</summary>
        public static event Action<Player, string, int, bool, string> SkillChecked;
        /// <summary>p, realm node id, realm name - fires on arrival at any campaign place.</summary>
        public static event Action<Player, string, string> RealmEntered;
        /// <summary>The index of a chapter once it is done.</summary>
        public static event Action<int> ChapterDone;
        /// <summary>The free-text part of a speak choice (#adv tags stripped).</summary>
        public static event Action<string> ChoiceMade;
        public static int Fired;
        private static void Safe(Action a, string what)
        {
            // Each handler runs in its own try, so one throwing handler doesn't stop the rest;
            // Fired counts only the ones that returned.
            try { a(); Fired++; }
            catch (Exception e) { Jotunn.Logger.LogWarning("FefApi " + what + " handler: " + e.Message); }
        }
        internal static void OnSkill(Player p, Skill s, int dc, bool ok, string line)
        {
            var h = SkillChecked; if (h == null) return;
            // The delegate is captured in a local before the lambda so each closure calls its own
            // handler.
            foreach (var d in h.GetInvocationList()) { var dd = (Action<Player, string, int, bool, string>)d; Safe(() => dd(p, s.ToString(), dc, ok, line), "SkillChecked"); }
        }
        internal static void OnRealm(Player p, FefRealmBuild.Instance inst)
        {
            var h = RealmEntered; if (h == null || inst == null) return;
            // A realm with no name reports its node id as the name.
            foreach (var d in h.GetInvocationList()) { var dd = (Action<Player, string, string>)d; Safe(() => dd(p, inst.Key, inst.Realm?.Name ?? inst.Key), "RealmEntered"); }
        }
        internal static void OnChapter(int i)
        {
            var h = ChapterDone; if (h == null) return;
            foreach (var d in h.GetInvocationList()) { var dd = (Action<int>)d; Safe(() => dd(i), "ChapterDone"); }
        }
        internal static void OnChoice(string text)
        {
            var h = ChoiceMade; if (h == null) return;
            foreach (var d in h.GetInvocationList()) { var dd = (Action<string>)d; Safe(() => dd(text), "ChoiceMade"); }
        }
        // Direct queries for other mods - read-only.
        public static string RaceOf(Player p) { return Race.Get(p); }
        public static string ClassOf(Player p) { return PlayerClass.Get(p); }
        public static string SubclassOf(Player p) { return Subclass.Get(p); }
        public static int LevelOf(Player p) { return p == null ? 0 : PlayerLevel.Level(p); }
        public static string BackgroundOf(Player p) { return FairyBackgrounds.Get(p); }
        /// <summary>
        /// Unknown ability names return the neutral score 10 and modifier 0 rather than throwing.
        /// </summary>
        public static int ScoreOf(Player p, string ability) { return Enum.TryParse<Abil>(ability, true, out Abil a) ? FifthEd.Score(p, a) : 10; }
        public static int ModOf(Player p, string ability) { return Enum.TryParse<Abil>(ability, true, out Abil a) ? FifthEd.Mod(p, a) : 0; }
    }
    // --- emit points (tiny Postfixes into the existing engine) ---
    [HarmonyPatch(typeof(FefSkills), nameof(FefSkills.Check))]
    public static class FefApi_Skill_Patch
    {
        private static void Postfix(Player p, Skill s, int dc, ref string line, bool __result)
        { try { FefApiEvents.OnSkill(p, s, dc, __result, line); } catch { } }
    }
    [HarmonyPatch(typeof(FefRealmLife), nameof(FefRealmLife.OnArrive))]
    public static class FefApi_Realm_Patch
    {
        private static void Postfix(FefRealmBuild.Instance inst, Player p)
        { try { FefApiEvents.OnRealm(p, inst); } catch { } }
    }
    [HarmonyPatch(typeof(FefStory), "OnChapterDone")]
    public static class FefApi_Chapter_Patch
    {
        private static void Postfix(int i) { try { FefApiEvents.OnChapter(i); } catch { } }
    }
    [HarmonyPatch(typeof(FefStory), nameof(FefStory.ServerChoice))]
    public static class FefApi_Choice_Patch
    {
        private static void Postfix(string[] a, string __result)
        {
            try
            {
                if (a == null || a.Length == 0) return;
                string raw = string.Join(" ", a).Trim();
                // Remove, list and clear commands, and empty input, are not choices and raise no
                // event.
                if (raw == "" || raw.StartsWith("remove", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("list", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("clear", StringComparison.OrdinalIgnoreCase)) return;
                // Drops whole #words at the start or after whitespace; '#' inside a word stays.
                string text = System.Text.RegularExpressions.Regex.Replace(raw, @"(^|\s)#\S+", "");          // #tags
                text = System.Text.RegularExpressions.Regex.Replace(text, @"@(\w+)", "$1").Trim();            // emote markers
                if (text != "") FefApiEvents.OnChoice(text);
            }
            catch { }
        }
    }
    /// <summary>The joint doom clock: campaigns count in-game DAYS on their current chapter (reset at each
    /// new chapter) - after day 3 the villain starts to rise (prices up, the lair's threat grows), up to 5.</summary>
    public static class FefDoom
    {
        /// <summary>Test hook: -1 = the real clock; otherwise a pinned day.</summary>
        public static int TestDay = -1;
        public static int Today { get { return TestDay >= 0 ? TestDay : (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0); } }
        public static void ServerReset()
        {
            if (!FefRealmPlus.IsServer || FefRealmPlus.Campaign == null) return;
            // Stores today as the chapter start and zeroes travel days; only the server writes,
            // and only while a campaign runs.
            FefRealmPlus.SetFlag("_campaign", "doomday", Today.ToString(System.Globalization.CultureInfo.InvariantCulture));
            FefRealmPlus.SetFlag("_campaign", "traveldays", "0");
        }
        public static ConfigEntry<bool> On;
        public static void Init(ConfigFile cfg)
        {
            On = cfg.Bind("3 Realm Forge", "DoomClock", true, FairyRacePlugin.AdminOnly("Campaigns: every in-game day the party spends more than 3 days on one chapter, the villain grows stronger (prices rise, the lair's glow darkens), up to 5."));
        }
        /// <summary>Journeys between two distinct places of the running campaign since the last reset;
        /// each one counts as a day on the clock.</summary>
        public static int TravelDays { get { return FefRep.I(FefRealmPlus.Get("_campaign", "traveldays")); } }
        public static void OnJourney(string from, string to)
        {
            var c = FefRealmPlus.Campaign;
            // The campaign is read before the null check below; the local function is only called
            // after that check, so it never sees a null campaign.
            bool InCamp(string k) { return k == c.Hub || c.Chapters.Any(x => x.Realm == k); }
            if (c == null || from == null || to == null || from == to) return;
            // Only journeys between two different places of this campaign count, each one adding a
            // day.
            if (!InCamp(from) || !InCamp(to)) return;          // only journeys between campaign places count
            FefRealmPlus.Send("set|_campaign|traveldays|" + (TravelDays + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        public static int Level
        {
            get
            {
                if (On != null && !On.Value) return 0;
                var c = FefRealmPlus.Campaign;
                // Days on the current chapter plus travel days, less 3, kept within 0-5 (no campaign = 0).
                if (c == null || c.Current >= c.Chapters.Count) return 0;
                string st = FefRealmPlus.Get("_campaign", "doomday");
                // A missing start day is set to today, so the clock starts at 0 rather than
                // counting from day zero.
                if (string.IsNullOrEmpty(st)) { ServerReset(); return 0; }
                // Example: started day 10, today 15, 1 trip: 15 - 10 + 1 - 3 = 3. The result stays
                // within 0 to 5.
                return Mathf.Clamp(Today - FefRep.I(st) + TravelDays - 3, 0, 5);
            }
        }
        /// <summary>Trade-service multiplier for merchants in campaign realms (+5%/level).</summary>
        public static float PriceMul(string realm)
        {
            var c = FefRealmPlus.Campaign;
            if (c == null || string.IsNullOrEmpty(realm) || (c.Hub != realm && c.Chapters.All(x => x.Realm != realm))) return 1f;
            // Only the hub and chapter realms are affected: level 5 gives ×1.25, elsewhere ×1.
            return 1f + 0.05f * Level;
        }
        /// <summary>A rumour line with the escalation folded in, or null (the companions' usual chatter).</summary>
        public static string Line(System.Random rng)
        {
            int lv = Level;
            var c = FefRealmPlus.Campaign;
            // No escalation talk below level 2; levels 2 and 3 speak of prices, and 4 and up of
            // the black sky.
            if (lv < 2 || c == null || rng.Next(3) != 0) return null;   // ~a third of chatter turns to the crisis
            string v = string.IsNullOrEmpty(c.Villain) ? "the enemy" : c.Villain;
            if (lv < 4) return "Prices are up again. Folk say " + v + "'s reach grows while you dawdle.";
            return "Every day you wait, " + v + " grows. The sky over the lair is black now.";
        }
        public static string Text()
        {
            if (FefRealmPlus.Campaign == null) return "No campaign is running.";
            if (On != null && !On.Value) return "The doom clock is off ([3 Realm Forge] DoomClock).";
            string st = FefRealmPlus.Get("_campaign", "doomday");
            // The day count shown is not clamped, so it can exceed the level's range or be
            // negative.
            int onCh = string.IsNullOrEmpty(st) ? 0 : Today - FefRep.I(st) + TravelDays;
            int lv = Level;
            return "Doom " + lv + "/5 (" + onCh + " day" + (onCh == 1 ? "" : "s") + " on this chapter; it starts to grow after 3)." + (lv > 0 ? " Prices in campaign places +" + (lv * 5) + "%." : "");
        }
    }
    /// <summary>'Everyone has secrets': near a townsperson in a Realm Forge place, an Insight check (once a day
    /// per person) uncovers their secret. Expose it for fame with the realm's faction, or keep it for hush
    /// money and notoriety.</summary>
    public static class FefSecrets
    {
        public static string Do(Player p, string[] a)
        {
            if (p == null) return "fef: no character loaded.";
            var inst = FefRealm.InstanceAt(p.transform.position);
            if (inst == null) return "Secrets live in Realm Forge places. Go talk to people.";
            string key = inst.Key;
            string act = a.Length > 0 ? a[0].ToLowerInvariant() : "";
            string s = FefRealmPlus.Get(key, "secret");
            if (act == "expose" || act == "keep")
            {
                // "0" and empty both mean no secret has been uncovered in this place.
                if (string.IsNullOrEmpty(s) || s == "0") return "You haven't uncovered anyone's secret here (fef secret, near a townsperson).";
                if (s.StartsWith("done:")) return "That secret is settled: " + s.Substring(5) + ".";
                // An uncovered secret is stored as "name:text"; the part before the first colon is
                // the person.
                string who = s.Split(':')[0];
                if (act == "expose")
                {
                    FefRealmPlus.Send("set|" + key + "|secret|done:" + who + " exposed");
                    // mark the place as exposed; fame with the realm's faction
                    FefRealmPlus.Send("set|" + key + "|exposed|1");
                    // Fame goes to the first faction listed for the realm only; a realm with none
                    // gives no fame.
                    foreach (string f in FefRep.FactionsIn(inst.Realm).Take(1)) FefRep.Send("fac|" + f + "|1");
                    FefCampaign.Log("REALM", p.GetPlayerName() + " exposes " + who + "'s secret in " + inst.Realm.Name + ".");
                    return "You bring " + who + "'s secret into the light. The town talks of nothing else - and of you (fame +1).";
                }
                // keep: blackmail for coin, notoriety
                int pay = 15 * Mathf.Max(1, inst.Realm.Level);
                GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                // Without the Coins prefab nothing is paid, yet the secret is still settled and
                // notoriety still rises.
                if (coins != null) p.GetInventory().AddItem(coins, pay);
                FefRealmPlus.Send("set|" + key + "|secret|done:" + who + " paid for your silence");

                FefRep.Send("noto|1");
                FefCampaign.Log("REALM", p.GetPlayerName() + " keeps " + who + "'s secret - for a price.");
                return who + " presses " + pay + " coins into your hand. \"Not a word.\" (notoriety +1)";
            }
            // a secret already uncovered here, or read the nearest townsperson within 5 m
            if (!string.IsNullOrEmpty(s) && s != "0")
                return s.StartsWith("done:") ? "That secret is settled: " + s.Substring(5) + "."
                    : "You already know " + s.Split(':')[0] + "'s secret. fef secret expose, or fef secret keep.";
            // Only townsfolk with a secret inside this realm count; a slightly enlarged bound of
            // 1.15 includes those near its edge.
            var npc = FefRealmNpc.All.Where(x => x != null && x.Npc != null && !string.IsNullOrEmpty(x.Npc.Secret)
                && inst.Contains(x.transform.position, 1.15f)).OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();
            if (npc == null || Vector3.Distance(npc.transform.position, p.transform.position) > 5f)
                return "Stand near a townsperson (within 5 m) and try again.";
            string gk = "fef_secret_try_" + key + "_" + npc.Npc.Name;
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // One try per person per in-game day, stored on the player; the self test bypasses the
            // limit.
            if (CD.Get(p, gk) == today.ToString(System.Globalization.CultureInfo.InvariantCulture) && !FairySelfTest.Running)
                return npc.Npc.Name + " is on guard around you today. Try again tomorrow.";
            // The try is recorded before the roll, so a failure uses up the day.
            CD.Set(p, gk, today.ToString(System.Globalization.CultureInfo.InvariantCulture));
            int dc = 10 + inst.Realm.Level / 2;
            if (!FefSkills.Check(p, Skill.Insight, dc, "Reading " + npc.Npc.Name, out string line))
                return npc.Npc.Name + " gives nothing away (" + line + ").";
            string text = npc.Npc.Secret.Trim().TrimEnd('.');
            FefSecrets.LastSecret = npc.Npc.Name + ": " + text;
            // Name and text are cleaned before joining with ':', which keeps the name as the first
            // field when read back.
            FefRealmPlus.Send("set|" + key + "|secret|" + FefRep.Clean(npc.Npc.Name) + ":" + FefRep.Clean(text));
            return "(" + line + ") " + npc.Npc.Name + "'s secret: " + text + ".\nfef secret expose - tell the town.  fef secret keep - take their hush money.";
        }
        public static string LastSecret = "";
    }
}

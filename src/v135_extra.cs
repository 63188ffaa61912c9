/*
 * Gives town folk reactions to the local player and adds several player and DM tools around them.
 * A Harmony postfix attaches FefFolkNotice to every realm NPC when it is enabled. Its throttled
 * Update makes the NPC cower during nearby fights, turn toward a close player or back to its
 * starting facing, and greet once with a line chosen from reputation, campaign and character
 * state. FefV135Extra.Init binds the config entries that Tick and FefRandomEncounters later read,
 * and Commands registers the insight and campaign plan console commands. Tavern NPCs get extra
 * IMGUI buttons for rumours, paid performances and fines, and each button returns its reply text
 * through the patched method's result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;

namespace FairyRace
{
    // Town folk turn to face, greet and cower.
    public class FefFolkNotice : MonoBehaviour
    {
        /// <summary>
        /// m_home is the rotation captured in Start. While the player is out of range, the NPC
        /// turns back toward this facing.
        /// </summary>
        FefRealmNpc m_npc; Quaternion m_home;
        /// <summary>
        /// m_greeted is never reset, so each component greets at most once. m_next is the Time.time
        /// before which Update does nothing. Greets and Cowering are static counters shared by all
        /// instances.
        /// </summary>
        bool m_greeted; float m_next; public static int Greets = 0; public static int Cowering = 0;
        /// <summary>
        /// Holds the cower state last sent to the animator, so the bool and trigger are only set
        /// when the fight state changes.
        /// </summary>
        bool m_cowering = false;
        void Start()
        {
            m_npc = GetComponent<FefRealmNpc>(); m_home = transform.rotation;
            // Any exception from the life setup is swallowed, so a failure there does not stop
            // this component from working.
            try { FefLife2.Setup(m_npc, GetComponent<FefFolk>()); } catch { }
        }
        /// <summary>
        /// These components are cached. m_relookAt limits the GetComponent retries for missing ones
        /// to once every half second.
        /// </summary>
        FefFolk m_folk; FefRoutine m_routine; Animator m_anim; float m_relookAt;
        void Update()
        {
            // Every early-return branch below pushes m_next 0.5 to 2 seconds ahead. The
            // close-range path does not, so it runs every frame, which the smooth turn scaled by
            // deltaTime depends on.
            if (m_npc == null || m_npc.Npc == null || Time.time < m_next) return;

            Player me = Player.m_localPlayer;
            if (me == null) return;
            // A null Ambience entry counts as enabled. Only an explicit false switches the
            // behaviour off.
            if (FefRealmLife.Ambience != null && !FefRealmLife.Ambience.Value) return;
            // look the folk script up rarely; cache breaks when the object despawns, so re-look every half-second
            bool relook = Time.time >= m_relookAt; if (relook) m_relookAt = Time.time + 0.5f;
            if (m_folk == null && relook) m_folk = GetComponent<FefFolk>();
            FefFolk fk = m_folk;
            // Uses the folk script's Animator if it has one. Otherwise it uses a child Animator,
            // which the assignment inside the expression finds once and caches.
            Animator anim = fk != null && fk.Anim != null ? fk.Anim : (m_anim != null ? m_anim : (m_anim = m_npc.GetComponentInChildren<Animator>()));
            // Without an animator nothing can play, so the check is retried in 2 seconds.
            if (anim == null) { m_next = Time.time + 2f; return; }
            // cower in a fight instead of wandering off - go back to normal when it is over
            bool fight = FefCombat.Active && FefCombat.InFight(transform.position);
            if (fight != m_cowering)
            {
                // For a seated folk, m_cowering is not updated. The mismatch therefore persists,
                // and this branch is re-checked every second of the fight without ever touching
                // the sit animation.
                if (fk == null || !fk.Seated) // never reset a seated guest's sit
                {
                m_cowering = fight;
                // When cowering starts, any pending emote_stop trigger is cleared first so it
                // cannot cancel the cower at once. When it ends, the bool is cleared and
                // emote_stop is fired.
                try { if (fight) { anim.ResetTrigger("emote_stop"); anim.SetBool("emote_cower", true); } else { anim.SetBool("emote_cower", false); anim.SetTrigger("emote_stop"); } } catch { }
                // Counts each time cowering starts, not how many folk are cowering right now.
                if (fight) Cowering++;
                }
            }
            // During a fight, turning and greeting are skipped and the state is checked again in
            // one second.
            if (fight) { m_next = Time.time + 1f; return; }

            // The height difference is zeroed so the NPC only turns about the vertical axis and
            // stays upright.
            Vector3 d = me.transform.position - transform.position; d.y = 0;
            float dist = d.magnitude;
            bool seated = fk != null && fk.Seated; // inn guests keep their chair
            if (m_routine == null && relook) m_routine = GetComponent<FefRoutine>();
            FefRoutine rs = m_routine;
            // Beyond 9 m the NPC turns back home in 45-degree steps every half second. For
            // example, a 180-degree turn takes four steps, about two seconds.
            if (dist > 9f)
            {
                m_next = Time.time + 0.5f;
                // out of chat distance: turn back to the home facing unless something else moves them
                if (!seated && GetComponent<FefStroll>() == null && rs == null)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, m_home, 45f);
                return;
            }
            // Within 9 m the NPC turns toward the player at 240 degrees per second. The 0.5 m
            // floor keeps a near-zero vector out of LookRotation, and a busy routine keeps its own
            // facing.
            if (!seated && dist > 0.5f && (rs == null || !rs.Busy))
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d.normalized), 240f * Time.deltaTime);
            // The greeting fires only inside 5.5 m and only while no NPC dialog is open.
            if (!m_greeted && dist < 5.5f && FefRealmNpc.Open == null)
            {
                m_greeted = true; Greets++;
                if (!seated) { try { anim.SetTrigger("emote_wave"); } catch { } } // no wave from a seat
                // The text is passed through FefLoc.L before it is shown in the chat bubble above
                // the NPC.
                try { Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.2f, 15f, 5f, "", FefLoc.L(Greeting(me)), false); } catch { }
            }
        }

        /// <summary>
        /// Checks sources in a fixed order and returns the first line it gets. The Random is seeded
        /// from the stable hash of the NPC name plus the player name, so the same pair in the same
        /// world state rolls the same sequence. Every r.Next call made on the way shifts the rolls
        /// that follow it.
        /// </summary>
        string Greeting(Player me)
        {
            System.Random r = new System.Random((m_npc.Npc.Name + me.GetPlayerName()).GetStableHashCode());
            // reputation first
            string here = FefRealm.InstanceAt(transform.position)?.Key ?? "";
            // Any recorded crime at this place overrides every other greeting.
            if (FefRep.Crime(here) > 0) return new[] { "Watch your pockets, everyone. It's the thief.", "I've got my eye on you.", "Don't you dare touch anything." }[r.Next(3)];
            var fac = FefRep.FactionsIn(m_npc.Realm);
            // Takes the first faction in the realm's list with standing of at least 2 as liked,
            // and at most -2 as hated. Hated is tried before liked, each with a 1-in-2 roll.
            string liked = fac.FirstOrDefault(f => FefRep.Standing(f) >= 2);
            string hated = fac.FirstOrDefault(f => FefRep.Standing(f) <= -2);
            if (hated != null && r.Next(2) == 0) return "You've no friends among " + hated + " here.";
            if (liked != null && r.Next(2) == 0) return "Any friend of " + liked + " is welcome here.";
            if (FefRep.Notorious && r.Next(3) == 0) return "I've heard of you. Nothing good.";
            if (FefRep.Famous && r.Next(2) == 0) return "Gods - it's really you! The ones from the songs!";
            // Each source below is tried in turn. A null return falls through to the next one, and
            // sources that take r may consume rolls.
            string seg = FefWorld2.Line(m_npc, r);
            if (seg != null) return seg;
            string aftermath = FefFinale.SparedLine(r);
            if (aftermath != null) return aftermath;
            string doom2 = FefDoom.Line(r);
            if (doom2 != null) return doom2;
            string grudge = FefLieutenant.GrudgeLine(r);
            if (grudge != null) return grudge;
            string dile = FefDilemma.Line(m_npc, r);
            if (dile != null) return dile;
            string rival = FefRival.Line(r);
            if (rival != null) return rival;
            string legacy = FefLegacy.Line(r);
            if (legacy != null) return legacy;
            string season = FefSeason.Line(r);
            if (season != null) return season;
            string sg = FefWorld2.SideLine(r);
            if (sg != null) return sg;
            string ops2 = FefLanguages.NpcLanguage(m_npc.Npc);
            // Used only if the player knows the NPC's language, and then only on a 1-in-3 roll.
            if (ops2 != null && FefLanguages.Knows(me, ops2) && r.Next(3) == 0) return "(in " + ops2 + ") Well met! It's good to hear the old tongue.";
            // live campaign memory: what happened here before, what changed hands
            string memory = m_npc.Realm != null ? FefRealmPlus.RememberLine(here) : "";
            if (!string.IsNullOrEmpty(memory) && r.Next(2) == 0) return memory.Trim();
            string race = Race.Get(me), cls = PlayerClass.Get(me);
            // Fallback pool of four stock lines, plus one line for each matching race, class or
            // title. For example, a titled Bard picks from six lines, each with a 1-in-6 chance.
            var opts = new List<string> { "Well met, traveller.", "Good day to you.", "Mind the mud, friend.", "Another stranger. Interesting times." };
            if (!string.IsNullOrEmpty(race) && race != "Human") opts.Add("Don't see many of your kind here, " + Pretty(race) + ".");
            if (cls == "Wizard" || cls == "Sorcerer" || cls == "Warlock") opts.Add("Keep your sparks to yourself, spellcaster.");
            if (cls == "Cleric" || cls == "Paladin") opts.Add("Bless you, holy one.");
            if (cls == "Bard") opts.Add("Will you be playing at the inn tonight?");
            if (cls == "Barbarian" || cls == "Fighter") opts.Add("You look like you could handle trouble.");
            if (cls == "Rogue") opts.Add("I'm keeping an eye on my purse, mind.");
            var dt = FairyTitles.DisplayFor(me);
            if (!string.IsNullOrEmpty(dt)) opts.Add("Is that " + me.GetPlayerName() + " " + dt.Trim() + "? Here?");
            return opts[r.Next(opts.Count)];
        }
        /// <summary>
        /// Inserts a space at each lowercase-to-uppercase boundary, then lowercases the result, so
        /// "HighElf" becomes "high elf". Null becomes an empty string.
        /// </summary>
        static string Pretty(string id) { return Regex.Replace(id ?? "", "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant(); }
    }
    [HarmonyPatch(typeof(FefRealmNpc), "OnEnable")]
    public static class FefFolkNotice_Patch
    {
        /// <summary>
        /// The null check keeps a re-enabled NPC from getting a second FefFolkNotice.
        /// </summary>
        static void Postfix(FefRealmNpc __instance) { if (__instance.GetComponent<FefFolkNotice>() == null) __instance.gameObject.AddComponent<FefFolkNotice>(); }
    }

    // Item 64 (mid): config surface, insight key and commands.
    public static class FefV135Extra
    {
        /// <summary>
        /// These four entries stay null until Init binds them.
        /// </summary>
        public static ConfigEntry<bool> RandomEncounters;
        public static ConfigEntry<float> EncounterChance;
        public static ConfigEntry<float> UiScale;
        public static ConfigEntry<KeyboardShortcut> InsightKey;

        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            // Random encounters are off by default.
            RandomEncounters = cfg.Bind("3 Campaign and DM", "RandomEncounters", false, FairyRacePlugin.AdminOnly("Random encounters out in the world: once an in-game hour, a 2014-rules encounter for the biome can find you (not in a base, dungeon, realm, boat or fight)."));
            // The range limits the chance to 0 through 1. It is compared with
            // UnityEngine.Random.value once per in-game hour.
            EncounterChance = cfg.Bind("3 Campaign and DM", "RandomEncounterChance", 0.08f, FairyRacePlugin.AdminOnly("Chance per in-game hour of a random encounter (0.08 = 8%).", new AcceptableValueRange<float>(0f, 1f)));
            UiScale = cfg.Bind("1 Interface", "Scale", 1.0f, new ConfigDescription("Scale for the mod's own windows and HUD text (on top of the screen-size scaling).", new AcceptableValueRange<float>(0.75f, 2.0f)));
            FefInventoryUi.Bind(cfg);
            FefAccessibility.Bind(cfg);
            // Defaults to KeyCode.None, which Down treats as unbound.
            InsightKey = FefHotkeys.Bind(cfg, "Insight", new KeyboardShortcut(KeyCode.None), "Read the creature you look at with Wisdom (Insight).");
        }

        public static void Commands()
        {
            // Runs on the local client only and prints the Insight result to the console.
            FefAdmin.Add("insight", "Read the creature you look at: Wisdom (Insight) tells you how hurt it is and who it means to go for.", false).Local = a =>
            {
                FefAdmin.Out(FefInsight.Do(Player.m_localPlayer));
            };
            var pl = FefAdmin.Add("campaign plan", "DM: the session planner - chapters to come, choices, open quests and what each place remembers.", true);
            // The local handler passes the command on through ServerLocal. The server side answers
            // with the planner text.
            pl.Local = a => FefAdmin.ServerLocal(pl, a);
            pl.Server = a => FefPlanner.Text();
        }

        /// <summary>
        /// Reads the hotkey only while the player is not typing, then advances the random encounter
        /// clock.
        /// </summary>
        public static void Tick(Player p)
        {
            if (Down(InsightKey) && !FefKeys.Typing)
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefInsight.Do(p)));
            FefRandomEncounters.Tick(p);
        }
        /// <summary>
        /// Returns false for a missing entry or a None main key, so an unbound shortcut never
        /// fires.
        /// </summary>
        static bool Down(ConfigEntry<KeyboardShortcut> k) { return k != null && k.Value.MainKey != KeyCode.None && k.Value.IsDown(); }
    }

    // Item 42: Insight - read how hurt a creature is and who it means to go for.
    public static class FefInsight
    {
        /// <summary>
        /// Targets the hovered creature, falling back to FefShove.Target with 25 as its distance
        /// argument. The six-second cooldown is static, so it is shared by every caller. The
        /// cooldown starts once a valid target is found, so a failed check still uses it up.
        /// </summary>
        public static string Do(Player p)
        {
            if (p == null) return "fef: no character loaded.";
            Character c = null;
            try { c = p.GetHoverCreature(); } catch { }
            if (c == null) c = FefShove.Target(p, 25f);
            if (c == null || c is Player) return "Look at a creature first.";
            if (Time.time < s_ready) return "Give it a moment - you're still reading it.";
            s_ready = Time.time + 6f;
            string nm = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
            // The DC is the biome DC plus 4 against bosses.
            int dc = FefSkills.BiomeDc(c.transform.position) + (c.IsBoss() ? 4 : 0);
            string line;
            if (!FefSkills.Check(p, Skill.Insight, dc, "Reading " + nm, out line))
                return nm + " gives nothing away (" + line + ").";
            float hp = c.GetHealthPercentage();
            // The comparisons are strict. For example, 0.75 gives "lightly wounded", and exactly
            // 0.3 falls through to "on its last legs".
            string state = hp > 0.9f ? "unhurt" : hp > 0.6f ? "lightly wounded" : hp > 0.3f ? "badly wounded" : "on its last legs";
            string target = "";
            var ai = c.GetComponent<MonsterAI>();
            if (ai != null)
            {
                Character t = null;
                try { t = ai.GetTargetCreature(); } catch { }
                // Names the creature's current target. With no target, it says it has not noticed
                // you only if the AI is not alerted.
                if (t != null) target = (t == p ? " It means to go for you." : " Its eyes are on " + (t is Player pp ? pp.GetPlayerName() : Localization.instance?.Localize(t.m_name) ?? t.m_name) + ".");
                else if (!ai.IsAlerted()) target = " It hasn't noticed you.";
            }
            // The full text goes back to the caller, while the centre message shows only the name
            // and the state.
            string full = nm + " is " + state + " (about " + Mathf.RoundToInt(hp * 100f) + "%)." + target + " (" + line + ")";
            p.Message(MessageHud.MessageType.Center, FefLoc.L(nm + ": " + state));
            return full;
        }
        /// <summary>
        /// Starts at zero, so the first read is never delayed.
        /// </summary>
        static float s_ready;
    }

    // item 64: tavern extras - rumours, a performance, fine payment
    [HarmonyPatch(typeof(FefRealmPlus), "NpcButtons")]
    public static class FefTavernExtras_Patch
    {
        /// <summary>
        /// Runs inside NpcButtons' IMGUI drawing, so these buttons are laid out on the same frame
        /// in one horizontal row. A click overwrites __result with the reply text.
        /// </summary>
        static void Postfix(FefRealmNpc npc, Player p, ref string __result)
        {
            try
            {
                if (npc == null || p == null || npc.Npc == null || npc.Realm == null) return;
                // Innkeepers, alewives and keepers get all the buttons. Regulars get only the
                // rumour button.
                bool tav = npc.Keeper || (npc.Npc.Role ?? "").Contains("innkeeper") || (npc.Npc.Role ?? "").Contains("alewife");
                bool reg = npc.Npc.Role == "regular" || (npc.Npc.Role ?? "").Contains("old regular");
                if (!tav && !reg) return;
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(FefLoc.L("Any rumours?"), FefImgui.Button, GUILayout.Height(32))) __result = FefLoc.L(FefRumours.Tell(npc));
                if (tav && npc.Realm.Tavern != null && GUILayout.Button(FefLoc.L("Perform for coin"), FefImgui.Button, GUILayout.Height(32)))
                    __result = FefLoc.L(FefTavernPerform.Do(npc, p));
                // crime catchup (item 29): pay the fine, reputation goes back up
                var here = FefRealm.InstanceAt(npc.transform.position);
                int crime = here != null ? FefRep.Crime(here.Key) : 0;
                if (tav && crime > 0)
                {
                    // Worked example: realm level 3 and 2 crimes give 25 × 3 × 2 = 150. Level 0 is
                    // counted as 1.
                    int fine = 25 * Mathf.Max(1, npc.Realm.Level) * crime;
                    if (GUILayout.Button(FefLoc.L("Pay your fine (" + fine + ")"), FefImgui.Button, GUILayout.Height(32)))
                    {
                        if (FenringTalk.CountCoins(p) < fine) __result = FefLoc.L("\"That's " + fine + " coins. Come back when you have it - and keep your hands to yourself.\"");
                        else { FenringTalk.SpendCoins(p, fine); FefRep.Send("crime|" + here.Key + "|" + (-crime)); __result = FefLoc.L("\"Paid in full. We'll call it forgotten. Mostly.\""); }
                    }
                }
                GUILayout.EndHorizontal();
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("tavern extras: " + e.Message); }
        }
    }

    public static class FefTavernPerform
    {
        // 2014 skill use: perform (bards and entertainers get advantage) vs a DC - a good night pays coin
        public static string Do(FefRealmNpc npc, Player p)
        {
            var here = FefRealm.InstanceAt(npc.transform.position);
            // One performance per in-game day per place. The day string is stored per player under
            // a key built from the instance key, or from the realm seed when there is no instance.
            string key = "fef_perf_" + (here != null ? here.Key : npc.Realm.Seed);
            int day = FefRealmPlus.Day;
            if (CD.Get(p, key, "") == day.ToString(CultureInfo.InvariantCulture))
                return "\"You've had your turn tonight. Come back tomorrow.\"";
            CD.Set(p, key, day.ToString(CultureInfo.InvariantCulture));
            bool like = FairyBackgrounds.Is(p, "Entertainer");
            int adv = (like || PlayerClass.Get(p) == "Bard") ? 1 : 0;
            // The DC is 10 plus half the realm level, capped at 6, so it ranges from 10 to 16. For
            // example, level 7 gives 13.
            int dc = 10 + Mathf.Clamp(npc.Realm.Level / 2, 0, 6);
            string line;
            bool ok = FefSkills.Check(p, Skill.Performance, dc, "Performing at the inn", out line, adv);
            int total = 0;
            // Reads the roll total and the DC back out of the check's text to get the margin. If
            // the text does not match this pattern, the margin stays 0.
            var mm = Regex.Match(line, @"= (\d+) vs DC (\d+)");
            if (mm.Success) total = int.Parse(mm.Groups[1].Value) - int.Parse(mm.Groups[2].Value);
            if (!ok) return "The room talks over you. Somebody throws a crust. (" + line + ")";
            // Worked example: margin 4, level 3, Entertainer gives (5 + 8 + 6) × 2 = 38. Bards get
            // advantage but not double pay.
            int coin = (5 + Mathf.Max(0, total) * 2 + npc.Realm.Level * 2) * (like ? 2 : 1);
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (prefab != null) p.GetInventory().AddItem(prefab, coin);
            FefV135World.Cheer(p, "a good night");
            // A margin of 8 or more earns the chorus line.
            return (total >= 8 ? "The whole room joins the chorus! " : "A warm round of applause. ") + "You earn " + coin + " coins. (" + line + ")";
        }
    }

    // item 64: rumours the folk actually know
    public static class FefRumours
    {
        /// <summary>
        /// Every return path of Tell stores its line here.
        /// </summary>
        public static string LastRumour = "";
        static readonly string[] Templates = new[]
        {
            "They say {place} has had trouble lately. {hook}",
            "A pedlar from {place} swore blind: {hook}",
            "Don't repeat this, but {place}... {hook}",
            "My cousin went to {place} and came back pale. {hook}"
        };

        public static string Tell(FefRealmNpc npc)
        {
            var here = FefRealm.InstanceAt(npc.transform.position);
            string eh = here != null ? here.Key : "";
            // a different rumour every visit - the seed folds in how many rumours you've heard
            var r = new System.Random((npc.Npc.Name + "/" + FefRealmPlus.Day + "/" + (CD.GetInt(Player.m_localPlayer, "fef_rumours") + 1)).GetStableHashCode());
            CD.Set(Player.m_localPlayer, "fef_rumours", (CD.GetInt(Player.m_localPlayer, "fef_rumours") + 1).ToString(CultureInfo.InvariantCulture));
            // often the rumour is about where the story is - the player is being sent somewhere
            var camp = FefRealmPlus.Campaign;
            // The index check skips campaigns whose Current is past the last chapter.
            if (camp != null && camp.Current < camp.Chapters.Count)
            {
                var ch = camp.Chapters[camp.Current];
                // Points away from here, and only on a 1-in-3 roll.
                if (ch.Realm != eh && r.Next(3) == 0)
                    return LastRumour = "\"Folk talk of nothing but " + FefRealmPlus.RealmName(ch.Realm) + " these days. " + (!string.IsNullOrEmpty(camp.Villain) ? "They say " + camp.Villain + "'s hand is in it. " : "") + "Someone ought to " + (ch.Goal ?? "do something").TrimEnd('.').ToLowerInvariant() + ".\"";
            }
            // Picks among realms other than the current one, using the generated story's hook, or
            // the stock line when there is none or generation throws.
            var others = FefRealm.Records.Where(rr => rr.Key != eh).ToList();
            if (others.Count == 0) return LastRumour = "\"Rumours? Nothing ever happens round here. Which is how we like it.\"";
            var r2 = others[r.Next(others.Count)];
            string hook = "";
            try { var rg = FefRealm.Gen(r2); hook = rg.Story != null ? (rg.Story.Hook ?? "") : ""; } catch { }
            if (string.IsNullOrEmpty(hook)) hook = "Strange lights at night, and nobody will say why.";
            string tpl = Templates[r.Next(Templates.Length)].Replace("{place}", r2.Name).Replace("{hook}", hook);
            return LastRumour = "\"" + tpl + "\"";
        }
    }

    public static class FefPlanner
    {
        // Item 57: the DM's session planner - every leg of the campaign, every open thread, every place's
        // memory, as one command (fef campaign plan).
        public static string Text()
        {
            // Loads the server-side campaign data before reading it.
            FefRealmPlus.ServerLoad();
            var sb = new StringBuilder();
            var c = FefRealmPlus.Campaign;
            if (c == null) sb.AppendLine("No campaign is running (fef campaign roll|build|load).");
            else
            {
                sb.AppendLine("Campaign: " + c.Name + (string.IsNullOrEmpty(c.Villain) ? "" : " - villain: " + c.Villain));
                for (int i = 0; i < c.Chapters.Count; i++)
                {
                    var ch = c.Chapters[i];
                    // Finished chapters are marked as won, and only the current index is marked as
                    // now.
                    string mark = ch.Done ? "[won] " : i == c.Current ? "[NOW] " : "[ ]   ";
                    sb.AppendLine(mark + ch.Title + " - " + ch.Goal + " (" + FefRealmPlus.RealmName(ch.Realm) + ")");
                }
                var opts = FefStory.Choices();
                sb.AppendLine(opts.Count == 0 ? "No choices written yet (fef campaign choice <text>)." : "Choices: " + string.Join("; ", opts));
            }
            var qs = FefRealmPlus.QuestList.Where(q => q.Status == "accepted" || q.Status == "open").ToList();
            // Lists at most eight open or accepted quests. The loop below lists at most twelve
            // realms.
            sb.AppendLine("Quests: " + (qs.Count == 0 ? "none open" : string.Join("; ", qs.Take(8).Select(q => q.Title + " (" + q.Status + ")"))));
            foreach (var r in FefRealm.Records.Take(12))
            {
                // Memory keys whose value is not "0" count as learned. A realm with no entry shows
                // as not visited.
                var learned = FefRealmPlus.Memory.TryGetValue(r.Key, out var m) ? m.Where(kv => kv.Value != "0").Select(kv => kv.Key).ToList() : new List<string>();
                sb.AppendLine("  " + r.Name + " (level " + r.Level + "): " + (learned.Count == 0 ? "not visited" : string.Join(", ", learned)));
            }
            return sb.ToString().TrimEnd();
        }
    }

    // item 49: random encounters out in the world - an in-game hour can bring one, 2014 rules
    public static class FefRandomEncounters
    {
        /// <summary>
        /// Holds the tier and encounter text of the most recent encounter.
        /// </summary>
        public static string Last = "";

        /// <summary>
        /// Returns true, with the reason in why, when no encounter should start. A null player
        /// counts as safe, as does being within 40 of a player base. If the base check throws, it
        /// simply does not count.
        /// </summary>
        public static bool Safe(Player p, out string why)
        {
            why = null;
            if (p == null || p.IsDead()) { why = "dead"; return true; }
            if (FefRealm.InstanceAt(p.transform.position) != null) { why = "in a realm"; return true; }
            if (p.InInterior()) { why = "in a dungeon"; return true; }
            if (p.IsAttached() || p.GetStandingOnShip() != null) { why = "aboard"; return true; }
            if (FefCombat.Active) { why = "in a fight"; return true; }
            try { if (EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.PlayerBase, 40f)) { why = "home"; return true; } } catch { }
            if (p.IsSleeping() || p.InCutscene()) { why = "asleep"; return true; }
            return false;
        }

        /// <summary>
        /// -1 means the hour clock has not been primed yet.
        /// </summary>
        static int s_lastHour = -1;
        public static void Tick(Player p)
        {
            if (FefV135Extra.RandomEncounters == null || !FefV135Extra.RandomEncounters.Value || EnvMan.instance == null || FefWild.On) return;
            // Absolute in-game hour. For example, day 3 at day fraction 0.5 gives 72 + 12 = 84.
            int hour = Mathf.FloorToInt(EnvMan.instance.GetDay() * 24f + EnvMan.instance.GetDayFraction() * 24f);
            // The first tick only records the hour, so loading in never rolls an encounter.
            if (s_lastHour < 0) { s_lastHour = hour; return; }
            if (hour == s_lastHour) return;
            // The hour is recorded before the safety check, so an hour spent safe is lost rather
            // than deferred.
            s_lastHour = hour;
            if (Safe(p, out string why)) return;
            if (UnityEngine.Random.value >= FefV135Extra.EncounterChance.Value) return;
            float roll = UnityEngine.Random.value;
            // The tier split is easy 40%, medium 40% and hard 20%.
            string tier = roll < 0.4f ? "easy" : roll < 0.8f ? "medium" : "hard";
            string qq = FefDm.Encounter(p, tier);
            Last = tier + ": " + qq;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Ambush!"));
            FefCampaign.Log("NOTE", p.GetPlayerName(), "Random encounter (" + tier + ")");
        }
    }
}

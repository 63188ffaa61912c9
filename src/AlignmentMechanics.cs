/*
 * Alignment is stored as a code on the player, and other clients read it from a mirrored copy. The
 * sheet tab writes it through Set, and opt-in drift writes it through Act, which keeps per-kind
 * act counters fed by the death, heal and build-damage patches. Deities, paladin oaths and the
 * shrine cooldown all read the same value through Get. FefAllowed holds admin toggles for races
 * and classes and warns the local player on spawn or on a toggle change when their own race or
 * class is switched off. The animation patches force test inputs and clear the falling pose while
 * an airborne local player attacks or blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Alignment (9 D&D alignments plus unaligned) as a real mechanic:
    //  - chosen freely at the first sheet open (Sheet tab), changed later at
    //    a shrine (Sacrificial Stones / boss altar), min 3 days between changes
    //  - deities only grant full power to alignment-compatible characters
    //  - paladin oath warnings
    //  - Protection from Evil and Good is read from the active buff
    //  - alignment is mirrored on the character tag so other players can read it
    //    on the inspect panel
    //  - acts drift it (opt-in, AlignmentDrift): cruelty to beasts and tamed
    //    creatures, slaying evil, healing others, breaking others' builds
    public static class FefAlignment
    {
        /// <summary>
        /// Key holds the alignment code. ChangedKey holds, as a string, the day number of the last
        /// non-free change, which DaysUntilChange parses.
        /// </summary>
        public const string Key = "fef_alignment";
        public const string ChangedKey = "fef_alignment_day";

        /// <summary>
        /// The order matters: DrawTab lays out the first nine as a 3x3 grid, with rows for lawful,
        /// neutral and chaotic and columns for good, neutral and evil. Index 9, "U", gets its own
        /// button. Set ignores any code that is not in this array.
        /// </summary>
        public static readonly string[] Codes = { "LG", "NG", "CG", "LN", "N", "CN", "LE", "NE", "CE", "U" };

        /// <summary>
        /// This stays null until Init runs, and Act and the patches treat null the same as off.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> Drift;

        /// <summary>
        /// Counts are keyed only by the kind string ("cruelty", "slay_evil", "mercy", "vandal"),
        /// not by character, and they live only in memory.
        /// </summary>
        static readonly Dictionary<string, int> s_acts = new Dictionary<string, int>();

        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            // Defaults to off, so no act moves alignment unless an admin enables it.
            Drift = cfg.Bind("2 House Rules", "AlignmentDrift", false, FairyRacePlugin.AdminOnly(
                "Repeated acts nudge your alignment one step (killing passive animals, breaking others' builds, " +
                "healing allies, giving to traders...)."));
        }

        public static string Long(string code)
        {
            // Any other input, including "U", null or an empty string, falls to "unaligned".
            switch (code)
            {
                case "LG": return "lawful good";
                case "NG": return "neutral good";
                case "CG": return "chaotic good";
                case "LN": return "lawful neutral";
                case "N": return "true neutral";
                case "CN": return "chaotic neutral";
                case "LE": return "lawful evil";
                case "NE": return "neutral evil";
                case "CE": return "chaotic evil";
                default: return "unaligned";
            }
        }

        // Capitalised form for headings and buttons ("Chaotic evil").
        public static string Title(string code)
        {
            // Long always returns a non-empty string, so t[0] exists even for unknown codes.
            string t = Long(code);
            return char.ToUpperInvariant(t[0]) + t.Substring(1);
        }

        /// <summary>
        /// A null player reads as unaligned.
        /// </summary>
        public static string Get(Player p)
        {
            if (p == null) return "U";
            // the owner reads their own local tag; others read their authoritative
            // mirror, so two clients never disagree about the same character
            string own = (p == Player.m_localPlayer || (p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner()))
                ? CD.Get(p, Key) : CD.ReadMirror(p, Key);
            // A missing or empty tag becomes "U", so callers never get an empty code.
            return string.IsNullOrEmpty(own) ? "U" : own;
        }

        /// <summary>
        /// This reads only the local tag, not the mirror. A stored "U" counts as chosen, so picking
        /// Unaligned ends the free first choice.
        /// </summary>
        public static bool HasChosen(Player p) { return !string.IsNullOrEmpty(CD.Get(p, Key)); }

        // set the alignment (no position check) and mirror it; a non-free change
        // stamps the day so the next shrine change has to wait
        public static void Set(Player p, string code, bool free)
        {
            // An unknown code returns here with no write, no journal entry and no message.
            if (!Array.Exists(Codes, c => c == code)) return;
            CD.Set(p, Key, code);
            CD.Mirror(p, Key, code);
            // A free change leaves no stamp, so the first pick starts no cooldown. The same
            // happens when EnvMan is missing, and DaysUntilChange then returns 0.
            if (!free && EnvMan.instance != null) CD.Set(p, ChangedKey, EnvMan.instance.GetDay().ToString());
            FairyJournal.Log(p, "Alignment: " + Long(code));
            // The warning is computed after the write, so it judges the new alignment.
            string warn = OathWarning(p);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Alignment: " + Title(code) +
                (warn != null ? " - " + warn : "")), 0, null);
        }

        // axis values -1/0/1 (Law: -1 chaos, 0 neutral, 1 law; Good: -1 evil, 0 neutral, 1 good)
        public static int Law(string c) { return c == "U" ? 0 : (c[0] == 'L' ? 1 : (c[0] == 'C' ? -1 : 0)); }
        /// <summary>
        /// Only the second letter decides, for example "CE" gives -1, "LN" gives 0 and "NG" gives
        /// 1. "N" and "U" are caught first because they have no second letter.
        /// </summary>
        public static int Good(string c) { return (c == "U" || c == "N") ? 0 : (c.EndsWith("G") ? 1 : (c.EndsWith("E") ? -1 : 0)); }

        // the nine codes from the two axes (the unaligned `U` state is set, not derived)
        public static string FromAxes(int law, int good)
        {
            // Clamping keeps drift on the grid. For example, "CE" (-1,-1) plus a vandal step
            // (-1,-1) gives (-2,-2), which clamps back to "CE", so Act sees no change.
            law = Mathf.Clamp(law, -1, 1); good = Mathf.Clamp(good, -1, 1);
            // The general branch would build "NN" for (0,0), which is not a valid code.
            if (law == 0 && good == 0) return "N";
            // For example, law 1 and good 0 give "LN", and law 0 and good -1 give "NE".
            return (law > 0 ? "L" : law < 0 ? "C" : "N") + (good > 0 ? "G" : good < 0 ? "E" : "N");
        }

        // Is the character's alignment compatible with a deity's (at most one step
        // off on each axis)? Unaligned characters are compatible with everything.
        public static bool DeityCompatible(Player p, string deity)
        {
            string me = Get(p);
            // Unaligned passes before the deity's alignment is even looked up.
            if (me == "U") return true;
            string deityAlign = FefFeats120.DeityAlignment(deity);
            // For example, "LG" (1,1) against "NE" (0,-1) gives a law gap of 1 but a good gap of
            // 2, so it is incompatible. "N" (0,0) is within one step of all nine codes.
            return Mathf.Abs(Law(me) - Law(deityAlign)) <= 1 && Mathf.Abs(Good(me) - Good(deityAlign)) <= 1;
        }

        public static string OathWarning(Player p)
        {
            // Only paladins get a warning; everyone else gets null.
            if (PlayerClass.Get(p) != "Paladin") return null;
            string me = Get(p);
            string oath = Subclass.Get(p);
            // Devotion needs exactly "LG". Ancients only rejects the evil column (LE, NE, CE), so
            // unaligned passes Ancients but fails Devotion.
            if (oath == "Devotion" && me != "LG") return "the Oath of Devotion expects a lawful good paladin";
            if (oath == "Ancients" && Good(me) < 0) return "the Oath of the Green expects a good or neutral paladin";
            return null;
        }

        public static bool ProtectedFromEvil(Player p)
        {
            // Either the active spell buff or the PurityOfSpirit subclass feature counts.
            return FefSpellData.BuffOn(p, FairyAbility.ProtectionFromEvilAndGood) || FefSubclassLadder.PurityOfSpirit(p);
        }

        public static bool NearShrine(Player p)
        {
            if (p == null) return false;
            // This runs a 10 m physics overlap around the player on every call, and DrawTab calls
            // it on each GUI pass. A collider counts when a parent carries BossStone or
            // OfferingBowl.
            foreach (Collider c in Physics.OverlapSphere(p.transform.position, 10f))
            {
                if (c == null) continue;
                if (c.GetComponentInParent<BossStone>() != null || c.GetComponentInParent<OfferingBowl>() != null)
                    return true;
            }
            return false;
        }

        public static int DaysUntilChange(Player p)
        {
            // With no alignment chosen or no EnvMan, there is nothing to wait for.
            if (!HasChosen(p) || EnvMan.instance == null) return 0;
            string stamp = CD.Get(p, ChangedKey);
            int day;
            // A missing or unparsable stamp also means no wait.
            if (string.IsNullOrEmpty(stamp) || !int.TryParse(stamp, out day)) return 0;
            // For example, a change stamped on day 10, read on day 11, gives 10+3-11 = 2 days to
            // wait. From day 13 onward the result is 0.
            return Mathf.Max(0, day + 3 - EnvMan.instance.GetDay());
        }

        // every fifth act of a kind moves the alignment one step along the given axes
        public static void Act(Player p, string kind, int law, int good)
        {
            // Counters are untouched unless drift is on and the player is the local one.
            if (Drift == null || !Drift.Value || p == null || p != Player.m_localPlayer) return;
            int n;
            // The counter increments first. On the fifth call it resets to 0 before the alignment
            // is checked, so acts by an unaligned character, or a clamped no-op step, still use up
            // the batch.
            s_acts[kind] = (s_acts.TryGetValue(kind, out n) ? n : 0) + 1;
            if (s_acts[kind] < 5) return;
            s_acts[kind] = 0;
            string cur = Get(p);
            // Unaligned characters never drift.
            if (cur == "U") return;
            string next = FromAxes(Law(cur) + law, Good(cur) + good);
            if (next == cur) return;
            // Unlike Set, drift writes no day stamp, so it never starts or extends the shrine
            // cooldown. FromAxes only yields valid codes, so no check is needed.
            CD.Set(p, Key, next);
            CD.Mirror(p, Key, next);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Your deeds shift you toward " + Long(next) + "."), 0, null);
            FairyJournal.Log(p, "Alignment drifted to " + Long(next));
        }

        /// <summary>
        /// This is an immediate-mode GUI, redrawn each pass. sel styles the button of the current
        /// alignment and btn styles all the others.
        /// </summary>
        public static void DrawTab(Player p, GUIStyle h, GUIStyle txt, GUIStyle small, GUIStyle btn, GUIStyle sel)
        {
            GUILayout.Label(FefLoc.L("Alignment"), h);
            string cur = Get(p);
            GUILayout.Label(FefLoc.L("You are " + Long(cur) + "."), txt);
            // The first pick is free: no shrine, no cooldown and no stamp. Once it is written,
            // later passes see HasChosen as true.
            bool free = !HasChosen(p);
            int wait = DaysUntilChange(p);
            bool shrine = NearShrine(p);
            // After the first pick, a change needs both a nearby shrine and a finished wait.
            bool canChange = free || (shrine && wait == 0);
            GUILayout.Label(FefLoc.L(free
                ? "Choose freely now. Later changes need a shrine (Sacrificial Stones or a boss altar) and three days between changes."
                : !shrine
                    ? "Stand near a shrine (the Sacrificial Stones or a boss altar) to change it."
                    : wait > 0
                        ? "You can change it again in " + wait + " day" + (wait == 1 ? "" : "s") + "."
                        : "The shrine is quiet. You may change your alignment."), small);

            for (int row = 0; row < 3; row++)
            {
                GUILayout.BeginHorizontal();
                for (int col = 0; col < 3; col++)
                {
                    // row*3+col walks Codes indices 0 to 8 in grid order.
                    string code = Codes[row * 3 + col];
                    // GUI.enabled is set per button and restored to true afterwards, so controls
                    // drawn later on the sheet stay usable.
                    GUI.enabled = canChange;
                    if (GUILayout.Button(FefLoc.L(Title(code)), code == cur ? sel : btn, GUILayout.Width(200f), GUILayout.Height(30f)))
                        Set(p, code, free);
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }

            // The tenth code, "U", follows the same enabling rule as the grid.
            GUI.enabled = canChange;
            if (GUILayout.Button(FefLoc.L("Unaligned"), cur == "U" ? sel : btn, GUILayout.Width(200f), GUILayout.Height(30f)))
                Set(p, "U", free);
            GUI.enabled = true;

            GUILayout.Space(6f);
            string deity = FairyDeities.Get(p);
            // The deity line appears only when the player has a deity.
            if (!string.IsNullOrEmpty(deity))
            {
                GUILayout.Label(FefLoc.L(deity + " (" + Long(FefFeats120.DeityAlignment(deity)) + "): " +
                    (DeityCompatible(p, deity)
                        ? "your faith is in harmony - the boon works."
                        : "too far from your god's alignment - the boon is silent.")), small);
            }
            string warn = OathWarning(p);
            if (warn != null)
                GUILayout.Label(FefLoc.L("Note: " + warn + "."), small);
            GUILayout.Label(FefLoc.L("Alignment matters for deity boons, paladin oaths, Protection from Evil and Good, and is shown to other players on the inspect panel."), small);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class FefAlignment_Kill_Patch
    {
        /// <summary>
        /// This runs before any non-player character dies, and it only counts kills where the last
        /// hit came from the local player.
        /// </summary>
        static void Prefix(Character __instance)
        {
            Player p = Player.m_localPlayer;
            if (p == null || __instance == null || __instance.IsPlayer() || FefAlignment.Drift == null || !FefAlignment.Drift.Value) return;
            if (__instance.m_lastHit == null || __instance.m_lastHit.GetAttacker() != p) return;
            FefProfile prof = FefCreatures.Of(__instance);
            // Killing an animal-AI beast or any tamed creature counts as cruelty. The early return
            // keeps a tamed evil creature from also counting as slaying evil.
            if ((prof.Type == CreatureType.Beast && __instance.GetBaseAI() is AnimalAI) || __instance.IsTamed())
            {
                FefAlignment.Act(p, "cruelty", 0, -1);
                return;
            }
            // Any other kill counts as slaying evil only when the creature's profile sits on the
            // evil side of the good axis.
            if (FefAlignment.Good(prof.Alignment) < 0)
                FefAlignment.Act(p, "slay_evil", 0, 1);
        }
    }

    [HarmonyPatch(typeof(Character), "Heal")]
    public static class FefAlignment_Heal_Patch
    {
        /// <summary>
        /// This counts only a heal of 20 or more given to another player while a spell is in
        /// progress. The drift setting is checked inside Act.
        /// </summary>
        static void Postfix(Character __instance, float hp)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            Player target = __instance as Player;
            if (target == null || target == me || hp < 20f || !FairyCombat.CurrentSpell.HasValue) return;
            FefAlignment.Act(me, "mercy", 0, 1);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    public static class FefAlignment_Build_Patch
    {
        static void Prefix(WearNTear __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            // Only damage dealt by the local player is counted, and only when drift is on.
            if (p == null || hit == null || hit.GetAttacker() != p || FefAlignment.Drift == null || !FefAlignment.Drift.Value) return;
            Piece piece = __instance.GetComponent<Piece>();
            // Pieces with creator 0 and the player's own pieces are ignored. Each damage call is
            // one act, so five hits on someone else's piece trigger a shift.
            if (piece != null && piece.GetCreator() != 0L && piece.GetCreator() != p.GetPlayerID())
                FefAlignment.Act(p, "vandal", -1, -1);
        }
    }

    // Which races and classes the DM allows on this world.
    public static class FefAllowed
    {
        public const string RaceSection = "2 Allowed races";
        public const string ClassSection = "2 Allowed classes";
        public const string BlockedMessage = "The DM has turned that off for this world.";

        /// <summary>
        /// Incremented every time any race or class toggle changes value.
        /// </summary>
        public static int Version;

        /// <summary>
        /// Ids are matched case-insensitively in both tables.
        /// </summary>
        static readonly Dictionary<string, ConfigEntry<bool>> s_races = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, ConfigEntry<bool>> s_classes = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);

        public static IEnumerable<string> RaceIds()
        {
            // Human and Fairy are always listed, ahead of the defined races, and Distinct drops
            // case-insensitive duplicates.
            return new[] { "Human", "Fairy" }.Concat(RaceDefs.All.Select(r => r.Id)).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        public static IEnumerable<string> ClassIds()
        {
            return ClassDefs.All.Select(c => c.Id);
        }

        /// <summary>
        /// Repeat calls skip ids that are already bound, so no entry gets a second SettingChanged
        /// handler.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            foreach (string id in RaceIds())
            {
                if (s_races.ContainsKey(id)) continue;
                ConfigEntry<bool> entry = cfg.Bind(RaceSection, id, true, FairyRacePlugin.AdminOnly(
                    "Players can pick the " + id + " race. Off = hidden on the character sheet; characters who already have it keep it. Console: fef race enable|disable " + id + "."));
                string raceId = id;
                // Each handler passes its own entry's id and kind to Changed.
                entry.SettingChanged += (s, a) => Changed(true, raceId);
                s_races[id] = entry;
            }
            foreach (string id in ClassIds())
            {
                if (s_classes.ContainsKey(id)) continue;
                ConfigEntry<bool> entry = cfg.Bind(ClassSection, id, true, FairyRacePlugin.AdminOnly(
                    "Players can pick the " + id + " class (also as a multiclass). Off = hidden on the character sheet; characters who already have it keep it. Console: fef class enable|disable " + id + "."));
                string classId = id;
                entry.SettingChanged += (s, a) => Changed(false, classId);
                s_classes[id] = entry;
            }
        }

        public static bool RaceAllowed(string id)
        {
            ConfigEntry<bool> e;
            // A null or empty race reads as "Human". Ids with no entry count as allowed.
            return !s_races.TryGetValue(string.IsNullOrEmpty(id) ? "Human" : id, out e) || e.Value;
        }

        public static bool ClassAllowed(string id)
        {
            ConfigEntry<bool> e;
            // An empty class id (no class) and unknown ids count as allowed.
            return string.IsNullOrEmpty(id) || !s_classes.TryGetValue(id, out e) || e.Value;
        }

        public static ConfigEntry<bool> RaceEntry(string id)
        {
            ConfigEntry<bool> e;
            // Null is looked up as "", so the call returns null instead of failing on a null key.
            return s_races.TryGetValue(id ?? "", out e) ? e : null;
        }

        public static ConfigEntry<bool> ClassEntry(string id)
        {
            ConfigEntry<bool> e;
            return s_classes.TryGetValue(id ?? "", out e) ? e : null;
        }

        static Dictionary<string, ConfigEntry<bool>> Table(bool race)
        {
            return race ? s_races : s_classes;
        }

        // switch one id (or "all") on or off; returns the entries that actually changed
        public static List<ConfigEntry<bool>> Set(bool race, string id, bool on)
        {
            var changed = new List<ConfigEntry<bool>>();
            foreach (KeyValuePair<string, ConfigEntry<bool>> kv in Table(race))
            {
                // id must not be null. "all" matches every entry in the chosen table.
                if (!id.Equals("all", StringComparison.OrdinalIgnoreCase) && !kv.Key.Equals(id, StringComparison.OrdinalIgnoreCase)) continue;
                // Entries already at the requested value are skipped. Assigning Value raises
                // SettingChanged, which calls Changed for each real change.
                if (kv.Value.Value == on) continue;
                kv.Value.Value = on;
                changed.Add(kv.Value);
            }
            return changed;
        }

        public static string Listing(bool race)
        {
            Dictionary<string, ConfigEntry<bool>> table = Table(race);
            // Both lists are sorted case-insensitively, and their counts together equal
            // table.Count.
            List<string> allowed = table.Where(kv => kv.Value.Value).Select(kv => kv.Key).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            List<string> off = table.Where(kv => !kv.Value.Value).Select(kv => kv.Key).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            string what = race ? "races" : "classes";
            string text = "Allowed " + what + " (" + allowed.Count + "/" + table.Count + "): " +
                (allowed.Count > 0 ? string.Join(", ", allowed) : "none") +
                "\nTurned off (" + off.Count + "): " + (off.Count > 0 ? string.Join(", ", off) : "none");
            // The extra warning only appears when every entry in the table is off.
            if (allowed.Count == 0)
                text += "\nWarning: no " + what + " can be picked - new characters " + (race ? "stay as they are" : "can't choose a class") + ".";
            return text;
        }

        static void Changed(bool race, string id)
        {
            // The counter is bumped even when no local player exists yet.
            Version++;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // A notice goes out only when the id just toggled is now off and matches the local
            // player's current race (null means Human) or class.
            if (race && !RaceAllowed(id) && string.Equals(Race.Get(p) ?? "Human", id, StringComparison.OrdinalIgnoreCase))
                Notice(p);
            if (!race && !ClassAllowed(id) && string.Equals(PlayerClass.Get(p), id, StringComparison.OrdinalIgnoreCase))
                Notice(p);
        }

        public static void Notice(Player p)
        {
            // Only the local player is told.
            if (p == null || p != Player.m_localPlayer) return;
            var parts = new List<string>();
            if (!RaceAllowed(Race.Get(p))) parts.Add("race (" + (Race.Get(p) ?? "Human") + ")");
            if (!ClassAllowed(PlayerClass.Get(p))) parts.Add("class (" + PlayerClass.Get(p) + ")");
            // If both race and class are still allowed, nothing is shown. If both are off, a
            // single message names both.
            if (parts.Count == 0) return;
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("This world doesn't offer your " + string.Join(" or ", parts) +
                " any more. You keep it; the DM can change it."), 0, null);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefAllowed_Spawn_Patch
    {
        static void Postfix(Player __instance)
        {
            // This repeats the check on every local spawn, so a player who joins after a toggle
            // still sees the notice.
            if (__instance == Player.m_localPlayer)
                FefAllowed.Notice(__instance);
        }
    }

    // Animation fixes for characters that attack or block while in the air.
    public static class FefAnimFixes
    {
        public static bool TestAttackHold;
        public static bool TestBlockHold;
        public static string LastAudit = "";

        public static bool Airborne(Player p)
        {
            // Being on the ground, swimming, attached or dead rules out airborne, even for flyers.
            if (p == null || p.IsOnGround() || p.IsSwimming() || p.IsAttached() || p.IsDead()) return false;
            FairyFlight flight = p.GetComponent<FairyFlight>();
            // A fairy counts as airborne whenever none of those apply, even without an active
            // flight component.
            return (flight != null && flight.Active) || Race.IsFairy(p) || FairyClassAbilities.ClassGrantsFlight(p);
        }

        public static bool Acting(Player p)
        {
            // This covers drawing with the attack held, attacking, blocking and minor actions.
            return (p.m_attackDrawTime >= 0f && p.m_attackHold) || p.InAttack() || p.IsBlocking() || p.InMinorAction();
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    public static class FefAnim_TestInput_Patch
    {
        /// <summary>
        /// The prefix rewrites the ref arguments before SetControls runs, so the forced holds reach
        /// it as if they were player input.
        /// </summary>
        static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool block, ref bool blockHold)
        {
            if (__instance != Player.m_localPlayer) return;
            if (FefAnimFixes.TestAttackHold) attackHold = true;
            if (FefAnimFixes.TestBlockHold)
            {
                block = true;
                blockHold = true;
            }
        }
    }

    // keeps the falling pose off while a flying character attacks or blocks
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    public static class FefAnim_FlyingUpperBody_Patch
    {
        static void Postfix(Character __instance)
        {
            Player p = __instance as Player;
            // Only the local player is adjusted, and only when it has an animator sync component.
            if (p == null || p != Player.m_localPlayer || p.m_zanim == null) return;
            if (!FefAnimFixes.Airborne(p) || !FefAnimFixes.Acting(p)) return;
            // Both are reset on every motion update while the character is acting in the air, so
            // the falling pose never builds up.
            p.m_fallTimer = 0f;
            p.m_zanim.SetBool(Character.s_animatorFalling, false);
        }
    }
} // FairyRace namespace

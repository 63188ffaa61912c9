/*
 * Builds and runs NPC conversations. Open fixes the NPC and realm, picks a greeting and calls
 * Rebuild, which regenerates the whole option tree from campaign, favour, faction and disposition
 * state. DrawOptions renders the current node and sends a click or number key either to plain
 * navigation or to Choose. Choose pays, hands over items, rolls any skill check and runs the
 * success or failure action, then rebuilds so the next menu reflects the changed state. All
 * conversation state is static and shared, so only one conversation exists at a time, and most
 * variety is picked by stable hashes of names and realms, so repeated visits give the same lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Random = System.Random;

namespace FairyRace
{
    /*
     * NPC dialogue.
     *
     * A conversation is a tree of nodes, rebuilt from the campaign state.
     * The client remembers which node the player has reached and only
     * renders that node's options.
     *
     * Disposition and conversation flags are kept per (realm, npc) and
     * sent to the server.
     *
     * TestRealm, when set, is used as the realm of every conversation.
     */
    public static class FefDialogue
    {
        /// <summary>
        /// The NPC being spoken to, or null between conversations; DrawOptions ignores any other
        /// NPC, and Close clears it.
        /// </summary>
        public static FefRealmNpc Npc;
        /// <summary>
        /// Realm key of the open conversation; while it is null no tree is built, and every flag
        /// and disposition read in this class goes through it.
        /// </summary>
        public static string Realm;
        /// <summary>
        /// When non-null, Open uses it instead of looking up the realm instance at the NPC's
        /// position, and Speak stays silent.
        /// </summary>
        public static string TestRealm;
        /// <summary>
        /// Id of the node whose options are drawn; reset to root on Open and whenever the target
        /// node is absent after a rebuild.
        /// </summary>
        public static string NodeId = "root";
        /// <summary>
        /// Text of the last roll plus success or failure, set by Choose for any option that has a
        /// check.
        /// </summary>
        public static string LastCheck = "";
        /// <summary>
        /// Every node of the current tree, keyed by id; Rebuild replaces the contents wholesale, so
        /// nodes held from before a choice are stale afterwards.
        /// </summary>
        public static Dictionary<string, DNode> Nodes = new Dictionary<string, DNode>();
        /// <summary>
        /// Transcript of player picks and NPC replies for this conversation; only Open clears it.
        /// </summary>
        public static readonly List<string> History = new List<string>();
        /// <summary>
        /// Scroll position of the option list, reset to the top on Open and after each pick.
        /// </summary>
        static Vector2 s_scroll;
        /// <summary>
        /// Button and tag styles, created on the first DrawOptions call and reused afterwards.
        /// </summary>
        static GUIStyle s_opt, s_tag;

        /// <summary>
        /// The local player, which may be null.
        /// </summary>
        static Player P { get { return Player.m_localPlayer; } }
        /// <summary>
        /// The cast to object makes this a plain reference test rather than Unity's overloaded null
        /// comparison; with no player the name reads Someone.
        /// </summary>
        static string Me { get { return (object)P == null ? "Someone" : P.GetPlayerName(); } }
        /// <summary>
        /// Null when there is no open NPC or it has no NPC data, so callers must guard before
        /// reading its fields.
        /// </summary>
        static RNpc N { get { return Npc?.Npc; } }
        /// <summary>
        /// Empty rather than null when there is no NPC, so string building and key construction
        /// never see null.
        /// </summary>
        static string Name { get { return N?.Name ?? ""; } }
        /// <summary>
        /// First word of the name, used in stage text and the friendly goodbye; an empty name gives
        /// an empty string.
        /// </summary>
        static string First { get { return Name.Split(' ')[0]; } }
        static Realm R { get { return Npc?.Realm; } }
        static RCampaign C { get { return FefRealmPlus.Campaign; } }
        /// <summary>
        /// The tier comes from the realm level, or from level 1 when the NPC has no realm.
        /// </summary>
        static int Tier { get { return FefRealmPlus.TierOf(R != null ? R.Level : 1); } }

        /// <summary>Standing of (this Npc) with the local player.</summary>
        public static int Disp(string realm, string npc) { return FefTale.GI(realm, "tl_d:" + npc); }
        /// <summary>
        /// Disposition of the open NPC in the open realm, stored under tl_d:&lt;name&gt;.
        /// </summary>
        public static int Disp() { return Disp(Realm, Name); }

        /// <summary>
        /// Shorthand for the open NPC in the open realm.
        /// </summary>
        public static void ChangeDisp(int delta) { ChangeDisp(Realm, Name, delta); }
        public static void ChangeDisp(string realm, string npc, int delta)
        {
            // A zero change or a null realm does nothing, so callers may pass computed deltas
            // without checking them.
            if (delta == 0 || realm == null) { return; }
            if (!FefTale.IsServer)
            {
                // Off the server the local memory is written straight away, clamped to -3..3, so
                // later reads in this session already see the change: standing 2 plus 3 stores 3.
                // Invariant culture keeps the stored number parseable on any locale.
                FefRealmPlus.Mem(realm)["tl_d:" + npc] = Mathf.Clamp(Disp(realm, npc) + delta, -3, 3).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // The raw delta is sent, not the clamped value, with the NPC name passed through
            // FefTale.Clean, as disp|realm|name|delta.
            FefTale.Send("disp|" + realm + "|" + FefTale.Clean(npc) + "|" + delta);
        }

        /// <summary>Words for a disposition, shown above the head.</summary>
        public static string DispWord(int d)
        {
            // Anything 3 or higher reads as devoted, and anything below -2 falls to the default,
            // so out-of-range values still get a word.
            if (d >= 3) { return "devoted to you"; }
            switch (d)
            {
                case 2: return "friendly";
                case 1: return "warm";
                case 0: return "neutral";
                case -1: return "cool";
                case -2: return "hostile";
                default: return "hates you";
            }
        }

        // ------------------------------------------------------------------
        // Flags - the memory of this conversation, kept per NPC.
        // ------------------------------------------------------------------
        static string F(string flag) { return FefTale.G(Realm, "tl_f:" + Name + ":" + flag); }
        /// <summary>
        /// A flag counts as set unless its value is null, empty or 0, so writing 0 clears it again.
        /// </summary>
        static bool Has(string flag) { string v = F(flag); return !string.IsNullOrEmpty(v) && v != "0"; }
        /// <summary>
        /// Flags are kept per realm under tl_f:&lt;npc name&gt;:&lt;flag&gt;, so two NPCs with the
        /// same name in one realm share them.
        /// </summary>
        static void Mark(string flag, string v = "1") { FefTale.Set(Realm, "tl_f:" + Name + ":" + flag, v); }

        /// <summary>DC of a check against (this Npc): higher in a high-level place,
        /// lower with better standing, always between 8 and 25.</summary>
        static int Dc(int baseDc)
        {
            // Realm level adds one per three levels, by integer division, and each point of
            // standing lowers the DC. Example: base 14, level 10, standing 2 gives 14 + 3 - 2 =
            // 15; base 14 at level 30 with standing -3 gives 27, clamped to 25.
            return Mathf.Clamp(baseDc + (R != null ? R.Level / 3 : 0) - Disp(), 8, 25);
        }

        // ------------------------------------------------------------------
        // Traits - each NPC's habits, read from their trait text, dress
        // what they say.
        // ------------------------------------------------------------------

        /// <summary>Dress NPC speech with their trait. Deterministic, so the same man says the
        /// same tell every time you meet him.</summary>
        public static string Say(RNpc n, string words, string realm = null)
        {
            // Null NPC or empty words come back untouched, so callers need no guard of their own.
            if (n == null || string.IsNullOrEmpty(words)) { return words; }
            // All trait matching below is by lowercase substring, so a trait takes effect only if
            // its text contains one of these phrases.
            string t = (n.Trait ?? "").ToLowerInvariant();
            // The hash covers the words and the NPC's name together, so the same line from the
            // same NPC always gets the same tell, tail or omission.
            int h = Mathf.Abs((words + n.Name).GetStableHashCode());
            // Two of the three residues of h modulo 3 allow the optional tells; the eye contact,
            // eating, booming and shy tells ignore this and always show.
            bool tell = (h % 3) != 0;   // most of the time - the rest it's their real self

            // Stage dressing - played once, at the start of a line.
            string stage = "";
            // Only the first matching trait in this chain is used: an NPC whose trait mentions
            // both mint and shy gets only the mint tell.
            if (t.Contains("eye contact")) { stage = "(staring at your boots) "; }
            else if (t.Contains("mint")) { stage = tell ? "(chewing mint) " : ""; }
            else if (t.Contains("war song")) { stage = tell ? "(humming under their breath) " : ""; }
            else if (t.Contains("jewellery")) { stage = tell ? "(rings clinking) " : ""; }
            else if (t.Contains("raven")) { stage = tell ? "(the raven on their shoulder croaks) " : ""; }
            else if (t.Contains("always eating")) { stage = "(between mouthfuls) "; }
            else if (t.Contains("back to a door")) { stage = tell ? "(glancing at the door) " : ""; }
            else if (t.Contains("booming")) { stage = "(booming) "; }
            else if (t.Contains("shy")) { stage = "(quietly) "; }
            else if (t.Contains("cleans their nails")) { stage = tell ? "(cleaning their nails with a knife) " : ""; }
            else if (t.Contains("taller")) { stage = tell ? "(eyeing you up and down) " : ""; }
            else if (t.Contains("counts everything")) { stage = tell ? "(counting something on their fingers) " : ""; }

            // Feet after the line - the little interjection.
            string tail = "";
            // Tails follow the same first-match rule, and the proverb, morbid or scripture text is
            // picked by the same hash, so it is fixed per line.
            if (t.Contains("laughs too loudly") && tell) { tail = " Ha! HA!"; }
            else if (t.Contains("proverb") && tell) { tail = " " + Proverbs[h % Proverbs.Length]; }
            else if (t.Contains("morbid") && tell) { tail = " " + Morbid[h % Morbid.Length]; }
            else if (t.Contains("scripture") && tell) { tail = " " + Scripture[h % Scripture.Length]; }

            // Speech habits that reword the line itself.
            if (words.StartsWith("("))
            {
                // Pure stage direction already carries the tell; adding a
                // dressing bracket as well would just be two brackets.
                stage = "";
            }
            // Unlike the stage and tail chains, these rewordings run one after another and can
            // combine on the same line.
            if (t.Contains("little cousin"))
            {
                // Whole-word matching only, so a word such as friendly is left as it is.
                words = Regex.Replace(words, @"\b(friend|stranger|strangers|travellers)\b", "little cousin");
            }
            // Only a capitalised You followed by a space is reworded; lowercase you is untouched.
            if (t.Contains("unfailingly polite"))
            {
                words = words.Replace("\"", "\"").Replace("You ", "Forgive me, but you ");
            }
            if (t.Contains("third person"))
            {
                // The first name is taken from the NPC passed in, not from the First property, so
                // this works for any NPC, not only the open one.
                string f = n.Name.Split(' ')[0];
                words = Regex.Replace(words, @"\bI\b", f).Replace(f + "'m", f + " is").Replace(" me ", " " + f + " ");
            }

            // Stage text goes before and the tail after the reworded line; either may be empty.
            return stage + words + tail;
        }

        /// <summary>Words spoken aloud by this NPC.</summary>
        static string Q(string words) { return Say(N, "\"" + words + "\""); }

        /// <summary>Same, with a gesture in brackets before the quoted words.</summary>
        static string QA(string gesture, string words) { return Say(N, "(" + gesture + ") \"" + words + "\""); }

        // ------------------------------------------------------------------
        // Entering and leaving a conversation
        // ------------------------------------------------------------------

        /// <summary>Called by the realm world when the player talks to someone.
        /// May override the greeting (a returning hero, a town in need, a lair).</summary>
        public static string Open(FefRealmNpc npc, string greeting)
        {
            // The conversation state is reset before the realm lookup, so this NPC becomes current
            // even when no realm is found.
            Npc = npc;
            NodeId = "root";
            History.Clear();
            s_scroll = Vector2.zero;
            // The realm is the key of the realm instance at the NPC's position, unless TestRealm
            // overrides it; no instance gives null.
            Realm = TestRealm ?? FefRealm.InstanceAt(npc.transform.position)?.Key;
            // Outside any realm the caller's greeting comes back unchanged; no tree is built and
            // nothing is spoken.
            if (Realm == null) { return greeting; }

            // First-meeting status is read before met is written, so Greeting still treats this
            // visit as the first.
            bool first = !Has("met");
            if (first) { Mark("met", "1"); }
            string hello = Greeting(greeting, first);
            // The tree is built after the greeting is chosen; the greeting is spoken and returned,
            // not stored as any node's text.
            Rebuild();
            Speak(hello);
            return hello;
        }

        public static void Close()
        {
            // NodeId, History and the scroll position are left as they are; Open resets them for
            // the next conversation.
            Npc = null;
            Nodes.Clear();
        }

        static string Greeting(string baseGreeting, bool first)
        {
            int d = Disp();
            FefTale.Spine sp = FefTale.SpineAt(Realm);
            RCampaign c = C;

            // Standing -2 or lower returns only a curt line and skips every addition below,
            // including a lair parley.
            if (d <= -2) { return Q(Pick("You again. Say what you want and go.", "I've nothing to say to you.", "Get out of my sight.")); }

            // A returning player is recognised.
            string g = baseGreeting;
            // Recognition needs both an earlier meeting and standing 2 or more, and is put in
            // front of the base greeting.
            if (!first && d >= 2) { g = Q(Pick("There you are! Good to see a friendly face.", "Come in, come in. I was hoping you'd be back.", "Ah - my favourite troublemakers.")) + " " + g; }

            // What has been going on in a place reaches the people in it - sometimes
            // just as a hint, sometimes as a recruitment.
            if (c != null && sp != null && !sp.Lair && FefTale.Stage(Realm) < 2 && (Mathf.Abs((Name + Realm).GetStableHashCode()) % 3) == 0)
            {
                // About one in three pairs of NPC and realm, fixed by hash, add an omen while the
                // stage is below 2 and the place is not a lair.
                g = g + " " + FefTale.Fill(FefTale.Pick(FefTale.Theme.Omens, Name), c, Realm);
            }
            // Only the spine's lead, before the job is taken and while its chapter is unfinished,
            // adds a plea for help.
            if (sp != null && sp.LeadName == Name && !sp.Lair && FefTale.Stage(Realm) == 0 && !c.Chapters[sp.Chapter].Done)
            {
                g = g + " " + Q(Pick("You look like you can handle yourselves. We need help - badly.",
                    "Please - are you the ones they said might come? Something terrible is happening here.",
                    "Travellers! Thank the gods. Sit, sit, I'll tell you everything."));
            }

            // The confrontation: the lead speaks now, in the lair, if they are the one who leads.
            if (sp != null && sp.Lair && sp.LeadName == Name)
            {
                // In a lair the lead's parley opening replaces everything built so far,
                // recognition included; the pick is keyed by the campaign seed, not the NPC.
                return Q(FefTale.Fill(FefTale.Pick(FefTale.Theme.ParleyOpen, c.Seed), c, Realm));
            }
            string fame = FefTale.Epithet();
            // Fame is remarked on only at a first meeting, and not while the epithet is one of the
            // two default ones.
            if (first && fame != "the strangers" && fame != "the wanderers")
            {
                g = g + " " + Q("You're " + fame + ", aren't you? I've heard about you.");
            }
            return g;
        }

        /// <summary>
        /// The index hashes Name, Realm and the list length, so one NPC in one place always picks
        /// the same slot from any list of a given size: two three-line Pick calls for the same NPC
        /// land on the same position.
        /// </summary>
        static string Pick(params string[] a) { return a[Mathf.Abs((Name + Realm + a.Length).GetStableHashCode()) % a.Length]; }

        // ==================================================================
        // The tree
        //
        // Nodes are built from state, not written statically, because most
        // of what an NPC says depends on the campaign: the next clue, the
        // cost they named, the dilemma that is theirs, what the party did
        // here.
        // ==================================================================

        public static void Rebuild()
        {
            // The tree is always rebuilt from scratch, and the root exists before any early
            // return, so DrawOptions can always find root.
            Nodes.Clear();
            DNode root = new DNode { Id = "root" };
            Nodes["root"] = root;
            // Without an NPC, NPC data or realm the root stays empty, without even a goodbye.
            if ((object)Npc == null || N == null || Realm == null) { return; }

            // At standing -2 or lower the whole menu is the two amends options and a goodbye.
            if (Disp() <= -2) { Amends(root); Goodbye(root); return; }

            // Every branch is independent: one failing must not blank the whole conversation.
            try { StoryOptions(root); } catch (Exception ex) { Jotunn.Logger.LogWarning("fef dialogue: story: " + ex); }

            var sp = FefTale.SpineAt(Realm);
            // The lair lead's menu is what StoryOptions added plus this branch; favours, talk and
            // rough options never reach them.
            if (sp != null && sp.Lair && sp.LeadName == Name)
            {
                // In the lair, the spine's own lead only parleys.
                var c = C;
                var th = FefTale.Theme;
                // Villain adds a Why? option except when the chapter is done; when none is
                // present, such as after the finished-chapter reply, with no campaign, or after
                // StoryOptions threw, a taunt answers Who are you? instead.
                if (!root.Opts.Any(o => o.Label.StartsWith("Why?")))
                {
                    Opt(root, "Who are you?", Q(FefTale.Fill(FefTale.Pick(th.Taunts, Name), c, Realm)));
                }
                Goodbye(root);
                return;
            }

            // Each remaining branch is logged and skipped on its own failure, and any options it
            // added before throwing stay in the menu.
            try { FavourOptions(root); } catch (Exception ex) { Jotunn.Logger.LogWarning("fef dialogue: favour: " + ex); }
            try { TalkOptions(root); } catch (Exception ex) { Jotunn.Logger.LogWarning("fef dialogue: talk: " + ex); }
            try { RoughOptions(root); } catch (Exception ex) { Jotunn.Logger.LogWarning("fef dialogue: rough: " + ex); }
            // Goodbye is appended after every branch, so it is always the last option.
            Goodbye(root);
        }

        /// <summary>
        /// Registers the node under its id; a second node with the same id replaces the first in
        /// the dictionary.
        /// </summary>
        static DNode Node(string id, string text) { var n = new DNode { Id = id, Text = text }; Nodes[id] = n; return n; }

        /// <summary>
        /// Returns the new option so callers can set its check, DC, price or next node in the same
        /// statement.
        /// </summary>
        static DOpt Opt(DNode n, string label, string reply = null, Action act = null, string moral = null)
        {
            var o = new DOpt { Label = label, Reply = reply, Do = act, Moral = moral };
            n.Opts.Add(o);
            return o;
        }

        /// <summary>
        /// Back options carry only Next = root, which DrawOptions treats as pure navigation and
        /// answers from a freshly rebuilt root.
        /// </summary>
        static void Back(DNode n, string label = "Let me ask you something else.") { n.Opts.Add(new DOpt { Label = label, Next = "root" }); }
        /// <summary>
        /// From standing 2 the farewell uses the first name; End makes DrawOptions close the
        /// conversation when it is picked.
        /// </summary>
        static void Goodbye(DNode n) { n.Opts.Add(new DOpt { Label = Disp() >= 2 ? "Take care, " + First + "." : "Goodbye.", End = true }); }

        // ---- amends: a bad standing can be recovered, at a price ----

        static void Amends(DNode root)
        {
            // Success raises standing by exactly enough to reach 0: at -3 the delta is +3, and
            // Math.Max stops the delta from ever being negative.
            Opt(root, "We got off on the wrong foot. Let me make it right.",
                    Q("...Fine. Words are cheap, but fine. Don't make me regret it."),
                    () => ChangeDisp(Math.Max(0, -Disp())))
              .Check = Skill.Persuasion;
            // Last fetches the option again because the chained assignment above already used the
            // value Opt returned.
            var o = root.Opts.Last();
            o.Dc = Dc(14);
            o.FailReply = Q("Save your breath.");
            // An empty failure action means a failed roll only shows the refusal and changes
            // nothing.
            o.Fail = () => { };

            // The price grows with tier, 15 at tier 1 and 25 at tier 3; paying gives +2 standing
            // and records a good deed, with no roll.
            int cost = 10 + Tier * 5;
            Opt(root, "Take this, for the trouble we caused.",
                    Q("Hm. Coin doesn't mend everything... but it mends some things."),
                    () => { ChangeDisp(2); FefTale.Do("good", "made amends with " + Name + " at " + FefRealmPlus.RealmName(Realm), Me, Realm); })
              .Pay = cost;
        }

        // ---- the campaign ----

        static void StoryOptions(DNode root)
        {
            var c = C;
            // Without a campaign none of the story branches apply.
            if (c == null) { return; }
            var th = FefTale.Theme;
            string realm = Realm;
            var sp = FefTale.SpineAt(realm);
            int stage = FefTale.Stage(realm);
            var cur = FefTale.Current;
            // done says whether this realm's chapter is finished; now says whether it is the
            // campaign's current chapter.
            bool done = sp != null && c.Chapters[sp.Chapter].Done;
            bool now = sp != null && sp.Chapter == c.Current;

            // A report, at the hub. Only if the keeper is here.
            if (realm == c.Hub && (Npc.Keeper || (R.Npcs != null && R.Npcs.Count > 0 && R.Npcs[0].Name == Name)))
            {
                // The hub report goes to the keeper, or to whichever NPC is listed first in the
                // realm.
                HubKeeper(root, c);
            }

            // The errand: someone elsewhere in the campaign who knows the way into the
            // current chapter's realm.
            if (cur != null && cur.ErrandRealm == realm && cur.ErrandNpc == Name && FefTale.Stage(cur.Realm) < 2 && !c.Chapters[cur.Chapter].Done)
            {
                // The errand is offered in the errand realm by the NPC the current spine names,
                // while that chapter's stage is below 2 and the chapter is unfinished.
                Errand(root, c, cur);
            }

            // The item kept here for the current chapter - its keeper knows where it lies.
            if (cur != null && cur.RelicRealm == realm && cur.RelicRealm != cur.Realm && FefTale.ItemState(cur.RelicId) == 1 && cur.ErrandNpc == Name)
            {
                // Only the errand NPC speaks of a relic kept away from the chapter's own realm,
                // and only while its item state is 1.
                Opt(root, "The " + cur.Piece + " - is it here?",
                    Q("It was given into my keeping years ago. It's by the " + cur.RelicBuilding + ". Go and take it - it's better in your hands than in a cupboard."));
            }

            // A personal thread this NPC can answer.
            string thr = FefTale.G(realm, "tl_thr:" + Name);
            // A stored thread key lets this NPC answer one personal thread; ThreadOption adds
            // nothing if that thread is finished or not found.
            if (!string.IsNullOrEmpty(thr)) { ThreadOption(root, thr); }

            // The lead, in a lair: the confrontation.
            if (sp != null && sp.Lair && sp.LeadName == Name) { Villain(root, c, sp, now); return; }

            // Read as sp == null || (!now && !done): spines of chapters not yet reached add
            // nothing beyond the options above.
            if (sp == null || !now && !done) { return; }

            // Roles are exclusive and checked in order, lead then witness then holdout, and the
            // last two vanish once the chapter is done; everyone else gets a gossip option naming
            // the witness, or the lead when there is none, until stage 2.
            if (sp.LeadName == Name) { Lead(root, c, sp, stage, done); }
            else if (sp.WitnessName == Name && !done) { Witness(root, c, sp, stage); }
            else if (sp.HoldoutName == Name && !done) { Holdout(root, c, sp, stage); }
            else if (!done && stage < 2)
            {
                // A gossip option for everyone else, pointing at the right people.
                Opt(root, "Do you know anything about " + th.Agents + "?",
                    Q(Pick("Me? No. Ask " + (sp.WitnessName ?? sp.LeadName) + " - they see more than I do.",
                           "Only what everyone says. " + (sp.WitnessName != null ? sp.WitnessName + " was out that night, though." : "Ask " + sp.LeadName + "."),
                           "Keep your voice down! ...I don't know anything. Talk to " + (sp.WitnessName ?? sp.LeadName) + ".")));
            }
        }

        // ---- the lead: gives the hook, pays out at the end ----

        static void Lead(DNode root, RCampaign c, FefTale.Spine sp, int stage, bool done)
        {
            var th = FefTale.Theme;
            string realm = Realm;
            string place = FefRealmPlus.RealmName(realm);

            if (done)
            {
                // paid is set when the reward is taken, so it is offered once per NPC per realm.
                if (!Has("paid"))
                {
                    // Haggling at the hook more than doubles the reward: tier 2 pays 40, or 40 +
                    // 50 = 90 after bargaining.
                    int pay = 20 * Tier + (Has("bargained") ? 25 * Tier : 0);
                    Opt(root, "It's done. " + FefTale.Cap(th.Agents) + " won't trouble you again.",
                        Q(Pick("You did it. You actually did it. Here - every coin we could gather. It's not enough. It never could be.",
                            "I'll light a candle for you every night until I die. And this - take it, please. You earned it.")) + " (" + pay + " coins)",
                        () => { Mark("paid", "1"); FefGames.GiveCoins(P, pay); ChangeDisp(1); });
                }
                // The after-story line follows FefTale.Heart, with 2 or more and -2 or less as the
                // two extremes.
                Opt(root, "How are things now?",
                    Q(FefTale.Heart >= 2 ? "Better. People smile again. They talk about the ones who were kind to them."
                        : FefTale.Heart <= -2 ? "Quiet. People are grateful... and frightened of you. Both, I think."
                        : "We're rebuilding. Slowly. Thanks to you."));
                // A relic can still be handed back after the chapter ends, so the handover is
                // offered here with after set to true.
                RelicHandover(root, sp, true);
                return;
            }

            // At stage 0 the hook is its own node, and each answer except the refusal moves the
            // stage to 1.
            if (stage == 0)
            {
                var ask = Node("hook", Q(FefTale.Fill(sp.Hook, c, realm) + " Will you help us?"));
                // Plain navigation into the hook, so the hook text is shown without a rebuild.
                Opt(root, "What's happened here?").Next = "hook";

                // Taking the job gives +1 standing and carries the Brave tag.
                Opt(ask, "We'll help. Tell us everything.",
                    Q("Thank you. Thank you. " + LeadPointer(sp)),
                    () => { FefTale.Advance(realm, 1, "took the job", Me); ChangeDisp(1); }, "Brave");

                // Haggling marks bargained, which later adds 25 per tier to the reward, and logs a
                // greed deed.
                Opt(ask, "What's it worth to you?",
                    Q("Worth? ...Whatever we can scrape together. Twice that, if you bring them all home. " + LeadPointer(sp)),
                    () => { Mark("bargained", "1"); FefTale.Advance(realm, 1, "took the job for pay", Me); FefTale.Do("greed", "haggled over the price of helping " + place, Me, realm); }, "Greed");

                // Pass or fail, this answer takes the job; the Insight roll only decides which
                // reply is heard.
                Opt(ask, "Why should we risk our necks for you?",
                    Q("Because nobody else will. Because " + FefTale.VFirst(c) + " won't stop here. Because you're standing in my house and you haven't left yet. " + LeadPointer(sp)),
                    () => FefTale.Advance(realm, 1, "took the job, grudgingly", Me))
                 .Check = Skill.Insight;
                ask.Opts.Last().Dc = Dc(10);
                ask.Opts.Last().FailReply = Q("Because it's the right thing to do. Isn't that enough? " + LeadPointer(sp));
                ask.Opts.Last().Fail = () => FefTale.Advance(realm, 1, "took the job", Me);

                // Refusing costs 1 standing but leaves the stage at 0, so the hook can be asked
                // about again.
                Opt(ask, "Not our problem.",
                    Q("Then get out of my sight.") + " (" + First + " turns away.)",
                    () => ChangeDisp(-1));
                return;
            }

            // In progress.
            Opt(root, "Remind me - where should we look?",
                Q(stage >= 2 ? FefTale.Fill("You know where. The {building}. Gods go with you.", c, realm) : LeadPointer(sp)));

            // A moral fork - at most one.
            if (stage >= 1 && FefTale.G(realm, "tl_dl") == null) { Dilemma(root, c, sp); }

            // The lore text comes from Lore; choosing it at stage 1 or later sends lore|1 while
            // FefTale.TI("lore") is below 1.
            Opt(root, "Tell me about " + c.Villain + ".",
                Q(FefTale.Fill(Lore(c), c, realm)),
                () => { if (FefTale.TI("lore") < 1 && stage >= 1) { FefTale.Send("lore|1"); } });

            // Mid-chapter handovers pass after as false.
            RelicHandover(root, sp, false);

            // The peaceful-ending node needs stage 2 and FefTale.CanResolve; the second output of
            // CanResolve is discarded.
            if (stage >= 2 && FefTale.CanResolve(realm, out _))
            {
                var deal = Node("deal", Q("End it without a fight? ...Maybe. They're paid men, most of them, and frightened. Offer them enough - coin, or a way out - and they might just leave."));
                Opt(root, "Is there a way to end this without more blood?").Next = "deal";
                // The bribe costs 40 per tier, so 120 at tier 3, and needs no roll.
                int price = 40 * Tier;
                Opt(deal, "Pay them off and send them on their way.",
                    Q("It'll cost. But no graves.") + " (" + th.Agents + " take the coin and go.)",
                    () => { FefTale.Resolve(realm, "bribed", th.Agents + " of " + place); FefTale.Do("lawful", "paid " + th.Agents + " to leave " + place + " in peace", Me, realm); }).Pay = price;
                Opt(deal, "Walk in alone and talk them down.",
                    Q("You're mad. Brave, but mad.") + " (They listen - and lay down their arms.)",
                    () => { FefTale.Resolve(realm, "spared", th.Agents + " of " + place); FefTale.Do("mercy,brave,major", "talked " + th.Agents + " of " + place + " into laying down their arms", Me, realm); }, "Mercy")
                   .Check = Skill.Persuasion;
                var o = deal.Opts.Last();
                o.Dc = Dc(17);
                // Advantage only at Heart 3 or more; this check never gets disadvantage.
                o.Adv = FefTale.Heart >= 3 ? 1 : 0;
                o.FailReply = "They laugh, and steel comes out. So much for talking.";
                // Both failed approaches push the stage to 3 instead of resolving the realm.
                o.Fail = () => FefTale.Advance(realm, 3, "talks failed", Me);
                Opt(deal, "Offer them a better master: us.",
                    "(Half of " + th.Agents + " join you, the rest scatter.)",
                    () => { FefTale.Resolve(realm, "recruited", th.Agents + " of " + place); FefTale.Do("chaotic,brave,major", "turned " + th.Agents + " of " + place + " to their own side", Me, realm); }, "Chaotic")
                   .Check = Skill.Intimidation;
                o = deal.Opts.Last();
                // Recruiting is the hardest check here, base 18 before realm level and standing
                // adjust it.
                o.Dc = Dc(18);
                o.FailReply = "Their captain draws on you before you finish. Fight it is.";
                o.Fail = () => FefTale.Advance(realm, 3, "recruiting failed", Me);
                // Backing out returns to a rebuilt root, so the deal stays available.
                Back(deal, "No. We'll do it the hard way.");
            }
        }

        /// <summary>
        /// Prefers sending the party to the errand NPC in the errand realm, naming the witness as a
        /// second route; without an errand it names the witness, or gives a vague hint when there
        /// is none.
        /// </summary>
        static string LeadPointer(FefTale.Spine sp)
        {
            if (sp.ErrandRealm != null)
            {
                return "There's only one who knows the old ways in and out of " + FefRealmPlus.RealmName(sp.Realm) + ": " + sp.ErrandNpc + ", the " + sp.ErrandRole + " - in " + FefRealmPlus.RealmName(sp.ErrandRealm) + ", where you've been. Go back and ask them." + (sp.WitnessName != null ? " Or lean on " + sp.WitnessName + " here - they saw something, but they're frightened." : "");
            }
            return sp.WitnessName != null ? sp.WitnessName + " the " + sp.WitnessRole + " saw them, I'm sure of it. They won't say. Maybe they'll tell you." : "Ask around. Someone saw something.";
        }

        static string Lore(RCampaign c)
        {
            var th = FefTale.Theme;
            int seen = FefTale.TI("lore");
            // The lore pool follows FefTale.TI("lore"): 0 picks Lore1, 1 picks Lore2, 2 or more
            // picks Lore3.
            string[] pool = seen >= 2 ? th.Lore3 : seen >= 1 ? th.Lore2 : th.Lore1;
            // Hashing Name with that value keeps one NPC's line fixed until the lore pool changes.
            return pool[Mathf.Abs((Name + seen).GetStableHashCode()) % pool.Length];
        }

        // ---- moral choices: author one fork into the tree ----

        static void Dilemma(DNode root, RCampaign c, FefTale.Spine sp)
        {
            // The spine's dilemma index wraps modulo Count, so any stored index maps to an entry.
            var dl = FefTaleDilemmas.All[sp.Dilemma % FefTaleDilemmas.Count];
            // The scapegoat dilemma only makes sense if there IS a holdout.
            if (dl.Id == "scapegoat" && sp.HoldoutName == null) { dl = FefTaleDilemmas.All[0]; }
            var facs = FefRep.FactionsIn(R);
            // These display names fall back to generic groups when the realm has fewer than two
            // factions.
            string fac = facs.Count > 0 ? facs[0] : "the watch";
            string other = facs.Count > 1 ? facs[1] : "the old families";

            // Tokens swap into THIS campaign before anything else.
            string T(string t) => FefTale.Fill(
                (t ?? "").Replace("{other}", other).Replace("{holdout}", sp.HoldoutName ?? "a stranger").Replace("{role}", N.Role ?? "elder").Replace("{faction}", fac),
                c, Realm);

            // The real names stay null when a faction is absent, so ApplyChoice sends faction
            // changes only for factions that exist, never for the fallback names above.
            string facReal = facs.Count > 0 ? facs[0] : null;
            string otherReal = facs.Count > 1 ? facs[1] : null;

            // T first swaps this campaign's faction, holdout and role tokens, with fallbacks such
            // as a stranger or elder, then runs Fill; Say then adds the NPC's habits.
            var d = Node("dilemma", Say(N, T(dl.Ask)));
            Opt(root, "Is there something else troubling you?").Next = "dilemma";

            foreach (var ch in dl.Choices)
            {
                // Each lambda captures its own copy x, so every option applies the choice it was
                // built from.
                var x = ch;
                var o = Opt(d, T(x.Label), T(x.Reply), () => ApplyChoice(dl, x, facReal, otherReal, sp, true, T), MoralOf(x.Tags));
                // A negative Coins value is a price paid up front through Choose; positive values
                // are paid out by ApplyChoice.
                if (x.Coins < 0) { o.Pay = -x.Coins; }
                // Only choices with a check get a DC and a failure path; the failure path still
                // records the dilemma as taken.
                if (x.Check.HasValue)
                {
                    o.Check = x.Check;
                    o.Dc = Dc(x.Dc);
                    o.FailReply = T(x.FailReply);
                    o.Fail = () => ApplyChoice(dl, x, facReal, otherReal, sp, false, T);
                }
            }
            // Backing out leaves tl_dl unset, so the dilemma stays on offer.
            Back(d, "Let me think about it.");
        }

        static void ApplyChoice(TaleDilemma dl, TaleChoice x, string fac, string other, FefTale.Spine sp, bool ok, Func<string, string> fx)
        {
            // Recording the choice as id:index, with :failed on failure, ends the dilemma for this
            // realm, because Lead offers one only while tl_dl is null; RelicHandover reads the
            // same value.
            FefTale.Set(Realm, "tl_dl", dl.Id + ":" + Array.IndexOf(dl.Choices, x) + (ok ? "" : ":failed"));
            // A failed check logs the deed text with no tags and skips every consequence below.
            if (!ok) { FefTale.Do("", fx(x.Deed) + " (and failed)", Me, Realm); return; }

            // Successful choices always count as major deeds.
            string tags = x.Tags + ",major";
            FefTale.Do(tags, fx(x.Deed), Me, Realm);
            if (x.Threat != 0) { FefTale.Send("threat|" + Realm + "|" + x.Threat); }
            if (x.Faction != 0 && fac != null)
            {
                FefRep.Send("fac|" + FefRep.Clean(fac) + "|" + x.Faction);
                // The other faction moves one step the opposite way whatever the size: Faction +2
                // gives fac +2 and other -1.
                if (other != null) { FefRep.Send("fac|" + FefRep.Clean(other) + "|" + (-Math.Sign(x.Faction))); }
            }
            // Holdout standing changes only when the spine has a holdout; Lead applies to the NPC
            // being spoken to.
            if (x.Holdout != 0 && sp.HoldoutName != null) { ChangeDisp(Realm, sp.HoldoutName, x.Holdout); }
            if (x.Lead != 0) { ChangeDisp(x.Lead); }
            if (x.Coins > 0) { FefGames.GiveCoins(P, x.Coins); }
            // Trail choices move the stage to 2, giving the dilemma id as the reason.
            if (x.Trail) { FefTale.Advance(Realm, 2, dl.Id, Me); }
            if (!string.IsNullOrEmpty(x.Returns))
            {
                string kind = x.Returns;
                // An ally turns into a grudge when Heart is below -2.
                if (kind == "ally" && FefTale.Heart < -2) { kind = "grudge"; }
                // The return count is 1 or 2, fixed by hashing the realm with the dilemma id.
                FefTale.Return(kind, fx(x.ReturnName), 1 + Mathf.Abs((Realm + dl.Id).GetStableHashCode()) % 2);
            }
        }

        /// <summary>The moral tag a dilemma choice shows, read off its deed tags.
        /// No tags, or none that count: no tag.</summary>
        public static string MoralOf(string tags)
        {
            // Blank tokens and major are dropped; the checks below run in a fixed precedence, so
            // evil outranks good and brave ranks last. Example: mercy,brave,major gives Mercy.
            var toks = (tags ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0 && s != "major").ToList();
            if (toks.Count == 0) { return null; }
            if (toks.Contains("evil")) { return "Evil"; }
            if (toks.Contains("good")) { return "Good"; }
            if (toks.Contains("cruel")) { return "Cruel"; }
            if (toks.Contains("mercy")) { return "Mercy"; }
            if (toks.Contains("greed")) { return "Greed"; }
            if (toks.Contains("lawful")) { return "Lawful"; }
            if (toks.Contains("chaotic")) { return "Chaotic"; }
            if (toks.Contains("brave")) { return "Brave"; }
            return null;
        }

        // ---- the witness: a locked clue, earned by standing ----

        static void Witness(DNode root, RCampaign c, FefTale.Spine sp, int stage)
        {
            var th = FefTale.Theme;
            string place = FefRealmPlus.RealmName(Realm);
            string clue = FefTale.Fill(sp.Clue, c, Realm);

            // From stage 2 the witness has only a closing word.
            if (stage >= 2) { Opt(root, "Thank you for what you told us.", Q("Just... end it. Please.")); return; }

            // Liked you: volunteers it.
            if (Disp() >= 2 || FefTale.GI(Realm, "tl_fv:" + Name) >= 3)
            {
                // Standing 2 or more, or a favour state of 3 or more, makes the witness give the
                // clue with no roll, moving to stage 2.
                Opt(root, "Did you see anything? You can trust us.", Q("For you? Of course. " + clue), () => FefTale.Advance(Realm, 2, "a friend told them", Me));
                return;
            }

            var q = Node("witness", Q(Pick(
                "I... I don't know what you mean. I didn't see anything.",
                "Who told you to ask me? Was it " + sp.LeadName + "? Gods.",
                "If they find out I talked, I'm dead. You understand? Dead.")));
            Opt(root, "We heard you saw something. What was it?").Next = "witness";

            // Every way of getting the clue moves the stage to 2; they differ in roll, price,
            // standing and the deed recorded.
            Opt(q, "You're safe with us. Tell us what you saw.",
                Q("...All right. All right. " + clue),
                () => { FefTale.Advance(Realm, 2, "persuaded the witness", Me); ChangeDisp(1); })
              .Check = Skill.Persuasion;
            q.Opts.Last().Dc = Dc(13);
            q.Opts.Last().FailReply = Q("I can't. I'm sorry. Please go.");
            // A failed persuasion costs 1 standing.
            q.Opts.Last().Fail = () => ChangeDisp(-1);

            Opt(q, "What are you really afraid of?",
                QA("tears in their eyes", "My family. They said they'd take my family. ...Fine. " + clue),
                () => { FefTale.Advance(Realm, 2, "read the witness's fear", Me); FefTale.Do("good", "eased " + Name + "'s fear at " + place, Me, Realm); })
              .Check = Skill.Insight;
            q.Opts.Last().Dc = Dc(12);
            // Failed insight has no failure action, so only the reply changes.
            q.Opts.Last().FailReply = Q("Afraid? I'm not afraid. Leave me alone.");

            // Intimidation costs 2 standing even on success; failing also costs 2 and logs a cruel
            // deed.
            Opt(q, "Talk, or we'll make you talk.",
                QA("shaking", "Don't - don't hurt me. " + clue),
                () => { FefTale.Advance(Realm, 2, "frightened it out of the witness", Me); ChangeDisp(-2); FefTale.Do("cruel,chaotic", "threatened " + Name + " at " + place + " into talking", Me, Realm); }, "Cruel")
              .Check = Skill.Intimidation;
            q.Opts.Last().Dc = Dc(11);
            q.Opts.Last().FailReply = Q("Do your worst. They'll do worse.") + " (" + First + " won't say a word now.)";
            q.Opts.Last().Fail = () => { ChangeDisp(-2); FefTale.Do("cruel", "threatened " + Name + " at " + place, Me, Realm); };

            Opt(q, "We serve " + FefTale.VFirst(c) + " too. Where are the others hiding?",
                Q("Oh! You're - why didn't you say? " + clue),
                () => { FefTale.Advance(Realm, 2, "tricked the witness", Me); FefTale.Do("chaotic", "deceived " + Name + " at " + place, Me, Realm); Mark("tricked", "1"); }, "Chaotic")
              .Check = Skill.Deception;
            // Deception also marks tricked on success; failing costs 2 standing.
            q.Opts.Last().Dc = Dc(14);
            q.Opts.Last().FailReply = Q("Liar. LIAR! Get away from me!");
            q.Opts.Last().Fail = () => ChangeDisp(-2);

            // Money: bribery buys a clue fast.
            int pay = 10 + Tier * 5;
            // The bribe costs 10 + 5 per tier, 20 at tier 2, and needs no roll.
            Opt(q, "Here's something for your trouble.",
                QA("the coins vanish into a sleeve", "...You didn't hear it from me. " + clue),
                () => FefTale.Advance(Realm, 2, "paid the witness", Me)).Pay = pay;
            Back(q, "Let me ask you something else.");
        }

        // ---- the holdout: a secret, greed, and a line you may not cross ----

        static void Holdout(DNode root, RCampaign c, FefTale.Spine sp, int stage)
        {
            // Once the secret has been dealt with, the holdout offers nothing more.
            if (Has("secret_done")) { return; }
            string place = FefRealmPlus.RealmName(Realm);
            // A missing secret falls back to a generic phrase written to follow the first name.
            string secret = (N.Secret ?? "has done something terrible").Trim();

            var q = Node("holdout", Q(Pick(
                "What? Why are you looking at me like that?",
                "I'm busy. Very busy.",
                "If this is about the trouble, I've told everyone - I know nothing.")));
            Opt(root, "You seem on edge. Something wrong?").Next = "holdout";

            // This option has no reply of its own: on success Choose shows the secret node's text;
            // it has no FailNext, so after the failure reply the view returns to root.
            Opt(q, "You're hiding something. I can see it.",
                act: () => Mark("secret_known", "1"))
               .Check = Skill.Insight;
            q.Opts.Last().Dc = Dc(12);
            // The secret node is always built but reachable only through this success.
            q.Opts.Last().Next = "secret";
            q.Opts.Last().FailReply = Q("I'm hiding nothing. Now go away.");
            q.Opts.Last().Fail = () => ChangeDisp(-1);
            Back(q, "Let me ask you something else.");

            var secretNode = Node("secret", "(You see it in the set of their shoulders, the way they glance at the door: " + First + " " + secret + ".) " + Q("...How did you know? Please. Please don't tell anyone."));

            var facs = FefRep.FactionsIn(R);
            // Exposing costs 3 standing, marks exposed, and raises the realm's first faction by 1
            // when there is one.
            Opt(secretNode, "Everyone deserves to know the truth.",
                Q("No - no, please - !") + " (The whole place knows by nightfall. " + First + " is ruined. People look at you with respect.)",
                () => { Mark("secret_done", "1"); ChangeDisp(-3); FefTale.Set(Realm, "exposed", "1"); if (facs.Count > 0) { FefRep.Send("fac|" + FefRep.Clean(facs[0]) + "|1"); } FefTale.Do("lawful,major", "exposed that " + Name + " " + secret, Me, Realm); }, "Lawful");

            // Keeping the secret gives +3; before stage 2 the holdout also names the building,
            // moving the stage to 2.
            Opt(secretNode, "Your secret is safe with us.",
                Q("I... thank you. I won't forget it. Listen - " + (FefTale.Stage(Realm) < 2 ? FefTale.Fill("I know where {agents} go. The {building}. I've seen them.", c, Realm) : "if you ever need anything, you come to me.")),
                () => { Mark("secret_done", "1"); ChangeDisp(3); if (FefTale.Stage(Realm) < 2) { FefTale.Advance(Realm, 2, "a secret kept", Me); } FefTale.Do("mercy,good", "kept " + Name + "'s secret", Me, Realm); }, "Mercy");

            // Blackmail pays 20 + 10 per tier, 40 at tier 2, sends noto|1 and leaves a grudge that
            // returns twice.
            int pay = 20 + Tier * 10;
            Opt(secretNode, "Our silence has a price.",
                Q("You - you vulture. Fine. Take it. Take it and go.") + " (" + pay + " coins)",
                () => { Mark("secret_done", "1"); ChangeDisp(-3); FefGames.GiveCoins(P, pay); FefRep.Send("noto|1"); FefTale.Do("evil,greed", "blackmailed " + Name + " at " + place, Me, Realm); FefTale.Return("grudge", Name + " of " + place, 2); }, "Evil");
        }

        // ---- errands: someone here who knows the way into the current realm ----

        static void Errand(DNode root, RCampaign c, FefTale.Spine cur)
        {
            string realm = Realm;
            string placeCur = FefRealmPlus.RealmName(cur.Realm);
            var th = FefTale.Theme;

            var ask = Node("errand", Q(Pick(
                "The ways into " + placeCur + "? Who sent you? ...No, don't tell me. " + cur.LeadName + ". It's always " + cur.LeadName + ".",
                placeCur + "! I haven't heard that name in years. Yes, I know the old paths. Why?",
                "So " + th.Agents + " have come to " + placeCur + ". I always said they would.")));
            Opt(root, "We need the way into " + placeCur + ".").Next = "errand";

            // The relic line is added while the item state is 0 or 1; Done moves it from 0 to 1.
            string clue = FefTale.Fill(cur.Clue, c, cur.Realm)
                + (cur.RelicRealm == Realm && FefTale.ItemState(cur.RelicId) <= 1
                    ? " And take this with you - well, take it from the " + cur.RelicBuilding + ". " + FefTale.Cap(cur.Piece) + ". It was left with me long ago, for a day like this."
                    : "");

            // Done advances the current chapter's realm, not the realm where this talk takes
            // place, to stage 2.
            void Done(string how)
            {
                FefTale.Advance(cur.Realm, 2, how, Me);
                if (cur.RelicRealm == Realm && FefTale.ItemState(cur.RelicId) == 0) { FefTale.SetItem(cur.RelicId, 1, Me); }
            }

            // Standing 1 or more lets the plea succeed with no roll; otherwise it becomes a
            // Persuasion check whose failure changes nothing.
            if (Disp() >= 1)
            {
                Opt(ask, "Please. People are dying.", Q("For you? Gladly. " + clue), () => Done("an old friend in " + FefRealmPlus.RealmName(Realm)));
            }
            else
            {
                var g = Opt(ask, "Please. People are dying.", Q("...Gods help me. Fine. " + clue), () => Done("an errand to " + FefRealmPlus.RealmName(Realm)));
                g.Check = Skill.Persuasion;
                g.Dc = Dc(12);
                g.FailReply = Q("People are always dying. Why should it be my neck?");
            }

            // The History check likewise has no failure action.
            Opt(ask, "We know the old stories. Help us remember the way.",
                Q("You do know them! Then you'll know this: " + clue),
                () => Done("old lore"))
              .Check = Skill.History;
            ask.Opts.Last().Dc = Dc(13);
            ask.Opts.Last().FailReply = Q("That's not how the story goes. You don't know anything.");

            // Paying costs 15 + 5 per tier, 25 at tier 2.
            int pay = 15 + Tier * 5;
            Opt(ask, "We'll pay for the knowledge.",
                QA("weighs the purse", "A fair price for a dangerous secret. " + clue),
                () => Done("paid for the way in")).Pay = pay;
            Back(ask, "Let me ask you something else.");
        }

        // ---- the keeper of the hub ----

        static void HubKeeper(DNode root, RCampaign c)
        {
            // A report for what has been done - one payout per chapter, ever.
            for (int i = 0; i < c.Chapters.Count; i++)
            {
                // pay and ci are declared inside the loop so the closure keeps this chapter's
                // amount and index.
                int pay;
                int ci = i;
                // Unfinished chapters and those with the report:<index> value above 0 are skipped.
                if (!c.Chapters[ci].Done || FefTale.TI("report:" + ci) > 0) { continue; }
                string placeD = FefRealmPlus.RealmName(c.Chapters[ci].Realm);
                var deeds = FefTale.Deeds().Where(x => x.Chapter == ci).ToList();
                // Cruel or evil deeds in the chapter take precedence over kind ones when setting
                // the tone.
                string tone = deeds.Any(x => x.Tags.Contains("cruel") || x.Tags.Contains("evil"))
                    ? "Some of what I hear about " + placeD + " turns my stomach. But it's done."
                    : deeds.Any(x => x.Tags.Contains("mercy") || x.Tags.Contains("good"))
                        ? "They say you were kind in " + placeD + ". That matters more than people think."
                        : "Word got here before you did. Well done.";
                // Pay is 15 times the tier for the hub's level plus the chapter index.
                pay = 15 * FefRealmPlus.TierOf(R.Level + ci);
                // Choosing sets the report flag under _tale, gives the coins and sets Inspiration.
                Opt(root, "We're back from " + placeD + ".",
                    Q(tone + " Drinks are on me tonight - and here, the patrons took up a collection.") + " (" + pay + " coins, Inspiration)",
                    () => { FefTale.Set("_tale", "report:" + ci, "1"); FefGames.GiveCoins(P, pay); FefDm.SetInspiration(P, true); });
                // Only the first unreported chapter is offered; the next appears after this one is
                // taken.
                break;
            }

            var cur = FefTale.Current;
            // Outside a lair the keeper points at the current chapter's lead, adding a warning
            // once the twist value is above 0.
            if (cur != null && !cur.Lair)
            {
                string place = FefRealmPlus.RealmName(cur.Realm);
                Opt(root, "What's the word on the road?",
                    Q("Bad news from " + place + ". If you go, ask for " + cur.LeadName + ", the " + cur.LeadRole + ". They'll know what's what." + (FefTale.TI("twist") > 0 ? " And... people have started asking questions about things that happened here, a long time ago. I don't like it." : "")));
                return;
            }
            if (cur != null && cur.Lair)
            {
                // A peaceful end is hinted when the carried pieces reach the number redemption
                // needs, the same test Villain uses.
                Opt(root, "We're going after " + c.Villain + ".",
                    Q("Then this is goodbye, or it's the start of a very long night of drinking. I'll keep your seats warm. " + (FefTale.Carried(c) >= FefTale.PiecesForRedemption(c) ? "And you're carrying the pieces of " + FefTale.Theme.Mac + "... maybe it doesn't have to end in blood." : "")));
            }
        }

        // ---- personal threads: someone on the road is chasing an answer ----

        static void ThreadOption(DNode root, string key)
        {
            // The thread is found by the key stored on this NPC; unknown or finished threads add
            // nothing.
            var t = FefTale.Threads().FirstOrDefault(x => x.Key == key);
            if (t == null || t.Done) { return; }
            var c = C;

            string[] answers = {
                "You're looking for that? I heard of something like it - a traveller passed through {hub} last winter, asking the same questions. They went north, toward {next}.",
                "Funny you should ask. I had it from my mother that the answer lies with {villain} - that's why you keep crossing paths. Whatever you're looking for, it's tangled up in this.",
                "Yes. Yes, I know. And I'll tell you, because you've been good to us: what you seek is closer than you think. Ask again at {hub} - tell the keeper I sent you.",
            };
            // The answer is fixed by hashing the thread text with the NPC's name, then its tokens
            // are filled for this campaign.
            string tip = FefTale.Fill(answers[Mathf.Abs((t.Text + Name).GetStableHashCode()) % answers.Length], c, Realm);

            Opt(root, t.Who + "'s question: " + t.Text,
                Q(tip) + " (" + t.Who + "'s thread moves on - Inspiration!)",
                () =>
                {
                    // The thread record is rewritten as who~text~due~1, and this NPC's thread key
                    // is emptied so the option and its marker go away.
                    FefTale.Set("_tale", t.Key, t.Who + "~" + t.Text + "~" + t.Due + "~1");
                    FefTale.Set(Realm, "tl_thr:" + Name, "");
                    // The reward goes to the thread's owner, who need not be the local player, and
                    // is 25 per tier.
                    FefTale.Reward(t.Who, 25 * Tier, true, "Your personal thread moves on: " + t.Text);
                    FefTale.Do("brave", "followed " + t.Who + "'s personal thread to " + FefRealmPlus.RealmName(Realm), t.Who, Realm);
                });
        }

        // ---- the relic, brought back to where it belongs ----

        static void RelicHandover(DNode root, FefTale.Spine sp, bool after)
        {
            // Shown only for a spine with a piece whose item state is 2.
            if (sp.Piece == null || FefTale.ItemState(sp.RelicId) != 2) { return; }
            var th = FefTale.Theme;
            var c = C;
            string realm = Realm;
            string place = FefRealmPlus.RealmName(realm);
            // A promise exists when the realm's recorded dilemma choice starts with relicclaim:0,
            // the first choice of that dilemma.
            bool promised = (FefTale.G(realm, "tl_dl") ?? "").StartsWith("relicclaim:0");

            var ask = Node("relic", Q("Is that... " + sp.Piece + "? It belongs here. With it, we could protect ourselves. Please - will you give it back to us?" + (promised ? " You promised." : "")));
            Opt(root, "We found " + sp.Piece + ".").Next = "relic";

            int pay = 25 * Tier;
            // Returning sets the item state to 3, pays 25 per tier and gives +2 standing.
            Opt(ask, "It's yours. Keep it safe.",
                Q("Bless you. Bless you all.") + " (" + pay + " coins)",
                () => { FefTale.SetItem(sp.RelicId, 3, Me); FefGames.GiveCoins(P, pay); ChangeDisp(2); FefTale.Do("good,lawful,major", "returned " + sp.Piece + " to " + place, Me, realm); }, "Good");
            // Keeping it after a promise costs 3 standing and logs a chaotic deed; without a
            // promise it costs 1 and carries no moral tag.
            Opt(ask, "We need it for what's coming. I'm sorry.",
                Q(promised ? "You promised! You stood there and promised!" : "I... I understand. I don't like it. But I understand.")
                    + " (The party keeps it.)",
                () => { ChangeDisp(promised ? -3 : -1); if (promised) { FefTale.Do("chaotic", "broke a promise to " + place + " and kept " + sp.Piece, Me, realm); } }, promised ? "Chaotic" : null);
            // Destroying it weakens the enemy.
            Opt(ask, "It's cursed. We destroy it, here and now.",
                Q("Destroy it? Gods... maybe you're right. Do it. Do it before I change my mind.") + " (It breaks with a sound like a scream. " + FefTale.VFirst(c) + " will be weaker at the end.)",
                () => { FefTale.SetItem(sp.RelicId, 4, Me); FefTale.Do("brave,major", "destroyed " + sp.Piece + " at " + place, Me, realm); }, "Brave");
            // Destroying it, the option above, sets state 4; Not yet leaves state 2, so the
            // handover stays on offer.
            Back(ask, "Not yet.");
        }

        // ---- the lair: parley, bribery, and the only peaceful ending ----

        static void Villain(DNode root, RCampaign c, FefTale.Spine sp, bool now)
        {
            var th = FefTale.Theme;
            string realm = Realm;

            // Finished.
            if (c.Chapters[sp.Chapter].Done) { Opt(root, "It's over.", Q("...Yes. It is.")); return; }

            // Not this chapter yet: only a taunt, no real conversation.
            if (!now)
            {
                // Before its chapter the villain only explains and taunts; both picks are keyed by
                // the campaign seed, the taunt with an added e so it differs from the motive pick.
                Opt(root, "Why? Why all of this?", "(" + First + " tells you, and for a moment you almost understand:) " + FefTale.Fill(FefTale.Pick(th.Motives, c.Seed), c, realm), () => FefTale.Send("lore|2"));
                Opt(root, "We'll be back for you.", Q(FefTale.Fill(FefTale.Pick(th.Taunts, c.Seed + "e"), c, realm)), null, "Brave");
                return;
            }

            // have and need decide whether talking alone can end the fight.
            int have = FefTale.Carried(c);
            int need = FefTale.PiecesForRedemption(c);

            // The motive option is repeated for the current chapter and sends lore|2 when chosen.
            Opt(root, "Why? Why all of this?", "(" + First + " tells you, and for a moment you almost understand:) " + FefTale.Fill(FefTale.Pick(th.Motives, c.Seed), c, realm), () => FefTale.Send("lore|2"));

            // With enough pieces of the cause, talking can end it.
            if (have >= need)
            {
                // Redemption resolves the realm as spared and logs a major mercy deed; the DC
                // starts from 14.
                var talk = Opt(root, "We carry " + th.Mac + ". It doesn't have to end like this.",
                    Q(FefTale.Fill(FefTale.Pick(th.ParleyRedeem, c.Seed), c, realm)),
                    () => { FefTale.Resolve(realm, "spared", c.Villain); FefTale.Do("mercy,good,major", "ended it without the last fight: " + c.Villain + " laid down their arms before " + th.Mac, Me, realm); }, "Mercy");
                talk.Check = Skill.Persuasion;
                talk.Dc = Dc(14);
                // Heart 3 or more gives advantage and -3 or less disadvantage.
                talk.Adv = FefTale.Heart >= 3 ? 1 : (FefTale.Heart <= -3 ? -1 : 0);
                talk.FailReply = Q("Words. Pretty words. ENOUGH!");
                // A failed parley moves the stage to 2 and leaves the conversation open.
                talk.Fail = () => FefTale.Advance(realm, 2, "parley failed", Me);
            }
            else
            {
                // Without enough pieces, surrender is refused with no roll and no effect.
                Opt(root, "Surrender, and you'll live.", Q(Pick("Live? Like this? You don't understand anything.", "Bring me something worth bargaining for and maybe I'll listen.", "Ha. No.")) + " (Without the pieces of " + th.Mac + ", words won't reach them.)");
            }

            // The bargain that ends it cleanly but hands the pieces over.
            var bargain = Node("bargain", Q(FefTale.Fill(FefTale.Pick(th.ParleyBargain, c.Seed), c, realm)));
            Opt(root, "What are you offering?").Next = "bargain";
            // The hand-over appears only while something is carried.
            if (have > 0)
            {
                Opt(bargain, "Take the pieces. We're done here.",
                    Q("Wise. So very wise.") + " (" + FefTale.VFirst(c) + " takes what you carry. The war is over. Nobody is sure who won.)",
                    () =>
                    {
                        // Every piece in item state 2 moves to state 5 before the realm is
                        // resolved as bribed.
                        foreach (var p in FefTale.Pieces(c).Where(s => FefTale.ItemState(s.RelicId) == 2)) { FefTale.SetItem(p.RelicId, 5, Me); }
                        FefTale.Resolve(realm, "bribed", c.Villain);
                        FefTale.Do("evil,greed,major", "struck a bargain with " + c.Villain + " and handed over " + th.Mac, Me, realm);
                    }, "Evil");
            }
            // Refusing, like Enough talk below, ends the conversation once its reply is shown.
            Opt(bargain, "Never.", Q("Then die proud.") + " (Steel rings out.)", () => { FefTale.Advance(realm, 2, "defiance", Me); FefTale.Do("brave", "refused " + c.Villain + "'s bargain", Me, realm); }, "Brave").End = true;
            Back(bargain, "Let me ask you something else.");

            Opt(root, "Enough talk.", Q(FefTale.Fill(FefTale.Pick(th.Taunts, c.Seed + "e"), c, realm)), () => { FefTale.Advance(realm, 2, "the party drew steel", Me); FefTale.Do("brave", "drew steel on " + c.Villain, Me, realm); }, "Brave").End = true;
        }

        // ==================================================================
        // Favours - the side quests an NPC asks for, chosen from what they
        // want and the tier of the place.
        // ==================================================================

        public class Favour
        {
            /// <summary>
            /// Kind selects the branch in FavourOptions; Ask and Thanks are quoted by the NPC; Tags
            /// are the deed tags passed to Help.
            /// </summary>
            public string Kind, Ask, Thanks, Tags;
            /// <summary>
            /// Item is a prefab:count pair for fetch favours; Seek names what a seek or letter
            /// favour is about.
            /// </summary>
            public string Item, Seek;
            public int Count;
            public Skill Skill;
            public int Dc;
            /// <summary>
            /// Coins is the sum for pay, invest and debt favours; a negative value means the NPC
            /// pays the party.
            /// </summary>
            public int Coins;
        }

        /// <summary>The favour an NPC asks, for a place of a given tier.
        /// Chosen from what they want - asking again gives the same quest,
        /// and a better job in a harder place.</summary>
        public static Favour FavourFor(RNpc n, int tier)
        {
            // A null NPC or want falls through to the default favour.
            string want = (n != null ? n.Want : null) ?? "";
            string w = want.ToLowerInvariant();
            // This local P shadows the player property inside the method: it indexes a list by
            // tier, clamped so tier 1 or lower picks the first entry and tier 6 or more the last.
            string P(string[] a) { return a[Mathf.Clamp(tier - 1, 0, a.Length - 1)]; }
            // Entries are prefab:count pairs that FavourOptions splits at the colon.
            string[] herb = { "Thistle:5", "Dandelion:8", "MushroomYellow:5", "Blueberries:15", "Carrot:5", "Turnip:5" };
            string[] luxury = { "Amber:2", "AmberPearl:1", "Ruby:1", "SilverNecklace:1", "Coins:50", "Ruby:2" };
            string[] stuff = { "Stone:20", "Wood:30", "FineWood:10", "Copper:5", "Bronze:3", "Iron:5" };
            string[] weapon = { "SpearFlint:1", "AxeBronze:1", "SpearBronze:1", "MaceIron:1", "SwordIron:1", "AtgeirBronze:1" };
            string[] trophy = { "TrophyBoar:1", "TrophyGreydwarf:1", "TrophyDraugr:1", "TrophyWolf:1", "TrophyGoblin:1", "TrophySeeker:1" };

            // Wants are matched by lowercase substring in this fixed order and the first match
            // decides, so an NPC and tier always give the same favour.
            if (w.Contains("missing child"))
            {
                return new Favour { Kind = "seek", Seek = "my child", Ask = "My child went missing on the road. Ask after them in the places you pass - anyone might have seen them.", Thanks = "They're alive? Alive! Oh, gods. I'll go to them tomorrow.", Tags = "good" };
            }
            if (w.Contains("revenge"))
            {
                // Choice favours carry no thanks or tags; FavourOptions writes their outcomes
                // itself.
                return new Favour { Kind = "choice", Ask = "The jarl's men beat my father to death over a tax he couldn't pay. I want them to bleed for it.", Thanks = "", Tags = "" };
            }
            if (w.Contains("leave and never"))
            {
                // Passage costs 10 + 5 per tier.
                return new Favour { Kind = "pay", Coins = 10 + tier * 5, Ask = "I want to leave this place. Start again somewhere. But passage costs, and I've nothing.", Thanks = "I'll write when I get there. I promise. Thank you, thank you.", Tags = "good,mercy" };
            }
            if (w.Contains("rival ruined"))
            {
                return new Favour { Kind = "choice", Ask = "There's someone in this town who's had everything handed to them. I want them taken down a peg. Quietly. You understand.", Tags = "" };
            }
            if (w.Contains("monster dead"))
            {
                return new Favour { Kind = "fetch", Item = P(trophy), Ask = "There's a beast out there that's taken three of our flock. Bring me proof it's dead and I'll sleep again.", Thanks = "That's it! That's the one! You've no idea how long I've lain awake.", Tags = "brave" };
            }
            if (w.Contains("marry above"))
            {
                return new Favour { Kind = "fetch", Item = P(luxury), Ask = "There's someone I love who's far above me. A proper gift might open a door. I'll never afford one myself.", Thanks = "It's beautiful. Wish me luck - no, wish me courage.", Tags = "good" };
            }
            if (w.Contains("parent's name"))
            {
                return new Favour { Kind = "seek", Seek = "the truth about my father", Ask = "They hanged my father as a thief. He wasn't. Someone in another town must remember what really happened - ask for me, please.", Thanks = "I knew it. I KNEW it. I'll carve his name back on the stone myself.", Tags = "good,lawful" };
            }
            if (w.Contains("rare herb"))
            {
                return new Favour { Kind = "fetch", Item = P(herb), Ask = "My spouse is sick. The healer says the right herbs might save them. I can't leave them to search.", Thanks = "This is it. This might be enough. Thank you, from both of us.", Tags = "good,mercy" };
            }
            if (w.Contains("shrine"))
            {
                return new Favour { Kind = "fetch", Item = P(stuff), Ask = "The old shrine is falling to bits. Nobody cares any more. Bring me materials and I'll mend it myself.", Thanks = "The gods will notice this. I'm sure of it.", Tags = "good,lawful" };
            }
            if (w.Contains("rich before winter"))
            {
                // A chance at profit - paid back later, or not.
                return new Favour { Kind = "invest", Coins = 20 + tier * 5, Ask = "I've a scheme. Can't fail. All I need is a little coin to start - and I'll pay you back double, next time you come through.", Thanks = "You won't regret it!", Tags = "greed" };
            }
            if (w.Contains("debt forgiven"))
            {
                // Paying it, or leaning on the creditors.
                return new Favour { Kind = "debt", Coins = 20 + tier * 10, Ask = "I owe money to people who break legs. If someone paid it off - or talked to them - I could breathe again.", Thanks = "I'm free? I'm FREE. I'll never borrow a coin again. Probably.", Tags = "good" };
            }

            if (w.Contains("news from home"))
            {
                return new Favour { Kind = "seek", Seek = "news from my home", Ask = "I came here from far away, years ago. I just want to know if anyone back home remembers me. Ask in the next town, would you?", Thanks = "They still talk about me? After all this time... thank you.", Tags = "good" };
            }
            if (w.Contains("guild"))
            {
                // Check favours roll the named skill against this base DC, which Dc adjusts when
                // the option is built.
                return new Favour { Kind = "check", Skill = Skill.Persuasion, Dc = 13, Ask = "The guild won't have me. Says I'm not good enough. A word from people like you would change their minds.", Thanks = "They let me in! Because of you!", Tags = "good" };
            }
            if (w.Contains("heirloom"))
            {
                return new Favour { Kind = "seek", Seek = "my family's heirloom", Ask = "Thieves took my family's heirloom - an old silver brooch. It was sold on, they say, somewhere down the road. If you hear of it...", Thanks = "My grandmother's brooch. I thought I'd never see it again.", Tags = "good" };
            }
            if (w.Contains("protection on the road"))
            {
                return new Favour { Kind = "fetch", Item = P(weapon), Ask = "I travel these roads alone and the roads aren't kind. I'd feel safer with a proper weapon. I can't make one.", Thanks = "Now let them try something.", Tags = "good" };
            }
            if (w.Contains("learn magic"))
            {
                return new Favour { Kind = "check", Skill = Skill.Arcana, Dc = 13, Ask = "I want to learn magic. Real magic. Could you teach me - even a little?", Thanks = "It glowed! Did you see? It GLOWED!", Tags = "good,chaotic" };
            }
            if (w.Contains("believe their story"))
            {
                return new Favour { Kind = "check", Skill = Skill.Insight, Dc = 12, Ask = "Nobody believes me. I saw something on the road, a year ago - something that shouldn't exist. Will you listen?", Thanks = "You believe me? Truly? Then let me tell you the rest...", Tags = "good" };
            }
            if (w.Contains("stranger in the tavern"))
            {
                return new Favour { Kind = "check", Skill = Skill.Perception, Dc = 13, Ask = "There's a stranger who keeps watching this place. I want to know who they're watching for. Keep an eye out?", Thanks = "So that's who they are. I owe you.", Tags = "lawful" };
            }
            if (w.Contains("letter delivered"))
            {
                return new Favour { Kind = "letter", Seek = "a sealed letter", Ask = "Take this letter to someone in another town - anyone at the tavern there will know the name. And don't open it. Please.", Thanks = "It's delivered? Good. Good. Don't ask me what was in it.", Tags = "lawful" };
            }
            if (w.Contains("buy the party"))
            {
                // Negative coins: the NPC pays 15 + 5 per tier for the weapon in hand.
                return new Favour { Kind = "pay", Coins = -(15 + tier * 5), Ask = "That's fine steel you carry. I'd pay well for a spare blade, if you've one to sell.", Thanks = "A pleasure doing business.", Tags = "greed" };
            }

            // The default favour asks for the tier's herb.
            return new Favour { Kind = "fetch", Item = P(herb), Ask = "Times are hard. If you've anything to spare, I'd be grateful.", Thanks = "Thank you. Truly.", Tags = "good" };
        }

        static void FavourOptions(DNode root)
        {
            // Favours appear only once the NPC has been asked Who are you?, or at standing 1 or
            // more.
            if (!Has("asked") && Disp() < 1) { return; }
            var fv = FavourFor(N, Tier);
            // Favour states as written here: 0 untouched, 1 under way, 2 answered elsewhere, 3
            // done, 4 investment settled, -1 refused or failed.
            int state = FefTale.GI(Realm, "tl_fv:" + Name);
            string place = FefRealmPlus.RealmName(Realm);
            // The reward is 10 + 8 per tier, 26 at tier 2.
            int reward = 10 + 8 * Tier;

            // A favour done: the flag, the standing, maybe the coin - and a witness
            // whose favour is repaid tells what they saw.
            void Help(string tags, string deed, bool coin)
            {
                // Help marks the favour done, gives +2 standing, pays the reward when coin is set,
                // and logs the deed.
                FefTale.Set(Realm, "tl_fv:" + Name, "3");
                ChangeDisp(2);
                if (coin && reward > 0) { FefGames.GiveCoins(P, reward); }
                FefTale.Do(tags, deed, Me, Realm);
                FefTale.Spine sp1 = FefTale.SpineAt(Realm);
                // A witness whose favour is done while the stage is 1 tells what they saw, moving
                // it to 2.
                if (sp1 != null && sp1.WitnessName == Name && FefTale.Stage(Realm) == 1) { FefTale.Advance(Realm, 2, "a favour repaid", Me); }
            }

            // Done or refused favours add nothing except the payback question on an investment.
            if (state >= 3 || state < 0)
            {
                // Payback is offered once the chapter stored at investing, read through FefRep.I,
                // is below the campaign's current chapter.
                if (fv.Kind == "invest" && state == 3 && C != null && FefTale.G(Realm, "tl_fi:" + Name) != null && FefRep.I(FefTale.G(Realm, "tl_fi:" + Name)) < C.Current)
                {
                    // One in three names, fixed by hash, loses the money; otherwise twice the
                    // stake comes back, so a 30 coin stake returns 60. Either way the state
                    // becomes 4 and the question is gone.
                    Opt(root, "How did the scheme go?", Q((Mathf.Abs(Name.GetStableHashCode()) % 3) == 0 ? "Ah. About that. It... didn't go entirely to plan. I'm so sorry." : "Like a dream! Here - double, as promised!"),
                        () => { FefTale.Set(Realm, "tl_fv:" + Name, "4"); if ((Mathf.Abs(Name.GetStableHashCode()) % 3) != 0) { FefGames.GiveCoins(P, fv.Coins * 2); } });
                }
                return;
            }

            var ask = Node("favour", Q(fv.Ask));
            // The label changes once the favour is under way, at state 1.
            Opt(root, state == 1 ? "About what you asked of us..." : "Is there anything we can do for you?").Next = "favour";

            switch (fv.Kind)
            {
                case "invest":
                    // Investing stores the current chapter index under tl_fi:<name> and marks the
                    // favour done at once.
                    Opt(ask, "All right. Here's our stake.", Q(fv.Thanks), () => { FefTale.Set(Realm, "tl_fv:" + Name, "3"); FefTale.Set(Realm, "tl_fi:" + Name, (C != null ? C.Current : 0).ToString(System.Globalization.CultureInfo.InvariantCulture)); ChangeDisp(1); FefTale.Do("greed", "invested in " + Name + "'s scheme", Me, Realm); }, "Greed")
                        .Pay = fv.Coins;
                    break;
                case "choice":
                    // Revenge and rival wants both give choice favours; the want text decides
                    // which pair of answers is offered.
                    if ((N.Want ?? "").Contains("revenge"))
                    {
                        // Help the wronged with a knife, or talk them out of it.
                        Opt(ask, "Point them out. They'll pay.", Q("Yes. YES. Thank you.") + " (You make the jarl's men regret that tax.)",
                            () => { FefTale.Set(Realm, "tl_fv:" + Name, "3"); ChangeDisp(2); FefTale.Do("chaotic,cruel", "took revenge on the jarl's men for " + Name, Me, Realm); FefRep.Send("noto|1"); }, "Chaotic");
                        // Talking them out of it goes through Help with the reward; failure only
                        // costs 1 standing and leaves the favour open.
                        var g = Opt(ask, "Vengeance won't bring him back. Let it go.", Q("...Maybe you're right. Maybe I just wanted someone to say it.") + " (+" + reward + " coins)",
                            () => Help("good,lawful", "talked " + Name + " out of revenge", true), "Good");
                        g.Check = Skill.Persuasion;
                        g.Dc = Dc(13);
                        g.FailReply = Q("Easy for you to say.");
                        g.Fail = () => ChangeDisp(-1);
                    }
                    else
                    {
                        // Ruining the rival needs Deception and pays double the reward; a caught
                        // attempt costs 2 standing and sends noto|1.
                        var d = Opt(ask, "Consider it done. Quietly.", Q("You're a treasure.") + " (A rumour here, a forged letter there. Someone in " + place + " is ruined.)",
                            () => { FefTale.Set(Realm, "tl_fv:" + Name, "3"); ChangeDisp(2); FefGames.GiveCoins(P, reward * 2); FefTale.Do("evil,chaotic", "ruined a rival of " + Name + "'s at " + place, Me, Realm); }, "Evil");
                        d.Check = Skill.Deception;
                        d.Dc = Dc(13);
                        d.FailReply = Q("You got caught? You fool - don't you dare say my name.");
                        d.Fail = () => { ChangeDisp(-2); FefRep.Send("noto|1"); };
                        // Refusal sets state -1, closing the favour for good.
                        Opt(ask, "No. And we'll be warning them about you.", Q("You wouldn't dare.") + " (You would.)",
                            () => { FefTale.Set(Realm, "tl_fv:" + Name, "-1"); ChangeDisp(-2); FefTale.Do("good,lawful", "warned the rival " + Name + " wanted ruined", Me, Realm); }, "Good");
                    }
                    break;
                case "debt":
                    // Paying the debt costs the favour's coins and earns no reward coins; the
                    // intimidation route earns none either.
                    Opt(ask, "We'll pay it.", Q(fv.Thanks), () => Help("good,mercy", "paid off " + Name + "'s debt", false), "Good")
                        .Pay = fv.Coins;
                    var db = Opt(ask, "Point us at your creditors. We'll have a word.", Q(fv.Thanks), () => Help("brave", "talked " + Name + "'s creditors down", false));
                    db.Check = Skill.Intimidation;
                    db.Dc = Dc(13);
                    db.FailReply = Q("They laughed at you? Then I'm worse off than before.");
                    db.Fail = () => ChangeDisp(-1);
                    break;
                case "seek":
                case "letter":
                {
                    // The realm the favour was sent to, stored when it was taken.
                    string other = FefTale.G(Realm, "tl_ft:" + Name);
                    if (state == 0)
                    {
                        // The destination is chosen only while the favour is untouched; later
                        // visits use the stored key.
                        string otherKey = OtherPlace();
                        // With no other discovered place the option only replies, so the favour
                        // stays at 0. Otherwise taking it writes state 1, the destination, and a
                        // tl_fq:<realm>:<name> entry in the destination realm that ErrandAnswers
                        // later finds.
                        Opt(ask, otherKey == null ? "We'll ask when we're somewhere else." : fv.Kind == "letter" ? "We'll take the letter." : "We'll ask in " + FefRealmPlus.RealmName(otherKey) + ".",
                            Q(otherKey == null ? "When you've been further down the road, then." : "Thank you. Go safely."),
                            otherKey == null ? null : new Action(() => { FefTale.Set(Realm, "tl_fv:" + Name, "1"); FefTale.Set(Realm, "tl_ft:" + Name, otherKey); FefTale.Set(otherKey, "tl_fq:" + Realm + ":" + Name, fv.Kind == "letter" ? "letter" : fv.Seek); }));
                    }
                    else if (state == 2)
                    {
                        // ErrandAnswers in the other realm sets state 2; this hand-in then
                        // completes the favour through Help with the reward.
                        Opt(ask, "We have news for you.", Q(fv.Thanks) + " (+" + reward + " coins)",
                            () => Help(fv.Tags, fv.Kind == "letter" ? "delivered " + Name + "'s letter" : "brought " + Name + " " + fv.Seek, true));
                    }
                    else if (!string.IsNullOrEmpty(other))
                    {
                        // While under way the NPC repeats where to ask.
                        Opt(ask, "Still working on it.", Q("Ask in " + FefRealmPlus.RealmName(other) + ". Anyone there might know."));
                    }
                    break;
                }
                case "check":
                {
                    // Check favours succeed through Help; failure sets state -1, so they cannot be
                    // retried.
                    var o = Opt(ask, "Let's see what we can do.", Q(fv.Thanks) + " (+" + reward + " coins)",
                        () => Help(fv.Tags, "helped " + Name + " at " + place, true));
                    o.Check = fv.Skill;
                    o.Dc = Dc(fv.Dc);
                    o.FailReply = Q("Oh. Well. Thank you for trying, I suppose.");
                    o.Fail = () => FefTale.Set(Realm, "tl_fv:" + Name, "-1");
                    break;
                }
                case "fetch":
                {
                    // Item splits into prefab and count; without a count the count is 1.
                    var pair = fv.Item.Split(':');
                    string prefab = pair[0];
                    int count = pair.Length > 1 ? FefRep.I(pair[1]) : 1;
                    // A Coins entry is paid from the purse rather than handed over as an item, and
                    // earns no extra reward.
                    if (prefab == "Coins")
                    {
                        Opt(ask, "Here.", Q(fv.Thanks), () => Help(fv.Tags, "helped " + Name + " at " + place, false)).Pay = count;
                    }
                    else
                    {
                        var g = Opt(ask, "We brought what you need.", Q(fv.Thanks) + " (+" + reward + " coins)",
                            () => Help(fv.Tags, "did " + Name + " of " + place + " a kindness", true));
                        // Choose checks and removes the items before Help runs.
                        g.GivePrefab = prefab;
                        g.GiveCount = count;
                        // The promise option appears only while the favour is untouched and just
                        // sets state 1; handing over works at state 0, 1 or 2.
                        if (state == 0)
                        {
                            Opt(ask, "We'll keep an eye out. (" + count + " " + FefRealmPlus.ItemName(prefab) + ")",
                                Q("Thank you. You don't know what this means."),
                                () => FefTale.Set(Realm, "tl_fv:" + Name, "1"));
                        }
                    }
                    break;
                }
                case "pay":
                {
                    // Positive coins are paid by the party; the else branch is the NPC buying a
                    // weapon.
                    if (fv.Coins > 0)
                    {
                        // They lack for money.
                        Opt(ask, "Here - take this.", Q(fv.Thanks), () => Help(fv.Tags, "paid " + Name + "'s way out of " + place, false)).Pay = fv.Coins;
                    }
                    else
                    {
                        var j = Opt(ask, "You can have the one in my hand.", Q(fv.Thanks) + " (+" + -fv.Coins + " coins)",
                            () =>
                            {
                                // The weapon in hand is the one sold.
                                var held = P.GetCurrentWeapon();
                                if (held != null) { P.UnequipItem(held, false); P.GetInventory().RemoveItem(held); }
                                FefGames.GiveCoins(P, -fv.Coins);
                                FefTale.Set(Realm, "tl_fv:" + Name, "3"); ChangeDisp(1); FefTale.Do("greed", "sold a weapon to " + Name, Me, Realm);
                            });
                        // No weapon, no sale.
                        if (!(FefTale.TestServer || HasWeapon()))
                        {
                            // Without a real weapon in hand the option is shown disabled with its
                            // reason, and Choose returns that reason instead of acting; TestServer
                            // lifts this.
                            j.Disabled = true;
                            j.Why = "wield the weapon you'd sell";
                        }
                    }
                    break;
                }
            }
            Back(ask, "Let me ask you something else.");
        }

        static bool HasWeapon()
        {
            var p = P;
            if (p == null) { return false; }
            var wd = p.GetCurrentWeapon();
            // The unarmed weapon is rejected both by identity and by its shared name, so bare
            // hands never count.
            return wd != null && wd != p.m_unarmedWeapon?.m_itemData && wd.m_shared.m_name != "$item_unarmed";
        }

        /// <summary>Somewhere the player can plausibly send someone to - a
        /// different place they have discovered.</summary>
        static string OtherPlace()
        {
            var c = C;
            var all = new List<string>();
            if (c != null)
            {
                // Candidates are the hub, every chapter realm and every known realm record, with
                // duplicates removed below.
                all.Add(c.Hub);
                all.AddRange(c.Chapters.Select(x => x.Realm));
            }
            all.AddRange(FefRealm.Records.Select(x => x.Key));
            // The current realm and undiscovered places are left out.
            var cand = all.Distinct().Where(k => k != Realm && FefRealmPlus.Discovered(k)).ToList();
            // A hash of Name and Realm fixes the pick for this NPC here; null when there is
            // nowhere else.
            return cand.Count > 0 ? cand[Mathf.Abs((Name + Realm).GetStableHashCode()) % cand.Count] : null;
        }

        /// <summary>Whoever here can answer a favour asked elsewhere, and what it brought.</summary>
        static void ErrandAnswers(DNode root)
        {
            Dictionary<string, string> m;
            // Only a realm with stored memory can hold errands waiting to be answered.
            if (!FefRealmPlus.Memory.TryGetValue(Realm, out m)) { return; }
            // Entries whose value is empty or 0 have been answered or never set, and are skipped.
            foreach (var kv in m.Where(x => x.Key.StartsWith("tl_fq:") && !string.IsNullOrEmpty(x.Value) && x.Value != "0").ToList())
            {
                // The part after tl_fq: splits at its first colon into the asking realm and the
                // giver's name; keys without a colon are skipped.
                var who = kv.Key.Substring(6).Split(new[] { ':' }, 2);
                if (who.Length < 2) { continue; }
                string fromRealm = who[0], giver = who[1], ans = kv.Value;
                // Only favours still under way, state 1 in the asking realm, are answered here.
                if (FefTale.GI(fromRealm, "tl_fv:" + giver) != 1) { continue; }
                string place = FefRealmPlus.RealmName(fromRealm);

                if (ans == "letter")
                {
                    // A letter gets its own node per giver, and the method returns after the first
                    // letter, so only one letter shows at a time.
                    var lq = Node("letter_" + giver, "(You carry " + giver + "'s sealed letter from " + place + ".)");
                    Opt(root, "We have a letter from " + giver + " of " + place + ".").Next = "letter_" + giver;
                    // Both choices set the giver's state to 2 and retire the entry with 0; reading
                    // it first also costs 2 standing with this NPC and with the giver.
                    Opt(lq, "Hand it over, seal unbroken.",
                        Q("For me? ...I see. Tell " + giver.Split(' ')[0] + " I'll do as they ask.") + " (Delivered.)",
                        () => { FefTale.Set(fromRealm, "tl_fv:" + giver, "2"); FefTale.Set(Realm, kv.Key, "0"); FefTale.Do("lawful", "delivered " + giver + "'s letter unopened", Me, Realm); }, "Lawful");
                    Opt(lq, "Break the seal and read it first.",
                        "(The letter reads: \"" + LetterText(giver) + "\") " + Q("You opened it?! How DARE you!"),
                        () => { FefTale.Set(fromRealm, "tl_fv:" + giver, "2"); FefTale.Set(Realm, kv.Key, "0"); ChangeDisp(-2); ChangeDisp(fromRealm, giver, -2); FefTale.Do("chaotic", "read " + giver + "'s private letter", Me, Realm); }, "Chaotic");
                    Back(lq, "Not now.");
                    return;
                }

                // A plain answer needs no node: choosing it moves the giver to state 2 and retires
                // the entry.
                Opt(root, "Someone in " + place + " asked us about " + ans + ".",
                    Q(Pick("Oh! Yes - I know something about that. Tell them this...",
                           "Gods, it's been years since anyone asked. Here's what I know...",
                           "I do remember. Sit down, it's a long story...")) + " (You have news to take back to " + giver + " in " + place + ".)",
                    () => { FefTale.Set(fromRealm, "tl_fv:" + giver, "2"); FefTale.Set(Realm, kv.Key, "0"); });
                break;   // one errand at a time keeps the menu readable
            }
        }

        static string LetterText(string giver)
        {
            string[] letters = { "I still love you. Come back to me before the snow.", "The money is hidden under the third stone. Tell no one.", "I know what you did. Meet me at the old well or I tell everyone.", "Our father is dead. The farm is yours. I'm sorry.", "They are watching me. If anything happens, look in the chest." };
            // The letter's words are fixed per giver name by hash.
            return letters[Mathf.Abs(giver.GetStableHashCode()) % letters.Length];
        }

        static void TalkOptions(DNode root)
        {
            // Errand answers come first so they sit at the top of the menu.
            ErrandAnswers(root);
            var c = C;
            string place = FefRealmPlus.RealmName(Realm);

            // Asking who they are marks asked, which unlocks favours in the rebuild that follows
            // the choice.
            Opt(root, "Who are you?", Story(), () => Mark("asked", "1"));
            // The wording depends on whether the realm has a tavern; the answer is the same News
            // call either way.
            Opt(root, R.Tavern != null ? "Any rumours?" : "What's the news?", News());

            if (!string.IsNullOrEmpty(R.Landmark))
            {
                Opt(root, "The " + R.Landmark + "?", Q(Pick(
                    "The " + R.Landmark + "? Stay away from it after dark.",
                    "My gran swore there's something buried under the " + R.Landmark + ".",
                    "Folk go to the " + R.Landmark + " and come back strange. If they come back.")));
            }

            // Villain lore is offered while chapters remain.
            if (c != null && c.Current < c.Chapters.Count)
            {
                Opt(root, "What do people say about " + c.Villain + "?", Q(FefTale.Fill(Lore(c), c, Realm)));
            }

            Opt(root, "What do people say about us?", Q(Reputation()));

            // Side with a faction - once per NPC.
            var facs = FefRep.FactionsIn(R);
            // Siding with a faction is offered once per NPC, tracked by the faction flag.
            if (facs.Count > 0 && !Has("faction"))
            {
                string fac = facs[0];
                // The description is read from the first faction of the realm's story.
                var own = Node("faction", Q("Them? " + R.Story.Factions[0].D + " Some love them, some don't. Why do you ask?"));
                Opt(root, "Tell me about " + fac + ".").Next = "faction";
                // Helping the first faction raises it by 1 and lowers the second by 1 when there
                // is one; the option below swaps the two.
                Opt(own, "We'd like to help " + fac + ".", Q("I'll pass the word along. They remember their friends."), () => { Mark("faction", "1"); FefRep.Send("fac|" + FefRep.Clean(fac) + "|1"); if (facs.Count > 1) { FefRep.Send("fac|" + FefRep.Clean(facs[1]) + "|-1"); } });
                if (facs.Count > 1)
                {
                    Opt(own, "We'd rather side with " + facs[1] + ".", Q("Careful saying that too loudly round here."), () => { Mark("faction", "1"); FefRep.Send("fac|" + FefRep.Clean(facs[1]) + "|1"); FefRep.Send("fac|" + FefRep.Clean(fac) + "|-1"); });
                }
                Back(own, "Just curious.");
            }

            // A failure here is logged with its message only and leaves the rest of the menu
            // intact.
            try { FactionAgent(root); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("fef dialogue: faction agent: " + ex.Message); }
        }

        /// <summary>An NPC who speaks for a faction: letters carried to them are
        /// answered, they hand out a letter to carry to another realm, and they
        /// can send the party to make trouble for a rival faction.</summary>
        static void FactionAgent(DNode root)
        {
            // Letters already carried to this NPC are answered first.
            foreach (var job in FefDmWorld.Jobs().Where(x => x.State == 0 && x.TargetRealm == Realm && x.Target == Name).ToList())
            {
                // Each open job whose target is this NPC in this realm gets its own answer, which
                // sends fdone and gives +1 standing.
                var j = job;
                Opt(root, "We bring word from " + j.Faction + ".",
                    QA("breaks the seal and reads", "So " + j.Faction + " remembers me. Tell " + j.Giver + " it will be done. And - thank you. Not everyone would have come this far for a letter."),
                    () => { FefDmWorld.Send(new[] { "fdone", j.Faction, Me }); ChangeDisp(1); }, "Lawful");
            }

            // Only an NPC that speaks for a faction continues past this point.
            string fac = FefDmWorld.AgentOf(R, Name);
            if (fac == null) { return; }
            var facs = FefRep.FactionsIn(R);
            // The rival is the first other faction in the realm, if any.
            string rival = facs.FirstOrDefault(x => x != fac);
            int standing = FefRep.Standing(fac);
            var job0 = FefDmWorld.JobOf(fac);

            // The greeting follows standing with the faction: 2 or more friendly, -2 or less
            // hostile.
            string ask = standing >= 2 ? "Friends of " + fac + " are always welcome. There's always work for the trusted."
                : standing <= -2 ? "You've got a nerve, showing your face to " + fac + "."
                : "You know who I speak for? " + fac + ". We could use people like you.";
            var f = Node("fagent", Q(ask));
            Opt(root, "[" + fac + "] You speak for " + fac + "?").Next = "fagent";

            // Hostile standing offers only a paid peace, 30 + 10 per tier, worth +1 with the
            // faction.
            if (standing <= -2)
            {
                Opt(f, "We want to make peace with " + fac + ".", Q("Peace costs. Pay it, and we'll see."),
                    () => FefRep.Send("fac|" + FefRep.Clean(fac) + "|1")).Pay = 30 + Tier * 10;
                Back(f, "Let me ask you something else.");
                return;
            }

            // The carrier's own errand.
            if (job0 != null && job0.State == 0)
            {
                // An open job from this faction blocks a new one.
                Opt(f, "About the job...", Q("You haven't taken my word to " + job0.Target + " in " + FefRealmPlus.RealmName(job0.TargetRealm) + " yet. They're waiting."));
            }
            else
            {
                // A new letter, for someone in another discovered realm.
                var other = OtherPlace();
                // The target is one NPC of another discovered realm, fixed by hashing faction and
                // NPC name; without one no job is offered.
                var tv = other != null ? FefRep.RealmOfCached(other) : null;
                var target = tv != null && tv.Npcs != null && tv.Npcs.Count > 0 ? tv.Npcs[Mathf.Abs((fac + Name).GetStableHashCode()) % tv.Npcs.Count] : null;
                if (target != null)
                {
                    Opt(f, "What's the job?",
                        Q("A letter. Sealed, and it stays sealed. Take it to " + target.Name + " in " + FefRealmPlus.RealmName(other) + ", into their hand and nobody else's. " + fac + " pays its debts."),
                        () => FefDmWorld.Send(new[] { "fjob", Realm, Name, fac, other, target.Name, Me }));
                }
            }

            // Sabotage - harm a rival faction directly.
            if (rival != null)
            {
                // Sabotage is a Stealth check; success and failure both send fsab, with 1 or 0 as
                // the outcome field.
                var s = Opt(f, "We could make trouble for " + rival + ".",
                    Q("Quietly, mind. If it comes back to us, I never met you.") + " (It's done: " + rival + " won't recover from that soon.)",
                    () => FefDmWorld.Send(new[] { "fsab", fac, rival, Me, "1", Realm }), "Chaotic");
                s.Check = Skill.Stealth;
                s.Dc = Dc(13);
                s.FailReply = "(You're seen. " + rival + " knows exactly who did it - and who sent you.)";
                s.Fail = () => FefDmWorld.Send(new[] { "fsab", fac, rival, Me, "0", Realm });
            }

            // Standing words: 2 or more friends, 1 useful, 0 strangers, below 0 trouble.
            Opt(f, "What does " + fac + " think of us?",
                Q(standing >= 2 ? "That you're friends. Don't make us regret it." : standing == 1 ? "That you might be useful." : standing == 0 ? "That you're strangers. Change that." : "That you're trouble. Prove us wrong."));
            Back(f, "Let me ask you something else.");
        }

        /// <summary>Where a raid has hit a place, the talk is about that.</summary>
        static string RaidWords()
        {
            string how = FefTale.G(Realm, "");
            // With no stored outcome, News falls back to its rotating pool.
            if (string.IsNullOrEmpty(how)) { return null; }
            // helped and lost have fixed lines; any other outcome is described by
            // FefDmWorld.RaidAftermath and ends with a plea.
            if (how == "helped") { return Pick("You came back for us. When it mattered, you came back. Nobody here will forget it.", "We're rebuilding - slowly. But we're rebuilding because of you."); }
            if (how == "lost") { return Pick("Where were you? We sent word. We waited. Nobody came.", "Don't. Just... don't. You weren't here."); }
            return Pick("They came in the night. " + FefDmWorld.RaidAftermath(how, Realm) + " Will you help us?",
                "You've heard? " + FefDmWorld.RaidAftermath(how, Realm) + " We don't know what to do.");
        }

        static string Story()
        {
            // Want reads "wants X."; speak it as a need, once.
            string want0 = N.Want ?? "";
            string want = want0.StartsWith("wants ") ? want0.Substring(6) : want0;
            string role = N.Role ?? "local";
            // Regulars get their own introduction; anyone else names their role, or local.
            string hello = N.Role == "regular" ? "Me? I'm " + Name + ". I've sat at this bench longer than the keeper's been alive." : "I'm " + Name + ", the " + role + " here.";
            // The want is confided only at standing 1 or more; below that a general line hints at
            // it.
            string more = Disp() >= 1 && want.Length > 0 ? " Between you and me? I want " + want.TrimEnd('.') + ". If you could help..." : (want.Length > 0 ? " Life's hard. Everyone wants something." : "");
            // The trait is added in brackets and capitalised, so the player can see it.
            return Q(hello + more) + " (" + FefTale.Cap(N.Trait) + ".)";
        }

        static string News()
        {
            var c = C;
            var tavern = R.Tavern;
            var th = FefTale.Theme;
            // A per-NPC counter, raised on every ask, rotates the lines, so each ask moves one
            // step through the pool.
            int seen = FefTale.GI(Realm, "tl_f:" + Name + ":news");
            FefTale.Set(Realm, "tl_f:" + Name + ":news", (seen + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));

            var pool = new List<string>();
            string raid = RaidWords();
            // A raid outcome replaces all other news, though the counter has already moved.
            if (raid != null) { return Q(raid); }
            // The rumour index adds the NPC's Index so different NPCs start at different rumours.
            if (tavern != null && tavern.Rumors.Count > 0) { pool.Add(tavern.Rumors[(seen + Npc.Index) % tavern.Rumors.Count].T); }
            pool.Add(R.Story.Hook);
            if (c != null) { pool.Add(FefTale.Fill(FefTale.Pick(th.Gossip, Name + seen), c, Realm)); }

            // What the player has done elsewhere travels.
            var others = FefTale.Deeds().Where(x => x.Realm != Realm && x.Realm.Length > 0).ToList();
            if (others.Count > 0)
            {
                // A deed from another realm is picked the same way, by counter plus NPC index.
                var d = others[(seen + Npc.Index) % others.Count];
                pool.Add("They say over in " + FefRealmPlus.RealmName(d.Realm) + ", " + (d.Who.Length > 0 ? d.Who : "someone like you") + " " + d.Text + ". " + (d.Tags.Contains("evil") || d.Tags.Contains("cruel") ? "Nasty business." : d.Tags.Contains("good") || d.Tags.Contains("mercy") ? "Good to hear of kindness." : "Is that true?"));
            }
            // Pending returners are mentioned, allies as a debt to repay and anything else as a
            // warning.
            var returners = FefTale.Returners().Where(x => !x.Done).ToList();
            if (returners.Count > 0)
            {
                var r = returners[seen % returners.Count];
                pool.Add(r.Kind == "ally" ? "Someone was asking after you. " + FefTale.Cap(r.Name) + ", they said. Wanted to repay a debt." : "A hard-faced sort was asking about you. " + FefTale.Cap(r.Name) + ". Watch your back.");
            }
            if (R.Story.Factions.Count > 0) { pool.Add("Keep clear of " + R.Story.Factions[0].N + ". " + R.Story.Factions[0].D); }

            // The player's own backstory is part of the conversation.
            string eh = FefTale.TestServer ? "Harness" : Me;
            string home = FefDmPersona.Backstory(eh, "home");
            string loss = FefDmPersona.Backstory(eh, "loss");
            if (home.Length > 0)
            {
                // A home line appears only when there is a home backstory; my becomes your, so "my
                // village" reads "your village".
                pool.Add("You're from " + Regex.Replace(home, @"\bmy\b", "your", RegexOptions.IgnoreCase) + ", aren't you? I can hear it when you talk. " + (Npc.Index % 2 == 0 ? "Had a cousin out that way, once." : "Long way from home.") + (loss.Length > 0 ? " I'm sorry about " + Regex.Replace(loss, @"^(i lost |lost |my )", "your ", RegexOptions.IgnoreCase).TrimEnd('.') + ", by the way. Word travels." : ""));
            }
            // The pool size depends on state, so the same counter can land on a different kind of
            // news: with four entries and seen 5 the second entry is used.
            return Q(pool[seen % pool.Count]);
        }

        static string Reputation()
        {
            string epithet = FefTale.Epithet();
            var deeds = FefTale.Deeds();
            // With no deeds only fame decides the answer.
            if (deeds.Count == 0)
            {
                return FefRep.Famous ? "Folk know your faces. Heroes, they say. We'll see." : "About you? Nothing yet. You're just faces on the road.";
            }
            // The latest deed is the last one in the list.
            var last = deeds[deeds.Count - 1];
            // Heart 3 or more and -3 or less give the two strong moods.
            string mood = FefTale.Heart >= 3 ? "Kind-hearted, they say. Soft, some say. I say we need more like you." : FefTale.Heart <= -3 ? "That you're dangerous. That you get things done and leave graves behind. People step aside when you pass." : "Folk can't make up their minds about you. Neither can I.";
            return "They call you " + epithet + ". " + mood + " The latest I heard: " + (last.Who.Length > 0 ? last.Who : "one of you") + " " + last.Text + "." + (FefRep.Notorious ? " And there's talk of thieving. Mind your hands in here." : "");
        }

        // ------------------------------------------------------------------
        // The rough branch: rob or give - and the NPC does not forget.
        // ------------------------------------------------------------------

        static void RoughOptions(DNode root)
        {
            string place = FefRealmPlus.RealmName(Realm);
            // Robbing takes 5 + 6 per tier, 17 at tier 2.
            int take = 5 + Tier * 6;
            var rob = Opt(root, "Hand over your coin. Now.",
                    QA("shaking, they empty their purse", "Take it - just take it!") + " (+" + take + " coins)",
                    () =>
                    {
                        FefGames.GiveCoins(P, take);
                        ChangeDisp(-3);
                        FefRep.Send("crime|" + Realm + "|1|" + FefRep.Clean(Me + " robs " + Name + " in " + place + "."));
                        FefTale.Do("evil,cruel,greed", "robbed " + Name + " in " + place, Me, Realm);
                    }, "Evil");
            // Success and failure both cost 3 standing and report a crime; only success pays.
            rob.Check = Skill.Intimidation;
            rob.Dc = Dc(12);
            rob.FailReply = Q("GUARDS! GUARDS! Thief!") + " (Heads turn. That will be remembered.)";
            rob.Fail = () =>
            {
                ChangeDisp(-3);
                FefRep.Send("crime|" + Realm + "|1|" + FefRep.Clean(Me + " tries to rob " + Name + " in " + place + "."));
                FefTale.Do("evil", "tried to rob " + Name + " in " + place, Me, Realm);
            };

            // Alms are offered once per NPC and cost 5 + 2 per tier.
            if (!Has("charity"))
            {
                int give = 5 + Tier * 2;
                Opt(root, "Here - for you and yours.",
                    Q(Pick("For me? I... thank you. Gods bless you.", "That's more kindness than I've seen in a month.", "I'll not forget this. I won't.")),
                    () =>
                    {
                        Mark("charity", "1");
                        ChangeDisp(1);
                        FefTale.Do("good", "gave alms to " + Name + " in " + place, Me, Realm);
                    }, "Good").Pay = give;
            }
        }

        /// <summary>Play the chosen option out: pay, hand over items, roll the
        /// check, run the outcome and move to the next node.</summary>
        public static string Choose(DOpt o)
        {
            var p = P;
            // With no player or no option nothing happens and null is returned.
            if (p == null || o == null) { return null; }
            // Disabled options return their reason in brackets and do nothing else.
            if (o.Disabled) { return "(" + o.Why + ")"; }

            // Payment and items are taken before the roll, so a failed check does not give them
            // back.
            if (o.Pay > 0)
            {
                // Too little money gives a quoted refusal and no change.
                if (FenringTalk.CountCoins(p) < o.Pay) { return Q("That's " + o.Pay + " coins you don't have."); }
                FenringTalk.SpendCoins(p, o.Pay);
            }
            if (!string.IsNullOrEmpty(o.GivePrefab))
            {
                // Items are counted and removed by their shared name; an unknown prefab counts as
                // none held.
                string sn = FefRealmPlus.ItemSharedName(o.GivePrefab);
                int have = sn == null ? 0 : p.GetInventory().CountItems(sn);
                if (have < o.GiveCount) { return "(You need " + o.GiveCount + " " + FefRealmPlus.ItemName(o.GivePrefab) + " - you have " + have + ".)"; }
                p.GetInventory().RemoveItem(sn, o.GiveCount);
            }

            bool ok = true;
            string roll = "";
            if (o.Check.HasValue)
            {
                // FefSkills.Check rolls against the option's DC with its advantage value and fills
                // roll with the text shown.
                ok = FefSkills.Check(p, o.Check.Value, o.Dc, Name + ": " + o.Label, out roll, o.Adv);
                LastCheck = roll + (ok ? " - success" : " - failure");
                FefDiceLog.Add(Me + " - " + LastCheck);
            }

            string reply;
            // Success runs Do and shows Reply; failure runs Fail and shows FailReply, or a plain
            // No. An exception in either is logged and the success reply is shown.
            try { if (ok) { o.Do?.Invoke(); reply = o.Reply; } else { o.Fail?.Invoke(); reply = o.FailReply ?? Q("No."); } }
            catch (Exception ex) { Jotunn.Logger.LogWarning("fef dialogue: " + ex); reply = o.Reply; }

            History.Add(Me + ": " + o.Label);

            // The roll is shown before the line.
            if (!string.IsNullOrEmpty(roll)) { reply = "[" + roll + (ok ? " - success" : " - failure") + "]  " + reply; }
            // Failure follows FailNext; no target, or one absent after the rebuild, means root.
            string next = ok ? o.Next : o.FailNext;
            // The tree is rebuilt after the action so the flags, standing and stage it changed
            // shape the next menu; the target id is then checked against the new nodes.
            Rebuild();
            NodeId = next != null && Nodes.ContainsKey(next) ? next : "root";
            // An option with no reply of its own shows the text of the node it leads to.
            if (string.IsNullOrEmpty(o.Reply) && ok && next != null && Nodes.ContainsKey(next))
            {
                // An option with no reply shows its target node's text, prefixed with the roll on
                // a successful check.
                reply = (string.IsNullOrEmpty(roll) ? "" : "[" + roll + " - success]  ") + Nodes[next].Text;
            }
            // Replies go to the history and to the campaign log with rich-text tags stripped.
            if (!string.IsNullOrEmpty(reply)) { History.Add(Name + ": " + reply); FefCampaign.Log("NPC", new[] { Name, StripTags(reply) }); }
            Speak(reply);
            return reply;
        }

        /// <summary>
        /// Removes anything between angle brackets, such as Unity rich-text colour tags.
        /// </summary>
        static string StripTags(string s) { return Regex.Replace(s ?? "", "<[^>]+>", ""); }

        /// <summary>Speaks the line aloud when the dialogue voice is on.</summary>
        static void Speak(string line)
        {
            try
            {
                if (TestRealm != null) { return; }   // test map: no voice chatter
                // Silent when the line is empty or the dialogue voice setting is off or absent.
                if (string.IsNullOrEmpty(line) || FefDmVoice.Dialogue == null || !FefDmVoice.Dialogue.Value) { return; }
                FefDmVoice.Say(Name, StripTags(line), true);
            }
            catch { /* silent if the bridge is unavailable */ }
        }

        public static string TagOf(DOpt o)
        {
            var parts = new List<string>();
            // CamelCase skill names are split at each lower-to-upper boundary, so a name like
            // SleightOfHand reads Sleight Of Hand. Example: Persuasion at DC 15 with advantage and
            // a price of 20 gives [Persuasion 15, adv.] [Pay 20] followed by a space.
            if (o.Check.HasValue) { parts.Add(Regex.Replace(o.Check.Value.ToString(), "(?<=[a-z])(?=[A-Z])", " ") + " " + o.Dc + (o.Adv > 0 ? ", adv." : (o.Adv < 0 ? ", disadv." : ""))); }
            if (o.Pay > 0) { parts.Add("Pay " + o.Pay); }
            if (!string.IsNullOrEmpty(o.GivePrefab)) { parts.Add("Give " + o.GiveCount + " " + FefRealmPlus.ItemName(o.GivePrefab)); }
            if (!string.IsNullOrEmpty(o.Moral)) { parts.Add(o.Moral); }   // the good/evil/lawful/chaotic/mercy/cruel side of the option
            return parts.Count > 0 ? "[" + string.Join("] [", parts) + "] " : "";
        }

        static Color MoralColor(string m)
        {
            // Null and unknown tags fall to the default orange.
            switch (m)
            {
                case "Good": case "Mercy": return new Color(0.55f, 0.9f, 0.55f);
                case "Evil": case "Cruel": return new Color(1f, 0.45f, 0.4f);
                case "Lawful": return new Color(0.6f, 0.75f, 1f);
                case "Chaotic": return new Color(1f, 0.6f, 1f);
                case "Greed": return new Color(1f, 0.85f, 0.3f);
                case "Brave": return new Color(1f, 0.7f, 0.35f);
                default: return FefImgui.Orange;
            }
        }

        /// <summary>Draw the current node's options. Called from the realm world's
        /// Draw, so it always sits on top and holds the mouse while open.</summary>
        public static string DrawOptions(FefRealmNpc npc, Player p)
        {
            // Draws nothing for any NPC other than the open one.
            if (npc != Npc) { return null; }
            DNode node;
            // An absent current node falls back to root; without a root nothing is drawn.
            if (!Nodes.TryGetValue(NodeId, out node))
            {
                NodeId = "root";
                if (!Nodes.TryGetValue("root", out node)) { return null; }
            }
            if (s_opt == null)
            {
                s_opt = new GUIStyle(FefImgui.Button) { wordWrap = true, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 10, 6, 6), richText = true };
                s_tag = new GUIStyle(FefImgui.Small) { richText = true };
            }

            // Number keys choose: 1 is the first line, and the line shows it.
            string chose = null;
            int pick = -1;
            Event e = Event.current;
            // Keys 1 to 9 map to option indexes 0 to 8 and the event is consumed, except while a
            // text field is being typed in.
            if (e != null && e.type == EventType.KeyDown && (int)e.keyCode >= (int)KeyCode.Alpha1 && (int)e.keyCode <= (int)KeyCode.Alpha9 && !FefImgui.Typing)
            {
                pick = (int)e.keyCode - (int)KeyCode.Alpha1;
                e.Use();
            }

            int d = Disp();
            // The header shows the disposition word and marks the spine's lead while chapters
            // remain.
            GUILayout.Label(FefLoc.L(Name + " is " + DispWord(d) + (FefTale.SpineAt(Realm)?.LeadName == Name && C != null && C.Current < C.Chapters.Count ? "  -  has work for you" : "")), FefImgui.Small);
            s_scroll = GUILayout.BeginScrollView(s_scroll, GUILayout.MinHeight(150), GUILayout.MaxHeight(330));
            for (int i = 0; i < node.Opts.Count; i++)
            {
                var o = node.Opts[i];
                string tag = TagOf(o);
                string rich = ColorUtility.ToHtmlStringRGB(MoralColor(o.Moral));
                // A click and a number key are handled alike; only the first nine options show
                // numbers, and disabled ones show their reason in grey.
                if (GUILayout.Button((i < 9 ? (i + 1) + ". " : "") + (tag.Length > 0 ? "<color=#" + rich + ">" + FefLoc.L(tag) + "</color>" : "") + FefLoc.L(o.Label) + (o.Disabled ? "  <color=#909090>(" + FefLoc.L(o.Why) + ")</color>" : ""), s_opt, GUILayout.MinHeight(34)) || pick == i)
                {
                    // Ending options with an action or check go through Choose and close 2.5
                    // seconds later so the reply can be read; a plain goodbye closes the NPC at
                    // once.
                    if (o.End)
                    {
                        var res = o.Do != null || o.Check.HasValue ? Choose(o) : null;
                        // __end__ marks a plain goodbye and is turned into null on return.
                        chose = res ?? "__end__";
                        if (res != null) { s_endAfter = Time.realtimeSinceStartup + 2.5f; }
                        else { npc.Close(); }
                        break;
                    }
                    // Pure navigation has no action, check or price, so the node is switched
                    // without Choose and its text becomes the reply.
                    if (o.Next != null && o.Do == null && !o.Check.HasValue && o.Pay == 0)
                    {
                        NodeId = o.Next;
                        chose = Nodes.TryGetValue(o.Next, out var nn) && !string.IsNullOrEmpty(nn.Text) ? nn.Text : null;
                        // Going back to root rebuilds first, and a stock prompt stands in because
                        // root has no text.
                        if (o.Next == "root")
                        {
                            Rebuild();
                            NodeId = "root";
                            chose = chose ?? Q(Pick("Anything else?", "What else?", "Go on."));
                        }
                        s_scroll = Vector2.zero;
                        break;
                    }
                    // Everything else is played out by Choose, which rebuilds and sets the node
                    // itself.
                    chose = Choose(o);
                    s_scroll = Vector2.zero;
                    // One choice per frame: the loop stops at the first hit.
                    break;
                }
            }
            GUILayout.EndScrollView();
            // The delayed close is checked every frame and reset to -1 once it fires.
            if (s_endAfter > 0f && Time.realtimeSinceStartup > s_endAfter) { s_endAfter = -1f; npc.Close(); }
            return chose == "__end__" ? null : chose;
        }

        /// <summary>
        /// Time at which a pending close fires; -1 means none is pending.
        /// </summary>
        static float s_endAfter = -1f;

        /// <summary>The little word hanging over an NPC's head - what they want,
        /// and how they feel towards you.</summary>
        public static string Marker(FefRealmNpc npc)
        {
            try
            {
                // Markers show only while the tale is on, inside a realm instance with a campaign;
                // any exception gives no marker.
                if (!FefTale.On || npc?.Npc == null) { return ""; }
                var inst = FefRealm.InstanceAt(npc.transform.position);
                if (inst == null) { return ""; }
                var c = FefRealmPlus.Campaign;
                if (c == null) { return ""; }
                string name = npc.Npc.Name;
                var sp = FefTale.Current;
                // Markers follow a fixed priority: current-chapter roles, errand, hub report,
                // personal thread, errand answers, news for a favour, then disposition.
                if (sp != null && sp.Realm == inst.Key)
                {
                    int st = FefTale.Stage(inst.Key);
                    // The lead shows a need before the job is taken, and always in a lair.
                    if (sp.LeadName == name && (st == 0 || sp.Lair)) { return "\n<color=#ffd040>[!] " + FefLoc.L(sp.Lair ? "Wants a word before it begins" : "Needs help") + "</color>"; }
                    if (sp.WitnessName == name && st == 1) { return "\n<color=#ffd040>[?] " + FefLoc.L("Saw something") + "</color>"; }
                    if (sp.LeadName == name && FefTale.ItemState(sp.RelicId) == 2) { return "\n<color=#ffd040>[!] " + FefLoc.L("Would want the relic") + "</color>"; }
                }
                // The errand NPC is marked while the chapter's stage is 1.
                if (sp != null && sp.ErrandRealm == inst.Key && sp.ErrandNpc == name && FefTale.Stage(sp.Realm) >= 1 && FefTale.Stage(sp.Realm) < 2)
                {
                    return "\n<color=#ffd040>[?] " + FefLoc.L("Knows the way into " + FefRealmPlus.RealmName(sp.Realm)) + "</color>";
                }
                if (inst.Key == c.Hub && npc.Keeper)
                {
                    // Any finished chapter whose report value is 0 marks the keeper.
                    if (c.Chapters.Where((x, i) => x.Done && FefTale.TI("report:" + i) == 0).Any()) { return "\n<color=#ffd040>[!] " + FefLoc.L("Wants your report") + "</color>"; }
                }
                if (!string.IsNullOrEmpty(FefTale.G(inst.Key, "tl_thr:" + name))) { return "\n<color=#ffd040>[?] " + FefLoc.L("Knows something personal") + "</color>"; }
                Dictionary<string, string> emo;
                // A waiting errand answer is flagged only on the keeper or the first NPC.
                if (FefRealmPlus.Memory.TryGetValue(inst.Key, out emo) && emo.Any(kv => kv.Key.StartsWith("tl_fq:") && kv.Value != "0" && kv.Value.Length > 0))
                {
                    if (npc.Keeper || npc.Index == 0) { return "\n<color=#ffd040>[?] " + FefLoc.L("Someone here can answer an errand") + "</color>"; }
                }
                // State 2 means the favour was answered elsewhere and the giver can now be told.
                if (FefTale.GI(inst.Key, "tl_fv:" + name) == 2) { return "\n<color=#ffd040>[!] " + FefLoc.L("You have news for them") + "</color>"; }
                int d = FefTale.GI(inst.Key, "tl_d:" + name);
                // Neutral standing shows nothing; positive standing is green and negative red.
                return d != 0 ? "\n<color=#" + (d > 0 ? "a0e0a0" : "e0a0a0") + ">" + FefLoc.L(DispWord(d)) + "</color>" : "";
            }
            catch { return ""; }
        }
        // ------------------------------------------------------------------

        static readonly string[] Proverbs = { "A cold hearth makes honest guests.", "The wolf that waits eats twice.", "Never trust a bridge you didn't see built.", "Even the gods count their sheep.", "Salt the meat before the winter, not after." };
        /// <summary>
        /// Tail pools for Say, indexed by the line hash modulo their length, so their order decides
        /// which line gets which tail.
        /// </summary>
        static readonly string[] Morbid = { "Still, we all end up in the ground eventually. Some sooner!", "Lovely day for a funeral, if you ask me.", "If it eats you, at least it'll be quick. Probably." };
        static readonly string[] Scripture = { "As the scrolls say: blessed are the... cheesemakers?", "The gods help those who help... no, wait. Who help the gods. Something like that.", "It is written: thou shalt not... something. Very important." };
    }
}

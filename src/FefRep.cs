using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    // ================================================================
    // The world remembers the party. Faction standings (-3..+3), the
    // Notorious theft record, Fame - and the consequences: better or
    // worse prices, refused trade, a handoff choice at a finished job,
    // townsfolk who watch the chests. All DM-editable.
    // ================================================================
    public static class FefRep
    {
        public const string RepKey = "_rep"; // f:Faction -> standing, notoriety -> n
        public const string Rpc = "FEF_Rep";
        /// <summary>faction name -> standing</summary>
        public static int Standing(string faction) =>
            FefRep.I(FairyRace.FefRealmPlus.Get("_rep", "f:" + FefRep.Clean(faction)));

        public static int Notoriety => FefRep.I(FairyRace.FefRealmPlus.Get("_rep", "notoriety"));

        public static int Crime(string realm) =>
            string.IsNullOrEmpty(realm) ? 0 : FefRep.I(FairyRace.FefRealmPlus.Get(realm, "crime"));

        /// <summary>fame grows from finished chapters, cleared dens and completed faction jobs</summary>
        public static int Fame
        {
            get
            {
                int n = 0;
                foreach (KeyValuePair<string, Dictionary<string, string>> kv in FairyRace.FefRealmPlus.Memory)
                {
                    if (kv.Key.StartsWith("_")) continue;
                    if (kv.Value.TryGetValue("cleared", out string _c) && _c != "0") n++;
                    if (kv.Value.TryGetValue("quest_done", out string _q) && _q != "0") n++; // a faction job closed
                    if (kv.Value.TryGetValue("exposed", out string _e) && _e != "0") n++;    // a lord exposed
                }
                RCampaign c = FairyRace.FefRealmPlus.Campaign;
                if (c != null) n += 2 * c.Chapters.Count(x => x.Done);
                return n;
            }
        }

        public static bool Famous   => Fame >= 6;
        public static bool Notorious => Notoriety >= 3;
        public static string LastCrime = "";
        public static string LastHandoff = "";

        public static string Word(int v) => v >= 3 ? "devoted allies" : v == 2 ? "friends" : v == 1 ? "well disposed"
            : v == 0 ? "neutral" : v == -1 ? "wary" : v == -2 ? "hostile" : "sworn enemies";

        /// <summary>the factions of a place from its own story</summary>
        public static List<string> FactionsIn(Realm r) =>
            (r?.Story?.Factions)?.Where(x => x != null && !string.IsNullOrEmpty(x.N)).Select(x => x.N).ToList() ?? new List<string>();

        /// <summary>regenerate a realm by key from this world's seed</summary>
        public static Realm RealmOf(string key)
        {
            FefRealmBuild.Instance b = FefRealm.Find(key);
            if (b != null) return b.Realm;
            RealmRecord rec = FefRealm.Records.FirstOrDefault(r => r.Key == key);
            try { return rec != null ? FefRealm.Gen(rec) : null; } catch { return null; }
        }

        public static float PriceMul(string realm)
        {
            // recomputing this per item (shop price, caravan haggling, tooltips) regenerates
            // realms over and over.
            // Memoise on everything the answer can depend on, and nothing else.
            if (s_pmFrame == Time.frameCount && s_pmRealm == realm && s_pmSerial == FefRealmPlus.StateSerial
                && s_pmNight == FefNightMarket.TestNight && ReferenceEquals(s_pmCamp, FefRealmPlus.Campaign))
                return s_pm;
            float v = PriceMulCore(realm);
            s_pmFrame = Time.frameCount; s_pmRealm = realm; s_pmSerial = FefRealmPlus.StateSerial;
            s_pmNight = FefNightMarket.TestNight; s_pmCamp = FefRealmPlus.Campaign; s_pm = v;
            return v;
        }

        /// <summary>Realm for hot paths (price multipliers per item, shop pages). The world's realms
        /// are generated from (seed, key) and are immutable - remembering the last one per key does
        /// not forfeit anything, and it stops campaign work regenerating them per shop item.</summary>
        public static Realm RealmOfCached(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            FefRealmBuild.Instance b = FefRealm.Find(key);
            if (b != null) return b.Realm;
            RealmRecord rec = FefRealm.Records.FirstOrDefault(r => r.Key == key);
            if (rec == null) return null;
            if (s_realms.TryGetValue(key, out (string, Realm) hit) && hit.Item1 == rec.Seed) return hit.Item2;
            Realm r = RealmOf(key);
            s_realms[key] = (rec.Seed, r);
            return r;
        }

        static float PriceMulCore(string realm)
        {
            float m = FefDoom.PriceMul(realm);
            if (Famous) m *= 0.90f;
            if (Crime(realm) > 0) m *= 1.25f;
            if (FefDilemma.Fell(realm)) m *= 1.2f; // the reckoning has come home
            if (!string.IsNullOrEmpty(realm) && FefRealmPlus.Has(realm, "restored")) m *= 0.9f; // Wood Elves eat cheaper in their own land
            m *= FefNightMarket.PriceMul(realm); // night markets trade in the dark - shadier, better, more dangerous
            m *= FefCaravan.PriceMul(FefRealm.Find(realm)?.Realm); // caravans move all goods alike
            // meeting a place in its own tongue is respect and a friendlier price
            // (at least half the folk need the language, or the bonus averages out to nothing)
            Realm R = string.IsNullOrEmpty(realm) ? null : RealmOf(realm);
            Player me = Player.m_localPlayer;
            if (R != null && me != null && R.Npcs != null && R.Npcs.Count > 0
                && R.Npcs.Count(n => { string l = FefLanguages.NpcLanguage(n); return l != null && FefLanguages.Knows(me, l); })
                   >= (R.Npcs.Count + 1) / 2)
                m *= 0.95f;
            foreach (string f in FactionsIn(R))
            {
                int s = Standing(f);
                if (s >= 2) m *= 0.90f; else if (s <= -2) m *= 1.20f;
            }
            return m;
        }

        static int s_pmFrame = -1, s_pmSerial;
        static bool s_pmNight;
        static string s_pmRealm;
        static RCampaign s_pmCamp;
        static float s_pm;
        // seed per key: world key spaces could collide between worlds
        readonly static Dictionary<string, (string seed, Realm r)> s_realms =
            new Dictionary<string, (string, Realm)>();

        public static string Status()
        {
            StringBuilder b = new StringBuilder();
            b.Append("Fame ").Append(Fame).Append(Famous ? " (famous)" : "")
                .Append(", notoriety ").Append(Notoriety).Append(Notorious ? " (notorious)" : "").Append('.');
            List<KeyValuePair<string, string>> fs =
                FefRealmPlus.Memory.TryGetValue("_rep", out Dictionary<string, string> rep)
                    ? rep.Where(kv => kv.Key.StartsWith("f:")).ToList() : new List<KeyValuePair<string, string>>();
            if (fs.Count > 0)
                b.Append("\nFactions: ").Append(string.Join("; ",
                    fs.Select(kv => kv.Key.Substring(2) + " " + Word(I(kv.Value)) + " (" + I(kv.Value).ToString("+0;-0;0") + ")")));
            if (Player.m_localPlayer != null)
            {
                FefRealmBuild.Instance here = FefRealm.InstanceAt(Player.m_localPlayer.transform.position);
                if (here != null)
                {
                    List<string> fh = FactionsIn(here.Realm);
                    if (fh.Count > 0) b.Append("\nHere: ").Append(string.Join(", ", fh));
                    if (Crime(here.Key) > 0) b.Append("\nThis place remembers your thefts (").Append(Crime(here.Key)).Append(").");
                }
            }
            return b.ToString();
        }

        public static int I(string s) { int n; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0; }
        public static string Clean(string s) => (s ?? "").Replace("|", "/").Replace(";", ",").Replace("=", ":").Trim();

        /// <summary>server applies a rep change to the shared memory</summary>
        static void On(long sender, string line)
        {
            string[] a = line.Split('|');
            if (a[0] == "handoff")
            {
                FefHandoffWindow.Open(a.Length > 1 ? a[1] : "", a.Length > 2 ? a[2] : "", a.Length > 3 ? I(a[3]) : 0);
                return;
            }
            if (!FefRealmPlus.IsServer) return;
            FefRealmPlus.ServerLoad();
            if (a[0] == "choice" && a.Length > 1) { FefStory.ServerChoice(new[] { a[1] }); return; } // old path - untrusted, server mints its own
            Dictionary<string, string> g = FefRealmPlus.Mem(RepKey);
            switch (a[0])
            {
                case "fac":
                {
                    string k = "f:" + Clean(a[1]);
                    g.TryGetValue(k, out string cur);
                    int v = Mathf.Clamp(I(cur) + I(a[2]), -3, 3);
                    g[k] = v.ToString(CultureInfo.InvariantCulture);
                    FefCampaign.Log("CAMPAIGN", "Standing with " + a[1] + ": " + Word(v));
                    break;
                }
                case "noto":
                    g["notoriety"] = Mathf.Max(0, I(g.TryGetValue("notoriety", out string to) ? to : "0") + I(a[1])).ToString(CultureInfo.InvariantCulture);
                    break;
                case "crime":
                {
                    Dictionary<string, string> d = FefRealmPlus.Mem(a[1]);
                    d["crime"] = Mathf.Max(0, I(d.TryGetValue("crime", out string cr) ? cr : "0") + I(a[2])).ToString(CultureInfo.InvariantCulture);
                    if (I(a[2]) > 0)
                    {
                        g["notoriety"] = (I(g.TryGetValue("notoriety", out string no) ? no : "0") + 1).ToString(CultureInfo.InvariantCulture);
                        FefCampaign.Log("REALM", a.Length > 3 ? a[3] : "A theft is noticed.");
                    }
                    break;
                }
            }
            FefRealmPlus.Dirty();
        }

        public static void Send(string line)
        {
            if (ZRoutedRpc.instance == null || FefRealmPlus.IsServer) { On(ZNet.instance != null ? ZNet.GetUID() : 0L, line); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, line);
        }

        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<string>(Rpc, (s, line) => { try { On(s, line); } catch (Exception e) { Jotunn.Logger.LogWarning("fef rep: " + e.Message); } }); }
            catch (ArgumentException) { }
        }

        public static void Commands()
        {
            FefAdmin.With(FefAdmin.Add("faction", "Faction standing: fef faction (list); DM: fef faction <name> <+n|-n>.", false),
                FefArg.Text, "name", false, FefArg.Text, "change", false).Local = (a) =>
            {
                if (a.Length < 2) { FefAdmin.Out(Status()); return; }
                if (!FefAdmin.IsAdmin()) { FefAdmin.Out("fef: only the DM changes standings."); return; }
                string change = a[a.Length - 1]; string name = string.Join(" ", a.Take(a.Length - 1));
                FefRep.Send("fac|" + FefRep.Clean(name) + "|" + I(change.TrimStart('+')).ToString(CultureInfo.InvariantCulture));
                FefAdmin.Out("Standing with " + name + " changed by " + change + ".");
            };
            FefAdmin.Add("reputation", "Your party's fame, notoriety and faction standings.", false)
                .Local = (a) => FefAdmin.Out(FefRep.Status());
        }

        /// <summary>repeated same-direction choices shift the true axes</summary>
        public static void Drift(string tag)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            string key = "fef_drift_" + tag;
            int n = CD.GetInt(p, key) + 1;
            if (n < 3) { CD.Set(p, key, n.ToString(CultureInfo.InvariantCulture)); p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Your conscience stirs (" + tag + ").")); return; }
            CD.Set(p, key, null);
            string a = FefAlignment.Get(p); if (string.IsNullOrEmpty(a) || a == "U") return;
            int law = FefAlignment.Law(a), good = FefAlignment.Good(a);
            if (tag == "good") good = Mathf.Min(1, good + 1); else if (tag == "evil") good = Mathf.Max(-1, good - 1);
            else if (tag == "lawful") law = Mathf.Min(1, law + 1); else if (tag == "chaotic") law = Mathf.Max(-1, law - 1);
            string na = FefAlignment.FromAxes(law, good);
            if (na != a) FefAlignment.Set(p, na, true);
        }
    }

    // ---- prices remember -------------------------------------------
    [HarmonyLib.HarmonyPatch(typeof(FairyRace.FefShop), "PriceFor")]
    public static class FefRep_Price_Patch
    {
        static void Postfix(int basePrice, bool selling, string realm, ref int __result)
        {
            float m = FefRep.PriceMul(realm);
            if (Mathf.Abs(m - 1f) < 0.001f) return;
            __result = Mathf.Max(1, Mathf.RoundToInt(selling ? __result / m : __result * m));
        }
    }

    // ---- refusals, watchful guards and crimes ----------------------
    [HarmonyLib.HarmonyPatch(typeof(FairyRace.FefShop), "Trades")]
    public static class FefRep_Trades_Patch
    {
        static void Postfix(FefRealmNpc npc, ref bool __result)
        {
            if (!__result || npc == null || npc.Keeper) return;
            FefRealmBuild.Instance here = FefRealm.InstanceAt(npc.transform.position);
            if (here != null && FefRep.Crime(here.Key) >= 3) __result = false; // guards turn their backs
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class FefRep_Theft_Patch
    {
        static float s_last;
        /// <summary>The DC of the last theft check rolled.</summary>
        public static int LastDc;
        /// <summary>Lets the next opening roll at once (the 3 s one-theft window is for dragging items).</summary>
        public static void ResetThrottle() { s_last = -999f; }
        static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            try
            {
                if (hold) return true;
                // only the local player can be caught: any other character (an NPC, a remote
                // player, or null) leaves the container to vanilla Interact.
                Player p = character as Player;
                if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return true;
                if (FairySelfTest.Running && !FefRepTest.Allow) return true; // the self-test drives its own swings; chests are fixtures

                FefRealmBuild.Instance at = FefRealm.InstanceAt(__instance.transform.position);
                if (at == null || !FefRepTest.Lived(at.Realm)) return true;
                Piece piece = __instance.GetComponent<Piece>();
                if (piece != null && piece.GetCreator() != 0) return true; // a player's own stuff

                // townsfolk within 12 m of the chest are the witnesses
                int guards = FefRealmNpc.All.Count(n => n != null && Vector3.Distance(n.transform.position, __instance.transform.position) < 12f);
                if (guards == 0) return true;
                if (Time.time - s_last < 3f) return true; // dragging many items = one theft

                int dc = LastDc = 10 + 2 * guards + at.Realm.Level / 3;
                string how;
                if (FefSkills.Check(p, Skill.SleightOfHand, dc, "Lifting the lid unseen", out how))
                {
                    s_last = Time.time; // only a lid lifted unseen starts the window: a caught hand opened nothing
                    FefRep.LastCrime = "unseen (" + how + ")";
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Nobody notices (" + how + ")."));
                    return true;
                }
                FefRep.LastCrime = "caught (" + how + ")";
                FefRep.Send("crime|" + at.Key + "|1|" + FefRep.Clean(p.GetPlayerName() + " is caught stealing in " + at.Realm.Name + "."));
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Thief! (" + how + ")"));
                foreach (FefRealmNpc gnpc in FefRealmNpc.All
                    .Where(n => n != null && Vector3.Distance(n.transform.position, __instance.transform.position) < 12f).Take(3))
                {
                    try { Chat.instance?.SetNpcText(gnpc.gameObject, Vector3.up * 2.2f, 15f, 5f, "",
                        FefLoc.L(new[] { "Thief!", "Hands off!", "Guards! Guards!", "That's not yours!" }[UnityEngine.Random.Range(0, 4)]), false); } catch { }
                }
                __result = false;
                return false; // skip vanilla Interact so the container really does not open
            }
            catch { return true; }
        }

    }

    /// <summary>test scoping: while the self-test runs only allowed swings count as theft.
    /// Lived tells which sites have townsfolk that watch their chests.</summary>
    public static class FefRepTest
    {
        public static bool Allow;
        public static bool Lived(Realm r) =>
            r != null && r.Site != null && (r.Site.Kind == "village" || r.Site.Kind == "town"
                || r.Site.Kind == "tavern" || r.Site.Kind == "castle");
    }

    // ---- the consequences of being seen doing right ------------------
    /// <summary>A quest freshly claimed on the server offers the player who turned it in a choice
    /// of who gets the prize.</summary>
    [HarmonyLib.HarmonyPatch(typeof(FefRealmPlus), "ServerTurnIn")]
    public static class FefRep_Handoff_Patch
    {
        static void Prefix(string id, out bool __state)
        {
            __state = false;
            try { __state = FairyRace.FefRealmPlus.QuestList.FirstOrDefault(x => x.Id == id)?.Status != "claimed"; } catch { }
        }

        static void Postfix(long sender, string id, bool __state)
        {
            try
            {
                if (!__state) return;
                RQuest q = FairyRace.FefRealmPlus.QuestList.FirstOrDefault(x => x.Id == id);
                if (q == null || q.Status != "claimed") return;
                string line = "handoff|" + FefRep.Clean(q.Title) + "|" + q.Giver + "|" + q.Reward;
                // the window belongs to the peer that turned the quest in: open it here only when
                // that peer is us, otherwise send it back to the sender.
                if (ZRoutedRpc.instance == null || (ZNet.instance != null && sender == ZNet.GetUID()))
                    FefHandoffWindow.Open(q.Title, q.Giver, q.Reward);
                else ZRoutedRpc.instance.InvokeRoutedRPC(sender, FefRep.Rpc, line);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("fef handoff: " + e.Message); }
        }
    }

    /// <summary>Who gets the prize? - hand it to one patron (they remember), to the other
    /// (same word, reversed), or sell it quietly to the highest bidder (coin, notoriety)</summary>
    public class FefHandoffWindow : MonoBehaviour
    {
        private static FefHandoffWindow s_inst;
        public static bool Visible;
        public static List<string> Options = new List<string>();
        public static string Title = "", Realm = "";
        public static int Reward;
        private Rect m_rect = new Rect(0, 0, 520, 260);

        public static void Open(string title, string realm, int reward)
        {
            Options = FefRep.FactionsIn(FefRep.RealmOf(realm)).Take(2).ToList();
            Title = title; Realm = realm; Reward = reward;
            FefRep.LastHandoff = title + ": " + string.Join(" / ", Options);
            if (FairySelfTest.Running) return; // the test logs it; a modal window must never steal its process
            if (s_inst == null) { GameObject o = new GameObject("FEF_Handoff"); UnityEngine.Object.DontDestroyOnLoad(o); s_inst = o.AddComponent<FefHandoffWindow>(); }
            if (!Visible) { try { Jotunn.Managers.GUIManager.BlockInput(true); } catch { } }
            Visible = true;
        }

        static void Close()
        {
            if (!Visible) return;
            Visible = false;
            try { Jotunn.Managers.GUIManager.BlockInput(false); } catch { }
        }

        /// <summary>choose a patron by index, or -1 to sell</summary>
        public static string Choose(int which)
        {
            Player p = Player.m_localPlayer;
            string msg;
            if (which >= 0 && which < Options.Count)
            {
                string f = Options[which];
                FefRep.Send("fac|" + FefRep.Clean(f) + "|1");
                if (Options.Count > 1) FefRep.Send("fac|" + FefRep.Clean(Options[1 - which]) + "|-1");
                msg = "You hand the prize to " + f + ". They won't forget it.";
            }
            else
            {
                FefRep.Send("noto|1");
                GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                if (coins != null && p != null && Reward > 0) p.GetInventory().AddItem(coins, Reward);
                msg = "You sell it to the highest bidder: " + Reward + " more coins, and a reputation.";
            }
            FefCampaign.Log("CAMPAIGN", (p != null ? p.GetPlayerName() : "The party") + " - " + Title + ": " + msg);
            Close();
            return msg;
        }

        void Update() { if (Visible && (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape))) Close(); }

        void OnGUI()
        {
            if (!Visible) return;
            FefImgui.Ensure(); Matrix4x4 prev = FefImgui.Begin();
            m_rect.x = FefImgui.W / 2f - m_rect.width / 2f; m_rect.y = FefImgui.H / 2f - m_rect.height / 2f;
            m_rect = GUI.Window(1178945096, m_rect, Draw, "", FefImgui.Panel);
            FefImgui.End(prev);
        }

        void Draw(int id)
        {
            GUILayout.Label(FefLoc.L("Who gets the prize?"), FefImgui.Title);
            GUILayout.Label(FefLoc.L("The job is done: " + Title + ". Word of who you favour will travel."), FefImgui.Body);
            for (int i = 0; i < Options.Count; i++)
            {
                int k = i;
                string f = Options[i];
                if (GUILayout.Button(FefLoc.L("Give it to " + f + " (" + FefRep.Word(FefRep.Standing(f)) + ")"), FefImgui.Button, GUILayout.Height(34)))
                { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L(Choose(k))); return; }
            }
            if (GUILayout.Button(FefLoc.L("Sell it to the highest bidder (+" + Reward + " coins, notoriety)"), FefImgui.Button, GUILayout.Height(34)))
            { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L(Choose(-1))); return; }
            if (GUILayout.Button(FefLoc.L("Just keep the reward"), FefImgui.Button, GUILayout.Height(30))) Close();
        }
    }
}

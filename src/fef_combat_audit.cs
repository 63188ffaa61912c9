using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // ----- what the fight's books must show, checked against what each body
    // actually did. The fight runs for real; this only watches. Every number the
    // audit reads is gameplay the test cannot otherwise see: how far a turn's
    // walking really went, how many swings a turn really carried, how many times
    // a body got a turn or used its reaction, and whether anything happened on a
    // turn that was nobody's.
    //
    // Nothing here changes the fight. It records; the test reports. So the same
    // code runs for the player, an ally and an enemy, and a failure names which
    // body and which round broke a rule.
    public static class FefCombatAudit
    {
        // how far a body may really travel beyond its books before that counts as
        // walking twice: the navmesh grid and an arrival just inside a short
        // stripe are each a few feet
        public const float SlackFt = 3f;
        /// <summary>
        /// The violation list, the turn lines and the closed turns each keep only the newest 200
        /// entries; older ones are dropped from the front.
        /// </summary>
        const int Cap = 200;
        // the fight's running phase
        const int RunPhase = 2;

        public class Turn
        {
            public string Key, Name, Kind, DoneWhy;
            public int Round, TurnId;
            public bool HaveBudget, Dashed, Closed;
            public float StartSpeed, DashFt, GrantFt, FreshFt, PrevSpeed, CarriedFt;
            public int StartAttacks, GrantActions, GrantBonus, FreshGrants,
                FreshUsed, Swings, Saves, BonusSwings;
            public float Started;
            public Vector3 StartPos, EndPos;
            public bool HavePos;
            public Character Char;
            public FefBudget Bud;
            public float UsedFt, AllowedFt;
            public int MaxSwings;
            public bool Monk;
        }

        public static readonly List<string> Violations = new List<string>();
        public static readonly List<string> TurnLines = new List<string>();
        public static readonly List<Turn> Done = new List<Turn>();
        public static readonly Dictionary<string, int> TurnCount =
            new Dictionary<string, int>();
        public static int Turns;
        public static int Reactions;
        public static Turn CurrentTurn => s_cur;

        /// <summary>
        /// Clears every record for a new test. The death-save counter is taken as it stands now, so
        /// a later save counts as turn-driven only if that counter moves after this point.
        /// </summary>
        public static void Reset()
        {
            Violations.Clear();
            TurnLines.Clear();
            Done.Clear();
            TurnCount.Clear();
            s_saves.Clear();
            s_otherReacts.Clear();
            OtherReactions = 0;
            Turns = 0;
            Reactions = 0;
            s_cur = null;
            s_reactGrants = 0;
            s_earlyTurn = -1;
            s_earlySwings = 0;
            s_earlyKey = "";
            s_lastTurnSaves = FifthEdDowned.TurnSaves;
        }

        // a one-line report of what was checked and what broke
        public static string Summary()
        {
            int players = Done.Count(t => t.Kind == "player");
            int allies = Done.Count(t => t.Kind == "ally");
            int enemies = Done.Count(t => t.Kind == "enemy");
            string s = Turns + " turn(s) audited (" + players + " player, " + allies
                + " ally, " + enemies + " enemy closed), "
                + Violations.Count + " violation(s)";
            // Only the first five violations are spelled out, which keeps the line short; the
            // count still covers all of them.
            if (Violations.Count > 0)
                s += ": " + string.Join(" | ", Violations.Take(5));
            return s;
        }

        static string F0(float f) =>
            f.ToString("0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Appends a line and trims the oldest entries once the list passes Cap. With 201 entries,
        /// one is removed from the front.
        /// </summary>
        static void Add(List<string> list, string line)
        {
            list.Add(line);
            if (list.Count > Cap)
                list.RemoveRange(0, list.Count - Cap);
        }

        /// <summary>
        /// A violation with no open turn falls back to the fight's current round and shows the name
        /// as "?".
        /// </summary>
        static void Violation(Turn t, string what) =>
            Violation("R" + (t != null ? t.Round : FefCombat.Round) + " "
                + (t != null ? t.Name : "?") + ": " + what);

        static void Violation(string line)
        {
            Add(Violations, line);
            Jotunn.Logger.LogWarning("fef combat audit: " + line);
        }

        // ----- identity of a body --------------------------------------

        public static string KeyOf(Character c)
        {
            if (c == null) return "";
            Player p = c as Player;
            return p != null ? "p:" + FefCombat.Clean(p.GetPlayerName())
                : "c:" + c.GetZDOID();
        }

        static Character Resolve(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // A player key resolves only to the local player. Remote players resolve to null, so
            // their turns are recorded without a budget.
            if (key.StartsWith("p:"))
            {
                Player me = Player.m_localPlayer;
                return me != null && KeyOf(me) == key ? me : null;
            }
            ZDOID id;
            if (!FefFreeze.TryId(key.Substring(2), out id) || ZNetScene.instance == null)
                return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        static float SpeedOf(Character c)
        {
            Player p = c as Player;
            if (p != null) return FefSpeeds.PlayerFeet(p, out _);
            FefHireling h = c.GetComponent<FefHireling>();
            // A brawler hireling is timed as a creature, not a companion.
            if (h != null && !h.IsBrawler) return FefSpeeds.CompanionFeet(h, out _);
            return FefSpeeds.CreatureFeet(c, out _);
        }

        // ----- the turns -----------------------------------------------

        static Turn s_cur;
        static int s_grantSeen;
        static int s_reactGrants;

        /// <summary>
        /// Closes the turn still open, then opens the record for whoever the fight now names as
        /// current. It never throws; any error is rate-limited into the log.
        /// </summary>
        public static void TurnStart()
        {
            try
            {
                if (s_cur != null)
                    Close(s_cur.DoneWhy ?? "the next turn began");

                FefCombat.Entry e = FefCombat.Current;
                if (e == null) return;
                Turns++;
                int n;
                // Counts turns per body, so a body that got two turns in one round shows up in
                // TurnCount.
                TurnCount[e.Key] = TurnCount.TryGetValue(e.Key, out n) ? n + 1 : 1;
                s_cur = new Turn
                {
                    Key = e.Key,
                    Name = e.Name,
                    Kind = e.IsPlayer ? "player" : (e.Ally ? "ally" : "enemy"),
                    Round = FefCombat.Round,
                    TurnId = FefCombat.TurnId,
                    Started = Time.time
                };
                // Grants issued before this turn began must not be credited to it, so the serial
                // seen so far is taken as the baseline.
                s_grantSeen = FefCombat.GrantSerial;

                // swings it made in the instant its turn began, before this
                // turn's audit existed, are counted now
                if (s_earlyTurn == FefCombat.TurnId && s_earlyKey == e.Key)
                    s_cur.Swings += s_earlySwings;
                // Early swings are handed over once and then forgotten, even if they belonged to a
                // different turn or body.
                s_earlyTurn = -1;
                s_earlySwings = 0;
                s_earlyKey = "";

                if (e.Gone)
                    Violation(s_cur, "got a turn although it is out of the fight");
                if (e.Surprised && FefCombat.Round <= 1)
                    Violation(s_cur,
                        "is surprised but got a turn in round 1");

                // the local body's own turn gives back its one reaction
                if (FefCombat.MyTurn)
                {
                    Reactions = 0;
                    s_reactGrants = 0;
                }

                // its own one-per-round allowance returns at the start of its turn
                s_otherReacts.Remove(e.Key);

                if (FefCombat.IsServer && FefCombat.SkipPending(e.Key))
                    Violation(s_cur, "got a turn the DM skipped (fef combat skip)");
            }
            catch (Exception ex) { Warn("turn start: " + ex.Message); }
        }

        // the turn's ownership just left its owner; the next TurnStart closes it
        public static void TurnDone(Character c, string why)
        {
            try
            {
                // Only the first reason given for the current body is kept; later calls and calls
                // for other bodies are ignored.
                if (s_cur == null || c == null || s_cur.DoneWhy != null) return;
                if (KeyOf(c) == s_cur.Key)
                    s_cur.DoneWhy = string.IsNullOrEmpty(why) ? "done" : why;
            }
            catch (Exception ex) { Warn("turn done: " + ex.Message); }
        }

        static void Warn(string m)
        {
            // Allows at most one warning every five seconds, so an error that repeats each tick
            // does not flood the log.
            if (Time.time < s_warnAt) return;
            s_warnAt = Time.time + 5f;
            Jotunn.Logger.LogWarning("fef combat audit: " + m);
        }

        static float s_warnAt;

        /// <summary>
        /// Called every client tick. It ends the open turn when the fight stops, picks up new DM
        /// grants, tracks the body's position, and watches its budget being replaced or dashing.
        /// </summary>
        public static void Sample()
        {
            try
            {
                if (!FefCombat.Active)
                {
                    if (s_cur != null) Close("the fight ended");
                    s_wasActive = false;
                    return;
                }
                // Entering a fight resets the local reaction count, because no turn of its own has
                // started yet.
                if (!s_wasActive)
                {
                    s_wasActive = true;
                    Reactions = 0;
                    s_reactGrants = 0;
                }

                Turn cur = s_cur;
                // Samples only while the fight is running and the open record still matches the
                // fight's turn. A stale record is left for TurnStart to close.
                if (cur == null || FefCombat.Phase != RunPhase ||
                    cur.TurnId != FefCombat.TurnId) return;

                if (FefCombat.GrantSerial != s_grantSeen)
                {
                    s_grantSeen = FefCombat.GrantSerial;
                    NoteGrant(cur, FefCombat.Grant);
                }

                Character c = cur.Char;
                // The body is looked up once and then cached for the rest of the turn.
                if (c == null) { c = Resolve(cur.Key); cur.Char = c; }
                if (c == null) return;

                if (!cur.HavePos)
                {
                    cur.StartPos = c.transform.position;
                    cur.HavePos = true;
                }
                cur.EndPos = c.transform.position;

                FefBudget b = FefTurnBudget.Of(c);
                if (b == null) return;

                // The first budget seen fixes the turn's starting speed and attack count. A player
                // always starts with one swing per action, and any other body with at least one.
                if (cur.Bud == null)
                {
                    cur.Bud = b;
                    cur.HaveBudget = true;
                    cur.StartSpeed = b.SpeedFt;
                    cur.StartAttacks = c is Player ? 1 : Mathf.Max(1, b.AttacksMax);
                    Player p = c as Player;
                    if (p != null)
                        try { cur.Monk = PlayerClass.Get(p) == "Monk"; }
                        catch { }
                }
                else if (!ReferenceEquals(b, cur.Bud))
                {
                    // replaced mid-turn: allowed once for each fresh DM grant
                    cur.CarriedFt += cur.Bud.UsedFt;
                    // Movement spent and speed granted by the replaced budget are carried forward,
                    // so Close can add the totals across every budget the turn used.
                    cur.PrevSpeed += cur.Bud.SpeedFt;
                    cur.FreshFt += b.SpeedFt;
                    if (cur.FreshUsed < cur.FreshGrants) cur.FreshUsed++;
                    else Violation(cur, "its turn budget was replaced mid-turn "
                        + "without a DM grant (" + b + ")");
                    cur.Bud = b;
                }

                if (b.Dashed && !cur.Dashed)
                {
                    cur.Dashed = true;
                    // judged against the faster of where it stood and what it became
                    cur.DashFt = Mathf.Max(cur.StartSpeed, SpeedOf(c));
                }
            }
            catch (Exception ex) { Warn("sample: " + ex.Message); }
        }

        /// <summary>
        /// A grant arrives as "kind" or "kind:value". A move grant with no number, or with a number
        /// that does not parse, still adds 30 ft. Unknown kinds are ignored.
        /// </summary>
        static void NoteGrant(Turn t, string grant)
        {
            if (string.IsNullOrEmpty(grant)) return;
            string[] f = grant.Split(':');
            switch (f[0])
            {
                case "move":
                    float ft = 30f;
                    // If TryParse fails it sets ft to 0, so a malformed number adds nothing,
                    // unlike a missing one.
                    if (f.Length > 1) float.TryParse(f[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out ft);
                    t.GrantFt += ft;
                    break;
                case "action": t.GrantActions++; break;
                case "bonus": t.GrantBonus++; break;
                case "fresh": t.FreshGrants++; break;
                case "reaction":
                    // A reaction grant raises the local allowance only while it is the local
                    // body's turn.
                    if (FefCombat.MyTurn) s_reactGrants++;
                    break;
            }
        }

        static bool s_wasActive;

        /// <summary>
        /// Finishes a turn exactly once. It totals movement and swing limits, records any
        /// violations, and stores the report line.
        /// </summary>
        static void Close(string why)
        {
            Turn t = s_cur;
            // The open record is cleared before anything is checked, so a throw further down
            // cannot leave a turn open twice.
            s_cur = null;
            if (t == null || t.Closed) return;
            t.Closed = true;
            if (t.DoneWhy == null) t.DoneWhy = why;

            t.UsedFt = t.CarriedFt + (t.Bud != null ? t.Bud.UsedFt : 0f);
            // Example: 30 ft of speed with Dash at 30, plus a 10 ft grant, allows 70 ft; with
            // SlackFt, up to 73 ft passes.
            t.AllowedFt = t.StartSpeed +
                (t.Dashed ? t.DashFt : 0f) + t.GrantFt + t.FreshFt;
            // a player swings once per action, a monk twice; each fresh grant is
            // another such action, each granted action one more swing, and a
            // monk's granted bonus action one more. Anyone else swings its
            // attacks once per action, plus the bonus swings it was allowed
            t.MaxSwings = t.Kind == "player"
                ? (t.Monk ? 2 : 1) * (1 + t.FreshGrants) + t.GrantActions
                  + (t.Monk ? t.GrantBonus : 0)
                : t.StartAttacks * (1 + t.GrantActions) + t.BonusSwings;

            // Turns with no budget, such as remote players' turns, are reported but never judged.
            if (t.HaveBudget)
            {
                if (t.UsedFt > t.AllowedFt + SlackFt)
                    Violation(t, "moved " + F0(t.UsedFt) + " ft, but its speed"
                        + (t.Dashed ? " with Dash" : "")
                        + (t.GrantFt > 0f ? " and the DM's grant" : "")
                        + " allows " + F0(t.AllowedFt) + " ft");
                float budgetTotal = t.PrevSpeed + (t.Bud != null ? t.Bud.SpeedFt : 0f);
                // Half a foot of tolerance absorbs rounding in the budgets' speeds.
                if (budgetTotal > t.AllowedFt + 0.5f)
                    Violation(t, "its budget speed grew to " + F0(budgetTotal)
                        + " ft (allowed " + F0(t.AllowedFt) + " ft: speed "
                        + F0(t.StartSpeed)
                        + (t.Dashed ? ", Dash " + F0(t.DashFt) : "") + ")");
                if (t.Swings > t.MaxSwings)
                    Violation(t, "made " + t.Swings + " swings, but "
                        + (t.Kind == "player"
                            ? "a player's Attack action" + (t.Monk ? " and Martial Arts" : "")
                            : "its Multiattack / Extra Attack")
                        + " allows " + t.MaxSwings);
            }

            // Straight-line distance on the ground plane only, for the report line; climbing or
            // falling does not add to it.
            float ran = t.HavePos
                ? FefSpeeds.MToFt(Vector3.Distance(
                    new Vector3(t.StartPos.x, 0f, t.StartPos.z),
                    new Vector3(t.EndPos.x, 0f, t.EndPos.z)))
                : 0f;

            string line = "R" + t.Round + " " + t.Kind + " " + t.Name + ": "
                + (t.HaveBudget
                    ? "start " + F0(t.StartSpeed) + " ft"
                        + (t.Kind != "player"
                            ? ", " + t.StartAttacks + " attack(s)" : "")
                        + "; moved " + F0(t.UsedFt) + "/" + F0(t.AllowedFt)
                        + " ft" + (t.Dashed ? " (Dash)" : "")
                        + ", straight-line " + F0(ran) + " ft; swings "
                        + t.Swings + "/" + t.MaxSwings
                    : "not run here (swings seen " + t.Swings + ")")
                + (t.Saves > 0
                    ? "; death saves " + t.Saves : "")
                + (t.GrantFt > 0f || t.GrantActions > 0 || t.GrantBonus > 0
                    || t.FreshGrants > 0 ? "; DM grants" : "")
                + " - " + t.DoneWhy + " after " + (Time.time - t.Started).ToString("0.0",
                    CultureInfo.InvariantCulture) + " s";
            Add(TurnLines, line);
            Done.Add(t);
            if (Done.Count > Cap) Done.RemoveRange(0, Done.Count - Cap);
        }

        // ----- swings and the turns they happen on ----------------------

        // one more swing allowed to the body whose turn is open
        public static void AllowBonusSwing(Character c)
        {
            // The bonus swing is credited only to the body whose audit is open on the fight's
            // current turn.
            if (s_cur != null && c != null && s_cur.Key == KeyOf(c)
                && s_cur.TurnId == FefCombat.TurnId)
                s_cur.BonusSwings++;
        }

        // a swing that really started, counted on the turn it happened in
        public static void OnSwing(Humanoid h)
        {
            // Counts a swing only from a body in this fight's area that is listed in the order and
            // not out, while the fight is running.
            if (h == null || !FefCombat.Active || FefCombat.Phase != RunPhase)
                return;
            // only the bodies of this fight count
            if (!FefCombat.InFight(h.transform.position)) return;
            string key = KeyOf(h);
            FefCombat.Entry en = FefCombat.Order.FirstOrDefault(x => x.Key == key && !x.Gone);
            if (en == null) return;

            FefCombat.Entry cur = FefCombat.Current;
            if (en.Surprised && FefCombat.Round <= 1)
                Violation("R" + FefCombat.Round + " " + en.Name
                    + ": is surprised but started an attack in round 1");
            // A swing on the body's own turn is counted; a swing on anyone else's turn is a
            // violation.
            if (cur != null && cur.Key == key)
            {
                if (s_cur != null && s_cur.Key == key
                    && s_cur.TurnId == FefCombat.TurnId) s_cur.Swings++;
                else
                {
                    // the swing began before this turn's audit opened: hold it
                    // until the audit opens, then add it
                    if (s_earlyTurn != FefCombat.TurnId || s_earlyKey != key)
                    { s_earlyTurn = FefCombat.TurnId; s_earlyKey = key; s_earlySwings = 0; }
                    s_earlySwings++;
                }
                return;
            }

            bool held = false;
            try { held = FefFreeze.IsHeld(h); } catch { }
            Violation("R" + FefCombat.Round + " " + en.Name
                + ": started an attack on " + (cur != null ? cur.Name + "'s" : "nobody's")
                + " turn" + (FefCombat.Paused ? " (paused)" : "") + " - held " + held);
        }

        // ----- death saves -------------------------------------------

        static int s_earlyTurn = -1;
        static int s_earlySwings;
        static string s_earlyKey = "";
        static readonly Dictionary<string, int> s_saves =
            new Dictionary<string, int>();

        static void CountSave(string key, string name)
        {
            // Keyed by body and turn, so a second save from the same body within one turn counts
            // as 2.
            string k = key + "@" + FefCombat.TurnId;
            int prev; int n = (s_saves.TryGetValue(k, out prev) ? prev : 0) + 1;
            // The whole table is cleared past 500 keys; a count begun just before the clear starts
            // again from one.
            if (s_saves.Count > 500) s_saves.Clear();
            s_saves[k] = n;
            if (s_cur != null && s_cur.Key == key) s_cur.Saves++;
            if (n > 1)
                Violation("R" + FefCombat.Round + " " + name + ": " + n
                    + " death saves in one turn");
        }

        // a death save the local player rolled: in a turn-based fight it must
        // come from the turn count, on their own turn, once per turn
        public static void OnPlayerSave(FifthEdDowned d)
        {
            if (d == null || !d.Downed || d.Stable) return;
            Player me = d.GetComponent<Player>();
            if (me == null || me != Player.m_localPlayer) return;
            // The turn counter must have moved since the last save. If it did not, the save came
            // from the timer, not from a turn.
            bool turned = FifthEdDowned.TurnSaves != s_lastTurnSaves;
            s_lastTurnSaves = FifthEdDowned.TurnSaves;
            // The counter is refreshed before this check, so saves taken outside a turn fight
            // still keep the baseline current.
            if (!FifthEdDowned.InTurnFight(me)) return;
            if (!turned)
                Violation("R" + FefCombat.Round + " " + me.GetPlayerName()
                    + ": a timed death save during a turn-based fight");
            if (!FefCombat.MyTurn)
                Violation("R" + FefCombat.Round + " " + me.GetPlayerName()
                    + ": a death save off their own turn");
            CountSave(KeyOf(me), me.GetPlayerName());
        }

        // an ally's death save: on its own turn, once per turn
        public static void OnAllySave(FefHireling h)
        {
            // Only an ally that is down, not yet stable, in a turn fight and in the turn order is
            // checked.
            if (h == null || h.Hum == null || !h.Downed || h.DeathStable) return;
            if (!FefCombat.Active || !FefRoundHeal.InTbFight(h.Hum)
                || !FefCombat.IsAllyInOrder(h.Hum)) return;
            if (!FefCombat.IsCurrent(h.Id))
                Violation("R" + FefCombat.Round + " " + h.Name
                    + ": a death save off its own turn");
            CountSave("c:" + h.Id, h.Name);
        }

        // ----- reactions -------------------------------------------------

        // a reaction another body spent: one per round, never on its own turn
        public static int OtherReactions;
        static readonly Dictionary<string, int> s_otherReacts =
            new Dictionary<string, int>();

        public static void OnOtherReaction(Character c, string what)
        {
            if (c == null || !FefCombat.Active || FefCombat.Phase != RunPhase)
                return;
            string k = KeyOf(c);
            string name = FefCombatPlus.Nm(c);
            OtherReactions++;
            int prev; int n = (s_otherReacts.TryGetValue(k, out prev) ? prev : 0) + 1;
            s_otherReacts[k] = n;
            // A second reaction before the body's next turn breaks the one-per-round rule.
            if (n > 1)
                Violation("R" + FefCombat.Round + " " + name + ": " + n
                    + " reactions since the start of its last turn (" + what
                    + ") - one per round");
            if (FefCombat.IsCurrent(c.GetZDOID()))
                Violation("R" + FefCombat.Round + " " + name
                    + ": a reaction (" + what + ") on its own turn");
        }

        // a reaction the local combatant spent: one per round, plus any the DM
        // granted
        public static void OnReaction(string name)
        {
            if (!FefCombat.Active || !FefCombat.IAmCombatant) return;
            Reactions++;
            // One reaction is always allowed, plus one for each reaction the DM granted during the
            // local turn.
            if (Reactions > 1 + s_reactGrants)
            {
                Player me = Player.m_localPlayer;
                Violation("R" + FefCombat.Round + " "
                    + (me != null ? me.GetPlayerName() : "you") + ": "
                    + Reactions + " reactions since the start of their last turn ("
                    + name + ") - one per round");
            }
        }

        static int s_lastTurnSaves;
    }

    // ----- the clock ----------------------------------------------------

    [HarmonyPatch(typeof(FefCombat), nameof(FefCombat.ClientTick))]
    public static class FefCombatAudit_Tick_Patch
    {
        static void Postfix() => FefCombatAudit.Sample();
    }

    // ----- swings ---------------------------------------------------------

    // Humanoid.StartAttack is every body's swing. It returns false when the
    // swing did not really start, so only a true result counts.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class FefCombatAudit_Swing_Patch
    {
        // LAST postfix, so a swing another mod's postfix trimmed is not counted
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Humanoid __instance, bool __result)
        {
            if (!__result || !FefCombat.Active) return;
            try { FefCombatAudit.OnSwing(__instance); }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("fef combat audit swing: " + ex.Message);
            }
        }
    }

    // ----- death saves ----------------------------------------------------

    // a player's death save, checked before it is applied
    [HarmonyPatch(typeof(FifthEdDowned), nameof(FifthEdDowned.ApplySave))]
    public static class FefCombatAudit_PlayerSave_Patch
    {
        /// <summary>
        /// Runs as a prefix so the turn-save counter is compared before the save is applied.
        /// </summary>
        static void Prefix(FifthEdDowned __instance)
        {
            try { FefCombatAudit.OnPlayerSave(__instance); }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("fef combat audit save: " + ex.Message);
            }
        }
    }

    // an ally's death save, checked before it is rolled
    [HarmonyPatch(typeof(FefHireling), nameof(FefHireling.RollDeathSave))]
    public static class FefCombatAudit_AllySave_Patch
    {
        static void Prefix(FefHireling __instance)
        {
            try { FefCombatAudit.OnAllySave(__instance); }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("fef combat audit ally save: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(FefReactions), nameof(FefReactions.Spend))]
    public static class FefCombatAudit_Reaction_Patch
    {
        static void Postfix(string name)
        {
            try { FefCombatAudit.OnReaction(name); }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("fef combat audit reaction: " + ex.Message);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Party cards over the server.
    ///
    /// Each player packs their own card and sends it to everyone through a
    /// routed RPC; whoever is in the same party keeps the latest card per
    /// name and shows it while it is fresh.</summary>
    public static class FefPartyFar
    {
        public const string Rpc = "FEF_PartyCard";   // packed card
        /// <summary>
        /// Names are matched ignoring case, so Bob and bob share one card.
        /// </summary>
        static readonly Dictionary<string, Far> s_far =
            new Dictionary<string, Far>(StringComparer.OrdinalIgnoreCase);

        public class Far { public FefPartyWindow.Card Card; public Vector3 Pos; public float At; public string Party; }

        static float s_next;
        static string s_lastKey;
        static float s_keepAlive;

        /// <summary>Once. Does nothing while there is no routed RPC instance.</summary>
        public static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // The sender is not used; Receive filters by party and by name.
                ZRoutedRpc.instance.Register<string, string>(Rpc, (sender, party, packed) => Receive(party, packed));
            }
            catch (ArgumentException) { }   // already registered on this instance
        }

        /// <summary>How far off a card is, in metres. The configured distance
        /// when set; otherwise derived from the near simulation distance plus
        /// half a step.</summary>
        public static float Range()
        {
            // A value of zero, a negative value or an unbound setting means the range comes from
            // the simulation distance.
            float mine = FefPartyWindow.MaxDistance != null ? FefPartyWindow.MaxDistance.Value : 0f;
            if (mine > 0f) return mine;
            float sim = 2f;
            // Any failure keeps the default of 2.
            try { if (ZNet.instance != null) sim = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance; }
            catch { }
            // A simulation distance of 2 gives 3 × 2.5 × 64 = 480 m. Values under 1 count as 1,
            // which gives 288 m.
            return 3f * (Mathf.Max(1f, sim) + 0.5f) * 64f;
        }

        /// <summary>The cards fresh enough to believe, this party's only. The
        /// name is the key, so a rejoin is one card again.</summary>
        public static IEnumerable<Far> Fresh(string party)
        {
            // Returns a copied list, so a Receive during iteration cannot change what callers
            // walk. Cards from other parties stay stored but are skipped here.
            return s_far.Values.Where(f => f.Party == party && Time.time - f.At < 5f).ToList();
        }

        /// <summary>Sent only when something a viewer can see has changed, with
        /// a keep-alive so a card whose subject is standing still does not age
        /// out. At most once a second.</summary>
        public static void Tick(Player me)
        {
            if (me == null || Time.time < s_next) return;
            s_next = Time.time + 1f;
            string party = FefParty.PartyOf(me);
            if (party == null) return;
            FefPartyWindow.Card c = FefPartyWindow.Read(me, me);
            Vector3 p = me.transform.position;
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps a comma-decimal locale from breaking the parse at the other
            // end. One decimal is kept, so 12.34 is sent as 12.3.
            Func<float, string> F = v => v.ToString("0.#", inv);
            // Field order must match Receive: 13 stat fields, then x, y and z, make the 16 it
            // requires.
            string stats = string.Join("\x1F", c.Name, F(c.Hp), F(c.HpMax), F(c.Sta), F(c.StaMax),
                F(c.Eitr), F(c.EitrMax), c.Ac.ToString(inv), c.Exh.ToString(inv), c.Downed.ToString(inv),
                c.Insp ? "1" : "0", c.LevelClass ?? "", c.Conds ?? "");
            string packed = stats + "\x1F" + F(p.x) + "\x1F" + F(p.y) + "\x1F" + F(p.z);
            // Coarse enough to stop at rest, fine enough to notice a real move.
            string key = party + "\x1E" + stats + "\x1F"
                + Mathf.RoundToInt(p.x) + "\x1F" + Mathf.RoundToInt(p.y) + "\x1F" + Mathf.RoundToInt(p.z);
            // The 4 s keep-alive, with the 1 s tick, resends a still card before its 5 s freshness
            // runs out.
            if (key == s_lastKey && Time.time < s_keepAlive) return;
            s_lastKey = key;
            s_keepAlive = Time.time + 4f;
            if (ZRoutedRpc.instance == null) { Receive(party, packed); return; }
            // Target 0 sends to every peer, and the party is checked on arrival.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, party, packed);
        }

        static void Receive(string party, string packed)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || party != FefParty.PartyOf(me)) return;
                string[] f = (packed ?? "").Split('\x1F');
                // Short packets are dropped, and so is your own card coming back.
                if (f.Length < 16 || f[0] == me.GetPlayerName()) return;
                var inv = CultureInfo.InvariantCulture;
                // Numbers that fail to parse become -1 for floats and 0 for ints.
                Func<string, float> Fl = v => { float x; return float.TryParse(v, NumberStyles.Float, inv, out x) ? x : -1f; };
                Func<string, int> In = v => { int x; return int.TryParse(v, NumberStyles.Integer, inv, out x) ? x : 0; };
                // HpMax is never below 1, even when its field is missing or bad.
                var c = new FefPartyWindow.Card
                {
                    Name = f[0], Hp = Fl(f[1]), HpMax = Mathf.Max(1f, Fl(f[2])),
                    Sta = Fl(f[3]), StaMax = Fl(f[4]), Eitr = Fl(f[5]), EitrMax = Fl(f[6]),
                    Ac = In(f[7]), Exh = In(f[8]), Downed = In(f[9]), Insp = f[10] == "1",
                    LevelClass = f[11], Conds = f[12],
                };
                // The newest card replaces the last one for that name and is stamped with the time
                // it arrived.
                s_far[f[0]] = new Far { Card = c, Pos = new Vector3(Fl(f[13]), Fl(f[14]), Fl(f[15])), At = Time.time, Party = party };
            }
            catch { }
        }

        /// <summary>On joining or leaving, so a card from the old party cannot
        /// ride into the new one inside the staleness window.</summary>
        public static void Clear()
        {
            s_far.Clear();
        }
    }
}

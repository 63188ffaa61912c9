/*
 * Classifies a container by whether taking from it is free, belongs to someone with nobody
 * watching, or is stealing in front of witnesses, and turns that class into a coloured hover line.
 * Of caches Compute's result per container for half a second, and the marker pass and the hover
 * text both read through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Whether taking from a container is free, not yours, or stealing in front of witnesses.
    public static class FefTheft
    {
        /// <summary>
        /// NPCs strictly closer than this distance to the container count as witnesses.
        /// </summary>
        public const float WatchRange = 12f;
        private const float Refresh = 0.5f;

        public struct Status
        {
            public Kind Kind;
            public int Witnesses;
            public int Dc;
            public string RealmKey;

            public bool Stealing
            {
                // Only being watched counts as stealing; taking unwatched from something that is
                // not yours does not.
                get { return Kind == Kind.OwnedWatched; }
            }
        }

        private struct Cached
        {
            public float T;
            public Status S;
        }

        public enum Kind
        {
            None = 0,
            Free = 1,
            OwnedUnwatched = 2,
            OwnedWatched = 3,
        }

        private static readonly Dictionary<Container, Cached> s_cache = new Dictionary<Container, Cached>();

        public static int Witnesses(Vector3 at)
        {
            return FefRealmNpc.All.Count(n => n != null && Vector3.Distance(n.transform.position, at) < WatchRange);
        }

        public static Status Compute(Container c)
        {
            // The result is None outside a realm instance and Free inside it unless every later
            // check passes.
            Status s = new Status { Kind = Kind.None };
            if (c == null) return s;
            FefRealmBuild.Instance inst = FefRealm.InstanceAt(c.transform.position);
            if (inst == null) return s;
            s.RealmKey = inst.Key;
            s.Kind = Kind.Free;
            if (!FefRepTest.Lived(inst.Realm)) return s;
            Piece piece = c.GetComponent<Piece>();
            // Pieces with a nonzero creator, which were placed by a player, stay Free, as does the
            // campaign hub.
            if (piece != null && piece.GetCreator() != 0L) return s;
            if (FefRealmPlus.Campaign != null && !string.IsNullOrEmpty(FefRealmPlus.Campaign.Hub) && FefRealmPlus.Campaign.Hub == inst.Key) return s;
            s.Witnesses = Witnesses(c.transform.position);
            if (s.Witnesses == 0)
            {
                s.Kind = Kind.OwnedUnwatched;
                return s;
            }
            s.Kind = Kind.OwnedWatched;
            // For example, 3 witnesses in a level-7 realm give 10 + 6 + 7/3 (integer 2) = 18.
            s.Dc = 10 + 2 * s.Witnesses + inst.Realm.Level / 3;
            return s;
        }

        public static Status Of(Container c)
        {
            if (c == null) return default(Status);
            float now = Time.time;
            Cached hit;
            // An entry is reused only if it is under 0.5 s old and not stamped later than the
            // current time.
            if (s_cache.TryGetValue(c, out hit) && now - hit.T < Refresh && now >= hit.T) return hit.S;
            // Once the cache grows past 256 entries it is emptied entirely rather than trimmed one
            // entry at a time.
            if (s_cache.Count > 256) s_cache.Clear();
            Status s = Compute(c);
            s_cache[c] = new Cached { T = now, S = s };
            return s;
        }

        internal static void Forget()
        {
            s_cache.Clear();
        }

        public static string Line(Status s)
        {
            switch (s.Kind)
            {
                case Kind.OwnedWatched:
                    return "<color=#E05A4A>" + (s.Witnesses == 1
                        ? FefLoc.F("Stealing - 1 person is watching (Sleight of Hand DC {0})", new object[] { s.Dc })
                        : FefLoc.F("Stealing - {0} people are watching (Sleight of Hand DC {1})", new object[] { s.Witnesses, s.Dc })) + "</color>";
                case Kind.OwnedUnwatched:
                    return "<color=#E0A848>" + FefLoc.L("Not yours - nobody is watching") + "</color>";
                case Kind.Free:
                    return "<color=#7CC47C>" + FefLoc.L("Free to take") + "</color>";
                default:
                    return "";
            }
        }

        // The status line goes right after the hover text's first line.
        public static string AddLine(string hover, Container c)
        {
            string line = Line(Of(c));
            // For a None status, or when there is no hover text, the hover text comes back
            // unchanged.
            if (line.Length == 0 || hover == null) return hover;
            int nl = hover.IndexOf('\n');
            // For example, "Chest\n[E] Open" becomes "Chest\n<status>\n[E] Open".
            if (nl >= 0) return hover.Substring(0, nl) + "\n" + line + hover.Substring(nl);
            return hover + "\n" + line;
        }
    }
}

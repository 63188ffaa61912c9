using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v3.54.39 - soft claims: one worker owns a job while it works, so a second
    /// candidate skips it. TTL-based, so a worker that dies or wanders off needs no cleanup: the claim just lapses
    /// (30 s, refreshed every working tick) and anyone may take the thing again. Main-thread only, like everything here.
    /// </summary>
    public static class FefJobClaims
    {
        /// <summary>
        /// A struct, so updates must write the copy back into the dictionary.
        /// </summary>
        private struct Hold { public FefCompanionWorker By; public float Until; }
        private static readonly Dictionary<ZDOID, Hold> s_claims = new Dictionary<ZDOID, Hold>();
        private static readonly Dictionary<string, Hold> s_keys = new Dictionary<string, Hold>();

        /// <summary>
        /// Refreshed each working tick, so a held claim lapses 30 s after its worker's last
        /// refresh.
        /// </summary>
        public const float Lapse = 30f;   // one move + work + long walk pauses, all refreshed each tick
        public static int Claims, Refused;   // stats for /fef claims

        /// <summary>Claimable job kinds: single-target world objects one worker works at a
        /// time. Harvest is deliberately NOT here: "the same spot" is not reliable enough to claim.</summary>
        public static bool Claimable(string kind)
        {
            switch (kind)
            {
                case "chop": case "pick": case "crop": case "hunt": case "pickup": case "tap": case "extract": case "takefood":
                    return true;
                default:
                    return false;
            }
        }

        private static bool Live(Hold c, ZDOID id)
        {
            // Stale when expired, when the worker is destroyed or disabled, or when the worker has
            // moved to another target.
            if (c.By == null || Time.time >= c.Until) return false;
            if (!c.By.isActiveAndEnabled) return false;
            // ZDOID.None skips the target check.
            return id == ZDOID.None || c.By.ClaimTarget == id;   // target switched since: the old claim is stale
        }

        /// <summary>Is this object currently worked by a DIFFERENT live worker?</summary>
        public static bool ClaimedByOther(ZNetView nv, FefCompanionWorker me)
        {
            if (nv == null || !nv.IsValid()) return false;
            ZDOID id = nv.GetZDO().m_uid;
            if (!s_claims.TryGetValue(id, out Hold c)) return false;
            // Your own claim never blocks you, live or not.
            if (c.By == me) return false;
            if (Live(c, id)) return true;
            // Dead claims are removed when found, plus a full prune in Claim.
            s_claims.Remove(id);   // lazy sweep
            return false;
        }

        /// <summary>Take (or refresh) the claim. Refuses if someone live holds it (can't happen when the candidate
        /// filter ran, but covers the lone-wolf exception paths).</summary>
        public static void Claim(ZNetView nv, FefCompanionWorker me)
        {
            if (nv == null || !nv.IsValid() || me == null) return;
            ZDOID id = nv.GetZDO().m_uid;
            // Overwrites a stale claim from another worker; a live one is refused and counted.
            if (s_claims.TryGetValue(id, out Hold c) && c.By != me && Live(c, id)) { Refused++; return; }
            s_claims[id] = new Hold { By = me, Until = Time.time + Lapse };
            Claims++;
            // Above 512 entries, every dead claim is swept; live ones stay, so the count may stay
            // high.
            if (s_claims.Count > 512) Prune();
        }

        /// <summary>Refresh an existing claim only (the working-tick heartbeat; never steals a target switched to mid-walk).</summary>
        public static void Touch(ZNetView nv, FefCompanionWorker me)
        {
            if (nv == null || !nv.IsValid() || me == null) return;
            ZDOID id = nv.GetZDO().m_uid;
            // Refreshes only a claim this worker already holds, so a heartbeat cannot take a
            // target.
            if (s_claims.TryGetValue(id, out Hold c) && c.By == me)
            {
                c.Until = Time.time + Lapse;   // read-modify-write: Hold is a struct
                s_claims[id] = c;
            }
        }

        /// <summary>v3.54.56: the same soft claims for non-ZDO targets (cookables, farm spots), keyed by a derived string.</summary>
        public static bool KeyClaimedByOther(string key, FefCompanionWorker me)
        {
            if (key == null || !s_keys.TryGetValue(key, out Hold c) || c.By == me) return false;
            // Same liveness rule as Live, keyed by the worker's ClaimKey. A stale entry is
            // removed.
            if (c.By != null && c.By.isActiveAndEnabled && Time.time < c.Until && c.By.ClaimKey == key) return true;
            s_keys.Remove(key);
            return false;
        }

        public static bool ClaimKey(string key, FefCompanionWorker me)
        {
            if (key == null || me == null) return false;
            if (KeyClaimedByOther(key, me)) { Refused++; return false; }
            // s_keys has no size-based prune; entries leave only through KeyClaimedByOther or
            // Clear.
            s_keys[key] = new Hold { By = me, Until = Time.time + Lapse };
            Claims++;
            return true;
        }

        public static void TouchKey(string key, FefCompanionWorker me)
        {
            if (key != null && s_keys.TryGetValue(key, out Hold c) && c.By == me)
            {
                c.Until = Time.time + Lapse;
                s_keys[key] = c;
            }
        }

        private static void Prune()
        {
            var dead = new List<ZDOID>();
            foreach (var kv in s_claims)
                if (!Live(kv.Value, kv.Key)) dead.Add(kv.Key);
            foreach (var id in dead) s_claims.Remove(id);
        }

        /// <summary>Work phases already staffed by live same-owner hirelings (other than me) for this job:
        /// building-mates share the labour, kept intentionally simple.</summary>
        public static HashSet<string> BusyPhases(FefCompanionWorker me, HireJob job)
        {
            var set = new HashSet<string>();
            FefHireling own = me != null ? me.Hireling : null;
            if (own == null) return set;
            long owner = own.OwnerId;
            foreach (var h in FefHireling.All)
            {
                // Skips me and workerless hirelings; counts only same-owner hirelings working this
                // exact job.
                if (h == null || h == own || h.Worker == null) continue;
                if (h.OwnerId != owner || !h.Worker.Working || h.Worker.Current != job) continue;
                string p = h.Worker.CurrentPhase;
                if (!string.IsNullOrEmpty(p)) set.Add(p);
            }
            return set;
        }

        public static void Clear() { s_claims.Clear(); s_keys.Clear(); }   // destroy/logout/account switch (v3.54.56: keys too)
    }
}

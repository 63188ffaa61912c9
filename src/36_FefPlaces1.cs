using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    public class FefSpecialVendor : MonoBehaviour
    {
        public string Kind = "";
    }

    // A show that opens and shuts with the clock: the night bazaar, or a caravan in town.
    // Closed, its target is hidden.
    public class FefDayShow : MonoBehaviour
    {
        public string Kind = "";      // "night" for the night bazaar, otherwise a caravan
        public GameObject Target;
        public Realm Realm;

        private float m_next;

        public bool Wanted()
        {
            return Kind == "night" ? FefNightBazaar.Open(Realm) : FefCaravan.Here(Realm);
        }

        private void Update()
        {
            // Checked every three seconds at most, not every frame.
            if (Target == null || Time.time < m_next) return;
            m_next = Time.time + 3f;
            bool want = Wanted();
            // Nothing to do when the target already matches the wanted state.
            if (want == Target.activeSelf) return;
            // Don't close while someone is talking to one of the show's NPCs.
            bool keptByTalk = !want && FefRealmNpc.Open != null
                && FefRealmNpc.Open.transform.IsChildOf(Target.transform);
            // Only closing is held back by a conversation; opening always goes ahead, and closing
            // is retried on a later check.
            if (keptByTalk) return;
            Target.SetActive(want);
            if (want) Opened++; else Closed++;
        }

        /// <summary>
        /// Running counts of opens and closes across all shows.
        /// </summary>
        public static int Opened, Closed;
    }

    // The night bazaar: one or two lantern-lit stalls with a smuggler and a black marketeer
    // that open at night in towns, villages, markets and ports.
    public static class FefNightBazaar
    {

        public static ConfigEntry<bool> Enabled;
        public static int Built, Vendors;
        /// <summary>
        /// Needs FefLife2 on as well; a null entry counts as enabled.
        /// </summary>
        public static bool On { get { return FefLife2.On && (Enabled == null || Enabled.Value); } }

        // Night as a fraction of the day: from 0.74 round to 0.24.
        public static bool OpenAt(float frac)
        {
            // Keeps only the fractional part, so 1.8 is read as 0.8.
            frac -= Mathf.Floor(frac);
            // The window wraps past midnight: 0.8 and 0.1 are open, 0.5 is closed.
            return frac >= 0.74f || frac < 0.24f;
        }

        // The test switch overrides the clock.
        public static bool Open(Realm r)
        {
            return FefNightMarket.TestNight || OpenAt(FefSchedule.Frac(r));
        }

        // Towns, villages, markets and ports only; never deep sites, nor realms in plague or mourning.
        public static bool Fits(Realm r)
        {
            // A realm with no site or layout is skipped rather than built.
            if (r == null || r.Site == null || r.Layout == null || r.AnchorMode == "deep") return false;
            string kind = r.Site.Kind ?? "", id = r.Site.Id ?? "", prob = r.Amb?.Id ?? "";
            if (prob == "plague" || prob == "mourning") return false;      // nobody trades like this ill
            return kind == "town" || kind == "village" || id.Contains("market") || id.Contains("port");
        }

        public static void Place(FefRealmBuild.Instance inst, Transform parent)
        {
            if (!On || !Fits(inst.Realm)) return;
            var r = inst.Realm;
            // Seeded by realm, so the same realm always gets the same yaw and decor.
            var rng = new RealmRng(r.Seed, "nightmarket");
            // A clear spot a few metres off a road, or off the middle when there are no roads.
            Vector2? anchor = null;
            // Road points nearest the realm centre are tried first; points with fewer than two
            // values are skipped.
            var spot = new List<Vector2>(r.Layout.Roads.SelectMany(q => q).Where(q => q != null && q.Length >= 2).Select(q => new Vector2((float)q[0], (float)q[1])).OrderBy(q => q.magnitude));
            // The centre is always the last fallback.
            spot.Add(Vector2.zero);
            foreach (var s in spot)
                for (int i = 0; i < 8 && anchor == null; i++)
                {
                    // 0.785 is about a quarter of pi, so eight tries go once round the circle at 5
                    // m.
                    float a = i * 0.785f;
                    var c = s + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 5f;
                    if (FefRealmBuild.Clear(inst, c.x, c.y, 4.5f) && !FefRealmBuild.NearGate(inst, c.x, c.y, 10))
                        anchor = c;
                }
            // No clear spot anywhere means no bazaar in this realm.
            if (anchor == null) return;
            var bazaar = new GameObject("night_market");
            bazaar.transform.SetParent(parent, false);
            var a0 = anchor.Value;
            float yaw = (float)rng.Range(0, 360);
            var rot = Quaternion.Euler(0f, yaw, 0f);
            var tpl = FefRealmBuild.Tpl("piece_table", "piece_workbench");
            // Villages get only the smuggler; other places get both stalls.
            string[] who = (r.Site.Kind ?? "") == "village" ? new[] { "smuggler" }
                         : new[] { "smuggler", "black marketeer" };
            for (int i = 0; i < who.Length; i++)
            {
                // Stalls sit 2.2 m either side of the anchor, turned with the bazaar's yaw.
                var off = rot * new Vector3(i == 0 ? -2.2f : 2.2f, 0f, 0f);
                var p = inst.World(a0.x + off.x, a0.y + off.z, 0f);
                var stall = new GameObject("night_stall");
                stall.transform.SetParent(bazaar.transform, false);
                stall.transform.SetPositionAndRotation(p, rot);
                FefRealmBuild.Tent(stall.transform, 3f, 2.4f);
                if (tpl != null) FefRealmBuild.PlaceBase(tpl, p, rot, Vector3.one, stall.transform);
                FefRealmDecor.Stall(stall.transform, tpl, rng);
                var lite = new GameObject("night_lantern");
                lite.transform.SetParent(stall.transform, false);
                lite.transform.position = p + Vector3.up * 2.1f;
                var l = lite.AddComponent<Light>();
                l.type = LightType.Point;
                // Violet for the smuggler, amber for the marketeer: two stalls, one bazaar.
                l.color = i == 0 ? new Color(0.75f, 0.45f, 1f) : new Color(1f, 0.55f, 0.3f);
                l.range = 9f;
                l.intensity = 1.4f;
                l.shadows = LightShadows.None;
                // The vendor stands behind his counter, looking out over it - where a customer is.
                var off2 = rot * new Vector3(0f, 0f, 1.2f);
                var stand = inst.World(a0.x + off.x + off2.x, a0.y + off.z + off2.z, 0f);
                // Names come from a stable hash of seed and stall index, so each vendor keeps the
                // same name between loads.
                var rr = new System.Random((r.Seed + "/night/" + i).GetStableHashCode());
                var pool = rr.Next(2) == 0 ? FefHire.FemaleNames : FefHire.MaleNames;
                var name = pool[rr.Next(pool.Length)];
                if (FefV170Trade.MakeVendor(inst, bazaar.transform, "night",
                        name, who[i], stand, rot * Quaternion.Euler(0f, 180f, 0f), 950 + i) != null)
                    Vendors++;
            }
            var ctl = new GameObject("night_market_ctl");
            ctl.transform.SetParent(parent, false);
            // The controller sits outside the bazaar so it keeps running while the bazaar is
            // hidden.
            var show = ctl.AddComponent<FefDayShow>();
            show.Target = bazaar;
            show.Realm = r;
            show.Kind = "night";
            // Set at once so a bazaar built in daytime does not show until the first check.
            bazaar.SetActive(show.Wanted());
            Built++;
        }
    }
}

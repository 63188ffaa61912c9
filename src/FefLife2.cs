using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// THE ORGANIC LIFE
    ///
    /// Life now fits the buildings and the schedule.
    ///
    /// ASSEMBLY
    ///  A STROLLER walks the paved streets. Workers go to their job sites,
    ///  in the morning folk run errands at the well or the market, and from
    ///  dusk they gather in the tavern or the hall. At night and in heavy
    ///  weather they go home or take shelter.
    ///
    /// THE VILLAGE SQUARE
    ///  - A bonfire on festival, mourning and wedding days
    ///  - Ghosts in a haunted steading
    ///  - Riddle stones at ruins, crypts and towers
    ///  - Gossip between neighbours and the clang of the smithy
    /// </summary>
    public static class FefLife2
    {
        public static int Strollers, Dancers, Ghosts, Riddles, Chats, Clangs;
        public static int Sheltered, Home;
        public static int Workers, Errands, Evening;
        private static float s_nextChat, s_nextSfx;
        private static GameObject s_clang;
        private static bool s_looked;

        /// <summary>
        /// Ambience is treated as on when its config entry is null, so life runs by default until
        /// the setting exists and is switched off.
        /// </summary>
        public static bool On { get { return FefRealmLife.Ambience == null || FefRealmLife.Ambience.Value; } }

        /// <summary>The house this villager's job says - matched by building name.</summary>
        public static RStruct HomeOf(FefRealmNpc n)
        {
            // Matching is by building label against the villager's At; the first structure with
            // that label wins, so duplicate labels all resolve to one building.
            if (n == null || n.Realm == null || n.Realm.Layout == null) return null;
            return n.Realm.Layout.Structs.FirstOrDefault(s => s.Label == n.Npc?.At);
        }

        /// <summary>Are they at home, or about?</summary>
        public static bool Outdoors(FefRealmNpc n)
        {
            RStruct h = HomeOf(n);
            // No matching house counts as outdoors, so unhoused villagers always take the outdoor
            // branch in Setup.
            return h == null || !Indoors.Contains(h.Module);
        }

        /// <summary>A tally of why each villager ended up where they are.</summary>
        private static void Why(string w)
        {
            int count;
            SetupWhy.TryGetValue(w, out count);
            // TryGetValue leaves count at 0 for a new reason, so the first tally stores 1. The
            // dictionary is static and never cleared here, so counts accumulate across every
            // settlement set up.
            SetupWhy[w] = count + 1;
        }
        public static readonly Dictionary<string, int> SetupWhy = new Dictionary<string, int>();

        public static string WhyText
        {
            get { return string.Join(", ", SetupWhy.Select(kv => kv.Key + " " + kv.Value)); }
        }

        public static void Setup(FefRealmNpc n, FefFolk folk)
        {
            if (!On || n == null || n.Npc == null || n.Realm == null) { Why("no npc data"); return; }
            if (n.GetComponent<FefSpecialVendor>() != null) { Why("vendor"); return; }
            // The seed joins the realm seed and villager name, so the same person makes the same
            // choices each time the settlement is built; two villagers sharing a name in one realm
            // draw identical numbers.
            var rng = new System.Random((n.Realm.Seed + "/" + n.Npc.Name).GetStableHashCode());
            string id = n.Realm.Amb?.Id ?? "";
            bool seated = folk != null && folk.Seated;
            // Always the avatar's own animator (folk.Anim). Some role wrappers
            // parent their pose component elsewhere, so GetComponentInChildren
            // can return null and silently drop the strolling and chores.
            Animator anim = (folk != null && folk.Anim != null) ? folk.Anim
                            : n.GetComponentInChildren<Animator>();
            if (anim == null) { Why("no animator"); return; }
            // This tally records the villager's situation before any placement; the later Why
            // calls add a second entry for the same person, so the totals exceed the head count.
            if (seated) Why("seated");
            else if (n.Keeper) Why("keeper");
            else if (!Outdoors(n)) Why("indoors (" + (HomeOf(n)?.Module ?? "?") + ")");
            else Why("outdoors");
            // INDOOR CRAFTS ARE NEVER SKIPPED. A smith has to be AT the anvil even
            // on a festival morning, so this runs before the outdoor branch.
            if (!seated && !n.Keeper && !Outdoors(n) && FefSchedule.WorkOn
                && FefSchedule.JobOf(n.Npc.Role) == "smith"
                && FefRoutine.AttachInPlace(n, anim, "smith", rng))
            { Workers++; Why("at the forge"); return; }
            // Seated villagers and keepers get no further behaviour; they stay exactly where they
            // were spawned.
            if (!seated && !n.Keeper && Outdoors(n))
            {
                // THE LIVE CLOCK. Before attaching anything else, decide where this
                // person is RIGHT NOW. Without the live clock, night sends them
                // home - but a festival night keeps them outdoors, where the
                // dancers are. A downpour sends them to shelter.
                if (!(FefSchedule.LiveClock) && n.Realm.Time?.Night == true
                    && (n.Realm.Time?.Id ?? "").Contains("night")
                    && !id.Contains("festival") && GoHome(n)) { Home++; return; }
                // A storm outranks everything but a festival. If Shelter finds nothing within 40
                // units, the villager carries on with the normal choices below.
                if (Downpour(n.Realm) && !id.Contains("festival") && Shelter(n)) { Sheltered++; return; }
                // OutdoorIndex gives 0, 1, 2 to the first three outdoor villagers, which
                // guarantees one dancer, one stroller and one errand-runner or evening guest. -1
                // means not found, and that villager relies on the random rolls alone.
                int idx = OutdoorIndex(n);
                bool paved = n.Realm.Layout.Roads.Count > 0;
                if (id.Contains("festival"))
                {
                    // Index 1 is held back from dancing so that someone is left to stroll;
                    // everyone else dances on a 4-in-10 roll.
                    if (idx == 0 || (idx != 1 && rng.Next(10) < 4)) { Loop(anim, "emote_dance"); Dancers++; return; }
                }
                if (id.Contains("mourning") && (idx == 0 || rng.Next(10) < 3))
                { Loop(anim, "emote_kneel"); return; }
                // 11. THEY DO OWN JOB, at their own time.
                string job = FefSchedule.JobOf(n.Npc.Role);
                // With the live clock on, the routine is tried even for an empty job; a job-less
                // routine that attaches still returns early but is not counted as a worker.
                if (FefSchedule.LiveClock || job.Length > 0 && FefSchedule.WorkOn)
                    if (FefRoutine.Attach(n, anim, job, rng)) { if (job.Length > 0) Workers++; Why("routine"); return; }
                // 14. AT WORK, on the job site. A guard on the walls, a farmer
                // in a field, a herder in the pasture.
                if (AtWork(n, anim, rng)) { Workers++; return; }
                // 12. THEY LEAVE THEIR SPOT the rest of the time. At dawn and
                // morning they walk to somewhere in the settlement - one of the
                // public buildings - and stand about; in the evening they gather
                // at the inn or tavern. The individuality comes from who, not
                // from every person going to the same place on the same day.
                string time = n.Realm.Time?.Id ?? "";
                // Indexes 0 and 1 are kept for the dancer and stroller roles, so only index 2 and
                // later run errands or gather in the evening.
                if (!id.Contains("festival") && idx >= 2)
                {
                    bool morning = time.Contains("dawn") || time.Contains("morning");
                    bool evening = time.Contains("dusk") || time.Contains("evening");
                    if (morning && (idx == 2 || rng.Next(10) < 3) &&
                        GatherAt(n, rng, "well", "stall", "market", "fountain", "shop")) { Errands++; return; }
                    if (evening && (idx == 2 || rng.Next(10) < 4) &&
                        GatherAt(n, rng, "tavern", "inn", "alehouse", "longhouse", "hall")) { Evening++; return; }
                }
                // Strolling needs at least one road. Index 1 always strolls, index 0 strolls
                // unless it is a festival, and everyone else strolls on a 3-in-10 roll. Whoever
                // fails every check stays put.
                if (paved && (idx == 1 || (idx == 0 && !id.Contains("festival")) || rng.Next(10) < 3))
                { n.gameObject.AddComponent<FefStroll>().Init(n, anim, rng.Next()); Strollers++; }
            }
        }

        /// <summary>
        /// Put one villager at a free spot in front of one of the settlement's
        /// PUBLIC buildings - the well square, the market, the tavern, the longhouse.
        /// </summary>
        public static bool GatherAt(FefRealmNpc n, System.Random rng, params string[] modules)
        {
            var inst = FefRealm.InstanceAt(n.transform.position);
            if (inst == null) return false;
            // Only the first matching building in layout order is used, not the nearest one. The
            // module names are substring matches, so "hall" also matches any module containing it.
            var s = n.Realm.Layout.Structs.FirstOrDefault(x =>
                x != null && !x.Burnt && !x.Ghost && !x.Field && modules.Any(m => (x.Module ?? "").Contains(m)));
            if (s == null) return false;
            // A few spots around it, each villager their own place.
            float ang = (float)(rng.NextDouble() * 140.0 - 70.0);
            Quaternion r = Quaternion.Euler(0, -(float)s.Rot, 0);
            // The distance from the centre is half the depth, plus 2, plus 0 to 2.5. For D = 8
            // that puts the villager 6 to 8.5 units out along local -Z.
            Vector3 o = Quaternion.Euler(0, ang, 0) * new Vector3(0, 0, -((float)s.D / 2f + 2f + (float)rng.NextDouble() * 2.5f));
            Vector3 at = r * o;
            float lx = (float)s.X + at.x, lz = (float)s.Z + at.z;
            if (!FefRealmBuild.Clear(inst, lx, lz, 0.4f, null))
            {
                // When the random spot is blocked, the fallback is straight out in front at D/2 +
                // 1.5. It is not checked, so the villager is placed whether or not it is clear.
                Vector3 at2 = r * new Vector3(0, 0, -((float)s.D / 2f) - 1.5f);
                lx = (float)s.X + at2.x; lz = (float)s.Z + at2.z;
            }
            // ALWAYS settle.
            n.transform.position = inst.World(lx, lz, 0f);
            Vector3 face = new Vector3((float)s.X - lx, 0, (float)s.Z - lz);
            // Facing is skipped when the villager stands within 0.1 of the centre, because
            // LookRotation on a near-zero vector gives no usable direction.
            if (face.sqrMagnitude > 0.01f) n.transform.rotation = Quaternion.LookRotation(face.normalized);
            return true;
        }

        /// <summary>
        /// Put a working inhabitant at their job site - guards on the walls and
        /// gates, farmers and herders out in the fields and pasture. Returns
        /// whether it placed anyone.
        /// </summary>
        public static bool AtWork(FefRealmNpc n, Animator anim, System.Random rng)
        {
            string role = (n.Npc.Role ?? "").ToLowerInvariant();
            var inst = FefRealm.InstanceAt(n.transform.position);
            if (inst == null) return false;
            if (role.Contains("guard") || role.Contains("watch") || role.Contains("soldier") || role.Contains("sentry"))
            {
                // On the WALLS - at a gate spot, FACING OUT.
                var spots = FefWorld2.GateSpots(inst, 6);
                if (spots.Count == 0) return false;
                var at = spots[rng.Next(spots.Count)];
                Vector3 center = FefRealmMap.GatePos(inst) - inst.Anchor;
                n.transform.position = inst.World(at.x, at.z, 0f);
                // The face vector points from the local origin out to the gate spot, so the guard
                // looks outward. Only if the spot sits at the origin does it fall back to the gate
                // direction.
                Vector3 face = new Vector3(at.x - 0f, 0, at.z - 0f);
                if (face.sqrMagnitude < 0.01f) face = center;
                n.transform.rotation = Quaternion.LookRotation(new Vector3(face.x, 0, face.z).normalized);
                return true;
            }
            if (role.Contains("farmer") || role.Contains("farmhand") || role.Contains("shepherd") || role.Contains("herder"))
            {
                // In a field, working the land.
                var field = n.Realm.Layout.Structs.Where(s => s != null && s.Field)
                    .OrderBy(s => rng.Next()).FirstOrDefault();
                if (field == null) return false;
                n.transform.position = inst.World(
                    field.X + rng.NextDouble() * field.W * 0.5 - field.W * 0.25,
                    field.Z + rng.NextDouble() * field.D * 0.5 - field.D * 0.25, 0f);
                n.transform.rotation = Quaternion.Euler(0, rng.Next(360), 0);
                Loop(anim, "emote_kneel");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walk an outdoor inhabitant home at night.
        /// A dweller with NO house yet (a tentmate, or a refugee not on the
        /// books) falls through to the shelter branch instead.
        /// </summary>
        public static bool GoHome(FefRealmNpc n)
        {
            RStruct home = HomeOf(n);
            var inst = FefRealm.InstanceAt(n.transform.position);
            if (inst == null) return false;
            // Tents and fields do not count as homes, so those villagers go to the nearest shelter
            // instead.
            if (home == null || home.Tent || home.Field) return Shelter(n);
            // The home spot is 0.7 past the front face along local -Z. GatherAt uses the same
            // side, while Shelter uses +Z.
            Vector3 at = Quaternion.Euler(0, -(float)home.Rot, 0) * new Vector3(0, 0, -((float)home.D / 2f + 0.7f));
            n.transform.position = inst.World((float)home.X + at.x, (float)home.Z + at.z, 0f);
            n.transform.rotation = Quaternion.LookRotation(new Vector3(at.x, 0, at.z).normalized);
            return true;
        }

        public static bool Downpour(Realm r)
        {
            // Name and Id are joined and lower-cased together, so a keyword found in either one
            // counts.
            string w = ((r?.Weather?.Name ?? "") + " " + (r?.Weather?.Id ?? "")).ToLowerInvariant();
            return w.Contains("heavy rain") || w.Contains("storm")
                || w.Contains("downpour") || w.Contains("thunder");
        }

        public static bool Shelter(FefRealmNpc n)
        {
            var inst = FefRealm.InstanceAt(n.transform.position);
            if (inst == null) return false;
            Vector3 local = n.transform.position - inst.Anchor;
            RStruct best = null; float bd = float.MaxValue;
            foreach (var s in n.Realm.Layout.Structs)
            {
                if (s == null || s.Tent || s.Wagon || s.Field || s.Burnt) continue;
                // Distance is squared and measured in instance-local space, which is why it is
                // compared with 40*40 below.
                float d = new Vector2((float)s.X - local.x, (float)s.Z - local.z).sqrMagnitude;
                if (d < bd) { bd = d; best = s; }
            }
            if (best == null || bd > 40f * 40f) return false;
            // The villager stands 0.7 beyond the building's +Z face and looks away from it.
            Vector3 o = Quaternion.Euler(0, -(float)best.Rot, 0) * new Vector3(0, 0, ((float)best.D / 2f) + 0.7f);
            Vector3 at = new Vector3((float)best.X + o.x, 0, (float)best.Z + o.z);
            n.transform.position = inst.World(at.x, at.z, 0f);
            n.transform.rotation = Quaternion.LookRotation(new Vector3(o.x, 0, o.z).normalized);
            return true;
        }

        private static int OutdoorIndex(FefRealmNpc n)
        {
            var r = n.Realm;
            if (r?.Npcs == null || r.Layout == null) return -1;
            int i = 0;
            foreach (var x in r.Npcs)
            {
                if (x == null) continue;
                // This skip list has to agree with Setup's own keeper and indoor tests, or the
                // indexes handed out will drift.
                if (Regex.IsMatch(x.Role ?? "", "keeper|innkeeper|alewife|mead-wife|brewmaster|trader|host")) continue;
                var home = r.Layout.Structs.FirstOrDefault(s => s.Label == x.At);
                if (home != null && Indoors.Contains(home.Module)) continue;
                // The match is by name, so a second villager with the same name gets the first
                // one's index.
                if (x.Name == n.Npc.Name) return i;
                i++;
            }
            return -1;
        }

        public static void Loop(Animator a, string anim)
        {
            // Any failure to drive the animator, including a null animator or a missing parameter,
            // is swallowed, and the villager simply stays idle.
            try { a.ResetTrigger("emote_stop"); a.SetBool(anim, true); } catch { }
        }

        public static string LastChat = "", LastSfx = "";

        // ----- the village square (called per block while generating) -----

        public static void AfterDetails(FefRealmBuild.Instance inst, Transform parent)
        {
            if (!On) return;
            var r = inst.Realm;
            string amb = r.Amb?.Id ?? "";
            string site = r.Site?.Id ?? "";
            var rg = new RealmRng(r.Seed, "life2");
            if (amb.Contains("festival") || amb.Contains("mourning") || amb.Contains("wedding"))
            {
                // The bonfire looks for a clear spot spiralling out from the settlement centre,
                // with a clear radius of 3.
                var at = OpenSpot(inst, 0, 0, 3);
                var bon = FefRealmBuild.Tpl(new[] { "bonfire", "fire_pit" });
                if (at != null && bon != null)
                {
                    FefRealmBuild.PlaceBase(bon, inst.World(at.Value.x, at.Value.y, 0),
                        Quaternion.identity, Vector3.one, parent);
                    var fl = new GameObject("festival_light");
                    fl.transform.SetParent(parent, false);
                    fl.transform.position = inst.World(at.Value.x, at.Value.y, 2f);
                    var l = fl.AddComponent<Light>();
                    l.type = LightType.Point;
                    l.color = new Color(1f, 0.6f, 0.25f);
                    l.range = 14f; l.intensity = 1.6f;
                    l.shadows = LightShadows.None;
                }
            }

            // Ghosts haunt a haunted steading.
            if ((amb.Contains("haunted") || amb == "omen") && FefRealmLife.Lit(r))
            {
                var ghost = FefRealmBuild.Tpl(new[] { "Ghost", "Wraith" });
                // A null template stops the loop before any ghost is placed.
                for (int i = 0; ghost != null && i < 3; i++)
                {
                    double a = rg.Range(0, Math.PI * 2);
                    // Ghosts appear between 20% and 60% of the layout radius from the centre, at a
                    // height of 0.8.
                    double d = r.Layout.R * rg.Range(0.2, 0.6);
                    FefRealmBuild.Inst(ghost,
                        inst.World(Math.Cos(a) * d, Math.Sin(a) * d, 0.8f),
                        Quaternion.Euler(0, (float)rg.Range(0, 360), 0), Vector3.one, parent)
                        .AddComponent<FefDrift>();
                    Ghosts++;
                }
            }

            // Riddle Stones at ruins, crypts and towers.
            if ((r.Site?.Kind ?? "") == "ruin" || site.Contains("crypt") || site.Contains("barrow") ||
                site.Contains("stones") || site.Contains("tower") || site.Contains("temple"))
            {
                var at = OpenSpot(inst, (float)(r.Layout.R * 0.25), (float)(r.Layout.R * 0.1), 2f);
                var stone = FefRealmBuild.Tpl(new[] { "Runestone_Meadows", "Runestone_BlackForest", "runestone_draugr", "Rock_3" });
                if (at != null && stone != null)
                {
                    var go = FefRealmBuild.PlaceBase(stone,
                        inst.World(at.Value.x, at.Value.y, -0.1f),
                        Quaternion.Euler(0, (float)rg.Range(0, 360), 0),
                        stone.Name.StartsWith("Rock") ? Vector3.one * 0.5f : Vector3.one,
                        parent);
                    go.name = "riddle_stone";
                    var box = go.AddComponent<BoxCollider>();
                    box.size = new Vector3(2f, 3f, 2f); box.center = new Vector3(0, 1.5f, 0);
                    var rs = go.AddComponent<FefRiddleStone>();
                    rs.Key = inst.Key;
                    // The modulo keeps the index in range even if F() returns 1.0. An empty
                    // Riddles array would throw here.
                    rs.Index = (int)(rg.F() * FefRiddleStone.Riddles.Length) % FefRiddleStone.Riddles.Length;
                    rs.Level = r.Level;
                    Riddles++;
                }
            }
        }

        private static Vector2? OpenSpot(FefRealmBuild.Instance inst, float x, float z, float rad)
        {
            // This is a spiral of 24 steps, 0.9 rad and 1.6 units apart, reaching about 37 units
            // out. If none is clear it returns null and nothing is placed.
            for (int i = 0; i < 24; i++)
            {
                float ang = i * 0.9f; float dist = i * 1.6f;
                float px = x + Mathf.Cos(ang) * dist, pz = z + Mathf.Sin(ang) * dist;
                if (FefRealmBuild.Clear(inst, px, pz, rad, null))
                    return new Vector2(px, pz);
            }
            return null;
        }

        /// <summary>The settlement's daily life around the player.</summary>
        public static void Tick(Player p)
        {
            if (!On || p == null) return;
            var inst = FefRealm.InstanceAt(p.transform.position);
            if (inst == null || FefCombat.Active) return;

            if (Time.time >= s_nextChat)
            {
                // Gossip fires at random every 18 to 32 seconds, and only when the player is in a
                // settlement and not in combat.
                s_nextChat = Time.time + UnityEngine.Random.Range(18f, 32f);
                Chatter(inst, p);
            }
            if (Time.time >= s_nextSfx)
            {
                s_nextSfx = Time.time + 2.2f;
                Smithy(inst, p);
            }
        }

        private static void Chatter(FefRealmBuild.Instance inst, Player p)
        {
            var here = FefRealmNpc.All.Where(n =>
                n != null && n.Npc != null &&
                inst.Contains(n.transform.position, 1.15f) &&
                Vector3.Distance(n.transform.position, p.transform.position) < 18f).ToList();
            // Speakers are tried in random order; the first one with a partner within 6 units
            // speaks, and only one pair talks per tick.
            foreach (var a in here.OrderBy(_ => UnityEngine.Random.value))
            {
                var b = here.FirstOrDefault(x => x != a &&
                    Vector3.Distance(x.transform.position, a.transform.position) < 6.0f);
                if (b == null) continue;
                string[] lines = Lines(inst.Realm, inst.Key);
                LastChat = a.Npc.Name + ": " + lines[0] + " / " + b.Npc.Name + ": " + lines[1];
                Chats++;
                try
                {
                    Chat.instance?.SetNpcText(a.gameObject, Vector3.up * 2.2f, 15f, 5f, "",
                        FefLoc.L(lines[0]), false);
                    var other = b;
                    string reply = lines[1];
                    FefStory.Later(3f, () =>
                    {
                        // The reply comes 3 seconds later, and the null check covers a villager
                        // destroyed in the meantime.
                        if (other != null) Chat.instance?.SetNpcText(other.gameObject,
                            Vector3.up * 2.2f, 15f, 5f, "", FefLoc.L(reply), false);
                    });
                }
                catch { }
                break;
            }
        }

        /// <summary>Two lines of gossip, flavoured by this realm's times.</summary>
        public static string[] Lines(Realm r, string key)
        {
            var pool = new List<string[]>
            {
                new[] { "Another day, another coin.", "If only it were a whole coin." },
                new[] { "Have you seen the price of salt?", "Robbery, it is." },
            };
            string wt = r.Weather?.Id ?? "";
            if (wt.Contains("rain") || wt.Contains("storm"))
                pool.Add(new[] { "This rain won't let up.", "Good for the fields, bad for my back." });
            if (wt.Contains("snow"))
                pool.Add(new[] { "Snow again.", "The old ones say it'll be a long winter." });
            if (wt.Contains("fog") || wt.Contains("mist"))
                pool.Add(new[] { "Can't see my own hand in this fog.", "Keep it that way - there are things out there." });
            switch (r.Amb?.Id ?? "")
            {
                case "haunted": pool.Add(new[] { "Did you hear the bells last night?", "There are no bells here." }); break;
                case "plague": pool.Add(new[] { "Another cart went by this morning.", "Don't. Just don't." }); break;
                case "festival": pool.Add(new[] { "Best festival in years!", "Ask me again when I've slept." }); break;
                case "famine": pool.Add(new[] { "Is there any bread left?", "Not for the likes of us." }); break;
                case "occupied": pool.Add(new[] { "Mind your tongue - they're listening.", "They're always listening." }); break;
                case "rebellion": pool.Add(new[] { "Tonight, at the old mill.", "Not here. Not now." }); break;
                case "wedding": pool.Add(new[] { "Have you seen the bride?", "Lucky lad, that groom." }); break;
                case "mourning": pool.Add(new[] { "He was a good man.", "The best of us." }); break;
            }
            foreach (var f in FefRep.FactionsIn(r).Take(2))
                pool.Add(new[] { "What do you make of " + f + "?", "Best not to say, out here." });
            if (FefRealmPlus.Has(key, "cleared"))
                pool.Add(new[] { "Since those heroes came, I sleep at night.", "Me too. First time in months." });
            if (FefRep.Crime(key) > 0)
                pool.Add(new[] { "Keep an eye on your purse.", "I heard. Strangers, wasn't it?" });
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        private static void Smithy(FefRealmBuild.Instance inst, Player p)
        {
            var forge = inst.Realm.Layout.Structs.FirstOrDefault(s =>
                s.Module == "smithy" && !s.Burnt && !s.Ghost);
            if (forge == null) return;
            Vector3 at = inst.World(forge.X, forge.Z, 1.2f);
            if (Vector3.Distance(at, p.transform.position) > 25f) return;
            // The sound lookup runs only once per session. If the first attempt finds nothing, for
            // example before ZNetScene exists, the smithy stays silent from then on.
            if (!s_looked)
            {
                s_looked = true;
                foreach (var want in new[] { "sfx_build_hammer_metal", "sfx_forge_use", "sfx_hammer_metal", "sfx_smelter_add", "sfx_build_hammer_default" })
                {
                    var g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(want) : null;
                    if (g != null) { s_clang = g; LastSfx = want; break; }
                }
                if (s_clang == null) Jotunn.Logger.LogInfo("Realm Forge: no hammer sound found for smithies");
            }
            if (s_clang == null) return;
            // A new sound object is spawned every 2.2 seconds while the player is within 25 units.
            UnityEngine.Object.Instantiate(s_clang, at, Quaternion.identity);
            Clangs++;
        }

        /// <summary>
        /// These are the modules counted as indoors. A villager whose home is one of them is
        /// skipped by the outdoor logic.
        /// </summary>
        static readonly string[] Indoors = { "tavern", "longhouse", "hall", "temple", "chapel", "keep", "smithy" };
    }
}

/*
 * Dresses a realm with campaign landmarks once its detail objects are first built: smoke columns
 * marking the lair, the next destination, finished chapters and undiscovered side sites, plus a
 * signpost, hub trophies, gate banners and wanted posters. The Harmony patch below runs
 * AfterDetails, FactionBanners and Posters only on the call that creates the details object, so a
 * realm is decorated once per build. Static counters and Last* strings record what was placed and
 * said. The class also supplies villager remarks, prophecy act and ally announcements stored per
 * player and campaign seed, and a party coin split delivered by a routed RPC.
 */
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    // ---------------- World consequence: triumphs change the realm -----------------
    // Called from the Harmony patch on FefRealmBuild.BuildDetails; adds, for the current campaign:
    //  - VICTORY COLUMNS rising over completed chapters;
    //  - THE LAIR COLUMN: a red column at the lair while the campaign is unfinished,
    //    and a grey one above the next destination;
    //  - THE TAVERN TROPHIES: trophies of completed chapters in the hub hall;
    //  - SIGNPOSTS leading the player to the next chapter.
    public static class FefWorld2
    {
        /// <summary>
        /// Shared by the handler registered in RegisterRpcs and the calls sent from Split, so both
        /// ends must use the same string.
        /// </summary>
        public const string Rpc = "FEF_Split";

        /// <summary>
        /// Running totals, each increased by the builder that places that kind of piece; nothing in
        /// this class resets them.
        /// </summary>
        public static int Columns, Trophies, Banners, Posts, Beacons, SideColumns;

        /// <summary>
        /// Returns -1 both for a null campaign and for a key that names no chapter, so callers read
        /// -1 as not a chapter realm; with duplicate realm keys the first chapter wins.
        /// </summary>
        public static int ChapterIndex(RCampaign c, string key)
            => c != null ? c.Chapters.FindIndex(x => x.Realm == key) : -1;

        /// <summary>
        /// The base angle is hashed from the seed, so every realm of one campaign agrees on it; Abs
        /// keeps it in 0..359. The lair sits on the base and earlier chapters step 18 degrees back.
        /// Example: base 100 with five chapters puts chapter 2 at 100 + (2 - 4) * 18 = 64. Results
        /// below zero still work, because Quaternion.Euler accepts them.
        /// </summary>
        public static float Bearing(RCampaign c, int i)
            => Mathf.Abs((c.Seed + "/lair").GetStableHashCode() % 360) + (i - (c.Chapters.Count - 1)) * 18f;

        // Patched into FefRealmBuild.BuildDetails.
        public static void AfterDetails(FefRealmBuild.Instance inst, Transform parent)
        {
            if (!FefLife2.On) return;
            var c = FefRealmPlus.Campaign;
            if (c == null || c.Chapters.Count == 0) return;
            // Only chapter realms and the hub are decorated; for any other realm idx is -1 and hub
            // is false.
            int idx = ChapterIndex(c, inst.Key);
            bool hub = c.Hub == inst.Key;
            if (idx < 0 && !hub) return;
            Realm R = inst.Realm;
            // Columns sit beyond the layout radius, and each Mathf.Max floor keeps them a minimum
            // distance out in small realms.
            float rr = R.Layout.R;
            int done = c.Chapters.FindAll(x => x.Done).Count;
            // The float multiply comes first, so the division is not integer division. Example: 2
            // of 4 chapters done at doom level 1 gives 0.35 + 0.275 + 0.06 = 0.685; the result is
            // capped at 1.2.
            float intensity = Mathf.Min(1.2f, 0.35f + 0.55f * done / Mathf.Max(1, c.Chapters.Count) + 0.06f * FefDoom.Level);

            // The red lair column is shown from every realm except the lair itself, and only while
            // the final chapter is unfinished; its smoke alpha and glow scale with intensity.
            if (idx != c.Chapters.Count - 1 && !c.Chapters[c.Chapters.Count - 1].Done)
            {
                Column(inst, parent, Bearing(c, c.Chapters.Count - 1), Mathf.Max(rr + 260f, 420f),
                    new Color(0.15f, 0.08f, 0.08f, 0.55f * intensity), 26f, new Color(1f, 0.25f, 0.15f), 2.5f * intensity);
                Columns++;
            }
            // The hub points at the campaign's current chapter, and a chapter realm points at the
            // one after it. The upper bound leaves out the lair, which already has its red column:
            // with five chapters, target 4 is skipped.
            int targetIdx = hub ? c.Current : idx + 1;
            if (targetIdx >= 0 && targetIdx < c.Chapters.Count - 1)
            {
                Column(inst, parent, Bearing(c, targetIdx), Mathf.Max(rr + 160f, 300f), new Color(0.5f, 0.5f, 0.52f, 0.45f), 12f, Color.clear, 0f);
                Columns++;
                Signpost(inst, parent, Bearing(c, targetIdx), rr);
            }
            // Chapter realms also get a faint column opposite the first chapter's bearing. It has
            // no light and is not counted.
            if (!hub) Column(inst, parent, Bearing(c, 0) + 180f, Mathf.Max(rr + 200f, 340f), new Color(0.55f, 0.55f, 0.55f, 0.3f), 8f, Color.clear, 0f);
            // Completed chapters other than this one and the lair get a pale column with a gold
            // light, counted as Beacons rather than Columns.
            for (int i = 0; i < c.Chapters.Count - 1; i++)
                if (i != idx && c.Chapters[i].Done)
                {
                    Column(inst, parent, Bearing(c, i), Mathf.Max(rr + 220f, 360f), new Color(0.600f, 0.550f, 0.400f, 0.25f), 5f, new Color(1f, 0.8f, 0.35f), 2f);
                    Beacons++;
                }
            // At most two side sites are marked. Their bearings come from each site's own key
            // rather than from the seed.
            foreach (string s in SideSites(c, inst.Key).Take(2))
            {
                Column(inst, parent, Mathf.Abs(s.GetStableHashCode()) % 360, Mathf.Max(rr + 240f, 380f),
                    new Color(0.6f, 0.620f, 0.660f, 0.18f), 4f, Color.clear, 0f);
                SideColumns++;
            }
            if (hub) HubTrophies(inst, parent, c);
            // Villain banners only appear in non-lair chapter realms whose ambience id is
            // "occupied", or in the chapter just before the lair. A null ambience becomes "" and
            // never matches.
            if (idx >= 0 && idx < c.Chapters.Count - 1)
            {
                string amb = R.Amb?.Id ?? "";
                if (amb == "occupied" || idx == c.Chapters.Count - 2)
                    VillainBanners(inst, parent);
            }
        }

        /// <summary>
        /// Both the smoke and the light are placed at the bearing and distance from the realm
        /// anchor, 5 m up. The smoke material comes by reflection from the private static SmokeMat
        /// on FefRealmLife on every call. When that lookup yields nothing, no smoke is made, but
        /// the light can still be placed.
        /// </summary>
        private static void Column(FefRealmBuild.Instance inst, Transform parent, float bearing, float dist,
            Color smoke, float size, Color light, float lightInt)
        {
            Vector3 fwd = (Quaternion.Euler(0, bearing, 0) * Vector3.forward);
            Vector3 pos = inst.Anchor + fwd * dist + Vector3.up * 5f;
            var mat = typeof(FefRealmLife).GetMethod("SmokeMat", System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Static)?.Invoke(null, null) as Material;
            if (mat != null)
            {
                var g = new GameObject("horizon_column");
                g.transform.SetParent(parent, false);
                g.transform.position = pos;
                var ps = g.AddComponent<ParticleSystem>();
                // The new system is stopped and cleared, so emission only begins with the Play
                // call after all modules are configured.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                g.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
                var main = ps.main;
                main.loop = true;
                main.startLifetime = 26f;
                main.startSpeed = 6f;
                main.startSize = new ParticleSystem.MinMaxCurve(size, size * 2f);
                main.startColor = smoke;
                // At steady state about 4 per second * 26 s = 104 particles are alive, under the
                // cap of 120, so emission is not cut short.
                main.maxParticles = 120;
                // World space leaves particles where they were emitted, even if the parent moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var em = ps.emission;
                em.rateOverTime = 4f;
                var sh = ps.shape;
                sh.shapeType = ParticleSystemShapeType.Cone;
                sh.angle = 6f;
                sh.radius = size * 0.4f;
                // A cone emits along its local Z axis, and -90 degrees about X turns that axis to
                // +Y, so the column rises.
                sh.rotation = new Vector3(-90, 0, 0);
                var sz = ps.sizeOverLifetime;
                sz.enabled = true;
                // Each particle grows from 0.6 to 2.5 times its start size over its life, so the
                // column widens as it climbs.
                sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.6f, 1, 2.5f));
                ps.Play();
            }
            // Grey columns pass an intensity of 0, so they get no light; lit ones get an
            // unshadowed point light 30 m above the smoke base.
            if (lightInt > 0f)
            {
                var lg = new GameObject("horizon_glow");
                lg.transform.SetParent(parent, false);
                lg.transform.position = pos + Vector3.up * 30f;
                var l = lg.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = light;
                l.range = 180f;
                l.intensity = lightInt;
                l.shadows = LightShadows.None;
            }
        }

        public static int FactionFlags;
        public static int PostersPlaced;
        /// <summary>
        /// Returns the keys of realm records that are not here, not the hub or a chapter realm, and
        /// not yet discovered, in record order. With a null campaign only the first and last tests
        /// apply. A null here excludes no key.
        /// </summary>
        public static System.Collections.Generic.List<string> SideSites(RCampaign c, string here)
        {
            return FefRealm.Records.Select(r => r.Key).Where(k => k != here
                && (c == null || (k != c.Hub && !c.Chapters.Any(x => x.Realm == k)))
                && !FefRealmPlus.Discovered(k)).ToList();
        }

        /// <summary>
        /// The line is offered one time in six. Null is passed as here, so even the current realm
        /// can be named.
        /// </summary>
        public static string SideLine(System.Random rng)
        {
            if (rng.Next(6) != 0) return null;
            var cand = SideSites(FefRealmPlus.Campaign, null);
            if (cand.Count == 0) return null;
            return "See the thin smoke out past the ridge? That's " + FefRealmPlus.RealmName(cand[rng.Next(cand.Count)]) + ". Nobody's been there in years.";
        }

        /// <summary>
        /// Tries six distances along the bearing, from 0.75 R down to 0.50 R in 0.05 steps, and
        /// builds at the first clear one; if none is clear, nothing is placed.
        /// </summary>
        private static void Signpost(FefRealmBuild.Instance inst, Transform parent, float bearing, float R)
        {
            Vector3 dir = Quaternion.Euler(0, bearing, 0) * Vector3.forward;
            for (int r = 0; r < 6; r++)
            {
                float dist = R * (0.75f - r * 0.05f);
                float x = dir.x * dist, z = dir.z * dist;
                if (!FefRealmBuild.Clear(inst, x, z, 1f)) continue;
                var pole = FefRealmBuild.Tpl("wood_pole_log", "wood_pole");
                var banner = FefRealmBuild.Tpl("piece_banner01", "piece_banner02", "piece_banner05");
                var rot = Quaternion.LookRotation(dir);
                // The Y scale sets the pole to about 2.6 m whatever the template's height. The 0.5
                // floor stops tiny or zero heights from producing a huge scale.
                if (pole != null) FefRealmBuild.PlaceBase(pole, inst.World(x, z, -0.2f), rot,
                    new Vector3(0.8f, 2.6f / Mathf.Max(0.5f, pole.B.size.y), 0.8f), parent);
                // The banner hangs at 1.4 m, pushed 0.3 m outward along the bearing. Either
                // template may be null, and then that piece is skipped.
                if (banner != null) FefRealmBuild.PlaceBase(banner, inst.World(x, z, 1.4f) + dir * 0.3f, rot, Vector3.one * 0.8f, parent);
                Posts++;
                return;
            }
        }

        /// <summary>
        /// Trophies go into the first tavern, longhouse or hall found in the layout. If there is
        /// none, the hub gets no trophies.
        /// </summary>
        private static void HubTrophies(FefRealmBuild.Instance inst, Transform parent, RCampaign c)
        {
            var tavern = inst.Realm.Layout.Structs.FirstOrDefault(s => s.Module == "tavern" || s.Module == "longhouse" || s.Module == "hall");
            if (tavern == null) return;
            Quaternion rot = Quaternion.Euler(0, -tavern.Rot, 0);
            int slot = 0;
            for (int i = 0; i < c.Chapters.Count; i++)
            {
                if (!c.Chapters[i].Done) continue;
                // The trophy is chosen by chapter index modulo the list length, so a chapter
                // always shows the same one. A missing template skips that chapter without using a
                // slot.
                var pref = FefRealmBuild.Tpl(TrophyPrefabs[i % TrophyPrefabs.Length]);
                if (pref == null) continue;
                // Slots run along one wall, 0.35 m inside it, 1.1 m apart, starting 1.2 m from the
                // left end and stopping once past 1 m from the right end. Example: a 10 m wide
                // hall starts at -3.8; slot 7 lands at 3.9 and slot 8 at 5.0 stops the loop, so
                // eight trophies fit.
                float off = -tavern.W / 2f + 1.2f + slot * 1.1f;
                if (off > tavern.W / 2f - 1f) break;
                Vector3 local = new Vector3(off, 0f, tavern.D / 2f - 0.35f);
                Vector3 rel = new Vector3(tavern.X, 0f, tavern.Z) + rot * local;
                // Each trophy is mounted 2 m up and turned 180 degrees from the hall's rotation.
                FefRealmBuild.PlaceBase(pref, inst.World(rel.x, rel.z, 2f), rot * Quaternion.Euler(0, 180f, 0), Vector3.one, parent);
                slot++;
                Trophies++;
            }
        }

        private static readonly string[] TrophyPrefabs =
        {
            "TrophyEikthyr", "TrophyGreydwarfBrute", "TrophyTroll", "TrophyDraugrElite",
            "TrophyWolf", "TrophyGoblinBrute", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen"
        };

        /// <summary>
        /// Description of the last faction banner and last wanted poster placed.
        /// </summary>
        public static string LastFaction = "", LastPoster = "";

        public static void FactionBanners(FefRealmBuild.Instance inst, Transform parent)
        {
            if (!FefLife2.On) return;
            var factions = FefRep.FactionsIn(inst.Realm);
            if (factions.Count == 0) return;
            // A faction with standing 2 or more takes priority; otherwise the first with standing
            // -2 or less is used. With neither, no banner is placed.
            string amber = factions.FirstOrDefault(f => FefRep.Standing(f) >= 2);
            string hostile = factions.FirstOrDefault(f => FefRep.Standing(f) <= -2);
            if (amber == null && hostile == null) return;
            var banner = amber != null
                ? FefRealmBuild.Tpl("piece_banner02", "piece_banner01", "piece_banner05")
                : FefRealmBuild.Tpl("piece_banner03", "piece_banner04", "piece_banner06");
            if (banner == null) return;
            // Up to two gate spots are used, fewer if GateSpots finds fewer. FactionFlags counts
            // only the banners actually placed.
            var gates = GateSpots(inst, 2);
            int placed = 0;
            foreach (var g in gates)
            {
                FefRealmBuild.PlaceBase(banner, inst.World(g.x, g.z, 0f), Quaternion.identity, Vector3.one, parent);
                placed++;
            }
            FactionFlags += placed;
            LastFaction = amber != null ? amber + " (friends)" : hostile + " (hostile)";
        }

        public static void Posters(FefRealmBuild.Instance inst, Transform parent)
        {
            string site = inst.Realm?.Site?.Id ?? "";
            // Posters only appear in realms where FefRepTest.Lived holds, or whose site id
            // contains "market" or "port".
            if (!FefLife2.On || (!FefRepTest.Lived(inst.Realm) && !site.Contains("market") && !site.Contains("port"))) return;
            var notes = new System.Collections.Generic.List<string>();
            var c = FefRealmPlus.Campaign;
            int idx = ChapterIndex(c, inst.Key);
            // The villain poster needs a named villain, an unfinished lair, and either a non-lair
            // chapter realm or the hub. The reward is 500 plus 250 per completed chapter: two done
            // gives 1000.
            if (c != null && !string.IsNullOrEmpty(c.Villain) && ((idx >= 0 && idx < c.Chapters.Count - 1) || c.Hub == inst.Key)
                && !c.Chapters[c.Chapters.Count - 1].Done)
                notes.Add("WANTED\nfor crimes against the realm:\n" + c.Villain + "\nReward: " + (500 + 250 * c.Chapters.Count(x => x.Done)) + " coins");
            if (FefRep.Notorious)
            {
                // The second poster names up to four players whenever FefRep.Notorious holds.
                var names = Player.GetAllPlayers().Where(p => p != null).Select(p => p.GetPlayerName()).Take(4).ToList();
                if (names.Count > 0) notes.Add("WANTED\nfor theft and trouble:\n" + string.Join(", ", names) + "\nReport them to the guard");
            }
            if (notes.Count == 0) return;
            var pref = FefRealmBuild.Tpl("sign");
            if (pref == null) return;
            // GateSpots walks the same spiral the banner builders use. Taking the last notes.Count
            // spots keeps posters past the first two spots. If fewer are found, startAt drops
            // toward 0 and notes beyond the found spots are not placed. Example: two notes and
            // three spots use spots 1 and 2.
            var gates = GateSpots(inst, 2 + notes.Count);
            int startAt = Mathf.Max(0, gates.Count - notes.Count);
            for (int i = 0; i < notes.Count && (startAt + i) < gates.Count; i++)
            {
                Vector3 g = gates[startAt + i];
                // Turns the sign from its spot toward the gate on the flat plane, falling back to
                // forward when the spot sits on the gate.
                Vector3 toward = FefRealmMap.GatePos(inst) - inst.Anchor - g; toward.y = 0;
                Quaternion rot = Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward);
                var gate = FefRealmBuild.PlaceBase(pref, inst.World(g.x, g.z, 1.2f), rot, Vector3.one, parent);
                gate.name = "wanted_poster";
                var pole = FefRealmBuild.Tpl("wood_pole", "wood_pole_log");
                if (pole != null)
                {
                    float ph = Mathf.Max(0.5f, pole.B.size.y);
                    // Two supports stand 0.55 m to each side and 0.12 m behind the sign, each
                    // scaled to about 1.9 m tall.
                    foreach (float side in new[] { -0.55f, 0.55f })
                    {
                        Vector3 o = rot * new Vector3(side, 0f, 0.12f);
                        FefRealmBuild.PlaceBase(pole, inst.World(g.x + o.x, g.z + o.z, -0.2f), rot,
                            new Vector3(0.6f, 1.9f / ph, 0.6f), parent);
                    }
                }
                // The collider gives the hover check something to hit, and FefPoster supplies the
                // hover text.
                var col = gate.AddComponent<BoxCollider>();
                col.size = new Vector3(1.4f, 1f, 0.3f);
                gate.AddComponent<FefPoster>().Text = notes[i];
                PostersPlaced++;
                // Newlines are flattened so the stored poster reads as one line.
                LastPoster = notes[i].Replace("\n", " ");
            }
        }

        private static void VillainBanners(FefRealmBuild.Instance inst, Transform parent)
        {
            var banner = FefRealmBuild.Tpl("piece_banner03", "piece_banner04", "piece_banner06");
            if (banner == null) return;
            var gates = GateSpots(inst, 2);
            foreach (var g in gates)
            {
                FefRealmBuild.PlaceBase(banner, inst.World(g.x, g.z, 0f), Quaternion.identity, Vector3.one, parent);
                Banners++;
            }
        }

        // Free spots around the gate.
        public static System.Collections.Generic.List<Vector3> GateSpots(FefRealmBuild.Instance inst, int n)
        {
            // Spots are kept relative to the anchor, like the x and z that inst.World takes.
            Vector3 gp = FefRealmMap.GatePos(inst) - inst.Anchor;
            var outList = new System.Collections.Generic.List<Vector3>();
            // A spiral around the gate: 0.8 radians and 0.25 m more radius per step, from 3.5 m
            // out to about 15 m over 48 tries. Spots within 3 m of an accepted one are skipped,
            // and the result may hold fewer than n.
            for (int a = 0; a < 48 && outList.Count < n; a++)
            {
                float ang = a * 0.8f;
                float dist = 3.5f + a * 0.25f;
                Vector3 p = gp + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                if (outList.Any(q => (q - p).magnitude < 3f)) continue;
                if (FefRealmBuild.Clear(inst, p.x, p.z, 0.5f)) outList.Add(p);
            }
            return outList;
        }

        // --- Campaign remarks for villagers in chapter realms.
        public static string Line(FefRealmNpc n, System.Random rng)
        {
            // A remark is given only for NPCs standing in a chapter realm of the current campaign;
            // otherwise null is returned.
            var c = FefRealmPlus.Campaign;
            var inst = FefRealm.InstanceAt(n.transform.position);
            if (c == null || inst == null) return null;
            int idx = ChapterIndex(c, inst.Key);
            if (idx < 0) return null;
            // With a villain named, one in four calls picks one of three villain lines. An empty
            // villain draws no random number here.
            if (!string.IsNullOrEmpty(c.Villain) && rng.Next(4) == 0)
                return new[]
                {
                    "They say " + c.Villain + "'s people were here last week.",
                    "Don't speak that name - " + c.Villain + " has ears everywhere.",
                    "If you're going after " + c.Villain + ", the gods go with you.",
                }[rng.Next(3)];
            // In a later chapter, one in four of the remaining calls names the first named NPC of
            // the previous chapter's cached realm.
            if (idx > 0 && rng.Next(4) == 0)
            {
                var prev = FefRep.RealmOfCached(c.Chapters[idx - 1].Realm);
                var rn = prev?.Npcs?.FirstOrDefault(x => x != null && !string.IsNullOrEmpty(x.Name));
                if (rn != null) return "My cousin " + rn.Name + " from " + prev.Name + " told me all about you.";
            }
            return null;
        }

        /// <summary>
        /// Most recent wayshrine omen text and prophecy act announcement.
        /// </summary>
        public static string LastOmen = "";
        public static string LastAct = "";
        public static void OnChapter(RCampaign c, Player p)
        {
            if (c == null || p == null) return;
            // The highest act announced so far is stored per player under a key hashed from the
            // campaign seed. Only a rise to act 1 or 2 is announced, so repeated calls do not
            // repeat it.
            int act = FefProphecy.Fulfilled(c);
            string key = "fef_act_" + (c.Seed ?? "").GetStableHashCode();
            if (act > CD.GetInt(p, key) && act < 3)
            {
                CD.Set(p, key, act.ToString(System.Globalization.CultureInfo.InvariantCulture));
                var verses = FefProphecy.Lines(c);
                // Act 1 shows "Act II" with verses[0], and act 2 shows "Act III" with verses[1]; a
                // missing verse gives an empty string.
                LastAct = "Act " + (act == 1 ? "II" : "III") + " - " + (act - 1 < verses.Length ? verses[act - 1] : "");
                if (!FairySelfTest.Running) FefLegendaryHud.Banner(act == 1 ? "Act II" : "Act III",
                    "The prophecy stirs: \"" + (act - 1 < verses.Length ? verses[act - 1] : "") + "\"");
                FairyJournal.Log(p, LastAct);
            }
        }

        /// <summary>
        /// Names of the allies last announced on arrival at the lair.
        /// </summary>
        public static string LastAllies = "";
        public static void OnArrive(FefRealmBuild.Instance inst, Player p)
        {
            var c = FefRealmPlus.Campaign;
            // Allies only answer on arrival in the final chapter's realm.
            if (c == null || c.Chapters.Count == 0 || c.Chapters[c.Chapters.Count - 1].Realm != inst.Key) return;
            // Allies are the "f:" reputation entries valued 2 or more, with the prefix stripped:
            // "f:Guild" becomes "Guild".
            var reps = FefRealmPlus.Memory.TryGetValue("_rep", out var allRep)
                ? allRep.Where(kv => kv.Key.StartsWith("f:") && FefRep.I(kv.Value) >= 2).Select(kv => kv.Key.Substring(2)).ToList()
                : new System.Collections.Generic.List<string>();
            if (reps.Count == 0) return;
            string key = "fef_allies_" + (c.Seed ?? "").GetStableHashCode();
            // The flag is set before any effect runs, so each player sees the allies once per
            // campaign seed.
            if (CD.Get(p, key, "") == "1") return;
            CD.Set(p, key, "1");
            LastAllies = string.Join(" and ", reps);
            FefV135World.Cheer(p, LastAllies + " stand with you");
            FefDm.SetInspiration(p, true);
            if (!FairySelfTest.Running) FefLegendaryHud.Banner("Allies arrive", LastAllies + " answer your call");
        }

        // --- Party split: coins by even shares ---
        public static void RegisterRpcs()
        {
            // The handler runs on the receiving client: it adds n coins to the local player's
            // inventory and shows who shared them. A registration that throws ArgumentException is
            // ignored, so calling this again does not fail.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<int, string>(Rpc, (long s, int n, string from) =>
                {
                    Player lp = Player.m_localPlayer; if (lp == null || n <= 0) return;
                    var coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                    if (coin != null) lp.GetInventory().AddItem(coin, n);
                    lp.Message(MessageHud.MessageType.Center, FefLoc.L(from + " shares " + n + " coins with you."));
                });
            }
            catch (System.ArgumentException) { }
        }

        /// <summary>
        /// Only party members within 30 m take part. Shares use integer division and the remainder
        /// stays with the splitter. Example: 100 coins and two others give a share of 33; 66 are
        /// spent, 34 are kept, and 99 is logged as the total split.
        /// </summary>
        public static string Split(Player p)
        {
            if (p == null) return "fef: no character loaded.";
            string pid = FefParty.PartyOf(p);
            if (pid == null) return "You aren't in a party.";
            var others = Player.GetAllPlayers().Where(o => o != null && o != p && FefParty.PartyOf(o) == pid
                && Vector3.Distance(o.transform.position, p.transform.position) < 30f).ToList();
            if (others.Count == 0) return "No party members within 30 m.";
            int coins = FenringTalk.CountCoins(p);
            int share = coins / (others.Count + 1);
            if (share <= 0) return "Not enough coins to split.";
            FenringTalk.SpendCoins(p, share * others.Count);
            foreach (var m in others)
            {
                // Each share is sent to the owner of that member's network object, which runs the
                // handler from RegisterRpcs.
                var owner = m.m_nview != null && m.m_nview.IsValid() ? m.m_nview.GetZDO() : null;
                if (owner != null && ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner.GetOwner(), Rpc, share, p.GetPlayerName());
            }
            FefCampaign.Log("PARTY", new[] { p.GetPlayerName() + " splits " + (share * (others.Count + 1)) + " coins " + (others.Count + 1) + " ways." });
            return "Split: " + share + " coins each with " + string.Join(", ", others.Select(m => m.GetPlayerName())) + ".";
        }

        public static void Commands()
        {
            // Registers the console command; its local handler prints the result of Split for the
            // local player.
            FefAdmin.Add("party split", "Share your coins evenly with party members within 30 m.", false)
                .Local = a => FefAdmin.Out(Split(Player.m_localPlayer));
        }
    }

    // Harmony patch on FefRealmBuild.BuildDetails: columns, trophies, faction banners and posters.
    [HarmonyLib.HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefWorld2_Build_Patch
    {
        /// <summary>
        /// Records whether the details object was missing before BuildDetails ran. The Postfix then
        /// decorates only when this call created it.
        /// </summary>
        private static void Prefix(FefRealmBuild.Instance inst, out bool __state)
            => __state = inst != null && inst.Details == null;

        /// <summary>
        /// Each step has its own try, so a failure is logged as a warning and the remaining steps
        /// still run.
        /// </summary>
        private static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            if (!__state || inst == null || inst.Details == null) return;
            try { FefWorld2.AfterDetails(inst, inst.Details.transform); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Realm Forge: world2: " + e.Message); }
            try { FefWorld2.FactionBanners(inst, inst.Details.transform); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Realm Forge: faction banners: " + e.Message); }
            try { FefWorld2.Posters(inst, inst.Details.transform); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Realm Forge: posters: " + e.Message); }
        }
    }

    // Blessing shrines give an omen from the player's deity when interacted with.
    [HarmonyLib.HarmonyPatch(typeof(FairyShrine), "Interact")]
    public static class FefOmens_Patch
    {
        /// <summary>
        /// Identifies a shrine by its kind and its rounded x and z position.
        /// </summary>
        private static string ShrineId(FairyShrine s) => "fef_poi_" + s.ShrineKind + "_"
            + Mathf.RoundToInt(s.transform.position.x) + "_" + Mathf.RoundToInt(s.transform.position.z);
        /// <summary>
        /// Captures the wayshrine's stored player value before Interact runs. The Postfix compares
        /// against it and fires an omen only when Interact changed that value.
        /// </summary>
        private static void Prefix(FairyShrine __instance, Humanoid user, out string __state)
        {
            __state = null;
            try { var p = user as Player;
                if (p != null && __instance.ShrineKind == FairyShrine.Kind.Wayshrine) __state = CD.Get(p, ShrineId(__instance)); } catch { }
        }
        private static void Postfix(FairyShrine __instance, Humanoid user, bool hold, string __state)
        {
            try
            {
                // Hold interactions and other players' interactions are ignored, as are players
                // with no deity.
                if (hold || !(user is Player p) || p != Player.m_localPlayer) return;
                if (__instance.ShrineKind != FairyShrine.Kind.Wayshrine) return;
                string god = FairyDeities.Get(p); if (god == null) return;
                if (CD.Get(p, ShrineId(__instance)) == __state) return;
                bool ok = FefAlignment.DeityCompatible(p, god);
                // Seeded by player name, deity and day, so the same player and deity get the same
                // omen all day.
                var rng = new System.Random((p.GetPlayerName() + god + (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0)).GetStableHashCode());
                string[] good = { "A raven settles on the shrine and watches you, unafraid.",
                                  "The wind turns warm, just for a moment.",
                                  "Sunlight breaks through and falls on your hands.",
                                  "The candle flame stands perfectly still." };
                string[] bad = { "The candle gutters and dies.",
                                 "A crack runs through the carving as you watch.",
                                 "The birds fall silent all at once.",
                                 "The offering bowl is found overturned." };
                // A deity compatible with your alignment (FefAlignment.DeityCompatible) never
                // turns away in anger; the display and the mechanical omen below agree.
                string line = ok ? good[rng.Next(good.Length)] : bad[rng.Next(bad.Length)] + " " + god + " is displeased with your path.";
                FefWorld2.LastOmen = line;
                // A good omen grants Inspiration one time in four, drawn after the line is chosen.
                if (ok && rng.Next(4) == 0) { FefDm.SetInspiration(p, true); line += " (Inspiration)"; }
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Omen: " + line));
                FairyJournal.Log(p, "Omen at a wayshrine: " + line);
            }
            catch { }
        }
    }

    /// <summary>
    /// Carries the text of a wanted poster; Posters sets Text when the sign is placed.
    /// </summary>
    public class FefPoster : MonoBehaviour, Hoverable
    {
        public string Text = "";

        /// <summary>
        /// The text is wrapped in a colour tag before it is passed to FefLoc.L.
        /// </summary>
        public string GetHoverText() => FefLoc.L("<color=#ffcc66>" + Text + "</color>");

        public string GetHoverName() => FefLoc.L("Wanted poster");

        public float GetHoverOffset() => 0.5f;
    }
}

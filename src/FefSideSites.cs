using BepInEx.Configuration;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace {

    /// <summary>Side sites: small places off the path, near a place's edge — a Wayside Shrine (a small
    /// blessing), an Abandoned Camp (a pocket of goods; risk: its owners come back), a Cave (a rare find,
    /// or an ambush sent to the server). Sites come from the realm's seed alone, so every client sees the
    /// same ones, and they sit clear of walls, doorways, gates and each other.</summary>
    public static class FefSideSites {
        /// <summary>Config switch for side sites.</summary>
        public static ConfigEntry<bool> Enabled;

        private static readonly string[] Kinds = new[] { "shrine", "camp", "cave" };
        private static readonly string[] Saints = new[] {
            "the Wayfarer", "the Grey Mother", "Saint Aud of the Ford", "the Lantern-Bearer",
            "the Old Oak", "the Drowned Bell" };

        /// <summary>
        /// At holds the x and z offset from the realm's anchor. World takes it back as (x, z).
        /// </summary>
        public class Site { public int Index; public string Kind; public string Name; public Vector2 At; }

        /// <summary>How many sites have been placed.</summary>
        public static int Built;
        /// <summary>This visit: how many sites you have found (for the journal).</summary>
        public static int Found;

        /// <summary>Side sites are on when the feature set is on and the switch is not turned off.</summary>
        public static bool On => FefLife2.On && (Enabled == null || Enabled.Value);

        /// <summary>The sites of this realm: one, or two for a large place, set off the campaign's heading
        /// (or a random one) — clear of walls, doorways, gates and each other. Same on every client.</summary>
        public static List<Site> Sites(FefRealmBuild.Instance inst) {
            var list = new List<Site>();
            Realm rlm = inst?.Realm;
            // With no layout or site, a deep anchor, a sea or a tavern, the realm gets no sites,
            // and Place builds nothing.
            if (!On || rlm?.Layout == null || rlm.Site == null || rlm.AnchorMode == "deep" || inst.Sea || (rlm.Site.Kind ?? "") == "tavern") return list;
            RCampaign camp = FefRealmPlus.Campaign;
            float bearing;
            // The seed and the "sidesites" tag fix the draw sequence for every client. Any change
            // to the number or order of rng draws below moves every site, and stored "sideN"
            // states would then belong to different places.
            var rng = new RealmRng(rlm.Seed, "sidesites");
            if (camp != null && camp.Chapters.Count > 0) {
                int me = FairyRace.FefWorld2.ChapterIndex(camp, inst.Key);
                bool hub = camp.Hub == inst.Key;
                // Sites appear only in the hub or a realm that is one of the campaign's chapters.
                if (me < 0 && !hub) return list;
                // The hub faces the current chapter and a chapter faces the next one. The index is
                // clamped so the last chapter faces itself.
                int end = Mathf.Clamp(hub ? camp.Current : me + 1, 0, camp.Chapters.Count - 1);
                bearing = FairyRace.FefWorld2.Bearing(camp, end);
            } else bearing = (float)rng.Range(0, 360);
            float ringR = rlm.Layout.R;
            // A ring radius above 90 gets a second site.
            int count = ringR > 90 ? 2 : 1;
            for (int n = 0; n < count; n++) {
                // The modulo keeps the index in range even if F returns exactly 1. The order of
                // Kinds decides which draw gives which kind.
                string kind = Kinds[(int)(rng.F() * Kinds.Length) % Kinds.Length];
                // try sides and distances off the heading until one is clear: off every cell and wall,
                // out of doorways, away from gates and previous sites.
                for (int tries = 0; tries < 24; tries++) {
                    // The first site swings left of the heading and the second right, by 25 to 60
                    // degrees. Each retry turns 7 degrees further. Example: heading 90, n 0, draw
                    // 10, try 3 gives 90 - 35 + 21 = 76.
                    float brg = bearing + (n == 0 ? -1 : 1) * (25f + (float)rng.Range(0, 35)) + tries * 7f;
                    // The site sits at 0.66 to 0.84 of the ring radius. With R 100 that is 66 to
                    // 84 out from the centre.
                    float dist = ringR * (0.66f + (float)rng.Range(0, 0.18));
                    Vector3 dir = Quaternion.Euler(0, brg, 0) * Vector3.forward;
                    float lx = dir.x * dist, lz = dir.z * dist;
                    if (!FefRealmBuild.Clear(inst, lx, lz, 5.5f)) continue;
                    if (FefRealmBuild.InDoorway(inst, lx, lz, 5f)) continue;   // inside a doorway
                    if (FefRealmBuild.NearGate(inst, lx, lz, 12)) continue;   // near a gate
                    if (rlm.Layout.Walls.Any(w => FefRealmGen.SegDist(lx, lz, w.A, w.B) < 7)) continue;   // near a wall
                    // Sites stay at least 20 apart.
                    if (list.Any(s => (s.At - new Vector2(lx, lz)).magnitude < 20)) continue;
                    // The saint is drawn only for a placed shrine, so this draw shifts all later
                    // draws.
                    string nm = kind == "shrine" ? "the wayside shrine of " + Saints[(int)(rng.F() * Saints.Length) % Saints.Length]
                        : kind == "camp" ? "an abandoned camp" : "a cave in the rocks";
                    // Index is the pass number n, not the list position. If every try of pass 0
                    // fails, site 1 can exist without site 0, and it keeps its "side1" memory key.
                    list.Add(new Site { Index = n, Kind = kind, Name = nm, At = new Vector2(lx, lz) });
                    break;
                }
            }
            return list;
        }

        /// <summary>Memory entry "state:kind" — states: found, done, fought, woke.
        /// No entry = never seen.</summary>
        public static string State(string key, int i) {
            // A missing entry gives "". A value without a colon is returned whole.
            string s = FefRealmPlus.Get(key, "side" + i) ?? "";
            int p = s.IndexOf(':');
            s = p < 0 ? s : s.Substring(0, p);
            // A state sent but not yet echoed back stands in until memory changes.
            if (Pending.TryGetValue(key + "|side" + i, out string[] sent)) { if (sent[0] == s) return sent[1]; Pending.Remove(key + "|side" + i); }
            return s;
        }
        private static readonly Dictionary<string, string[]> Pending = new Dictionary<string, string[]>();
        public static void SetState(string key, int i, string state, string kind) {
            string s = FefRealmPlus.Get(key, "side" + i) ?? "";
            Pending[key + "|side" + i] = new[] { s.IndexOf(':') < 0 ? s : s.Substring(0, s.IndexOf(':')), state };
            // The kind follows the colon so the journal can name a site without rebuilding it.
            FefRealmPlus.Send("set|" + key + "|side" + i + "|" + state + ":" + kind);
        }

        /// <summary>Build the sites under parent.</summary>
        public static void Place(FefRealmBuild.Instance inst, Transform parent) {
            foreach (Site s in Sites(inst)) {
                Vector3 p = inst.World(s.At.x, s.At.y, 0);
                // a site gets a clearing — remove any wild tree or stub standing in its footprint.
                Physics.SyncTransforms();
                foreach (Collider h in Physics.OverlapSphere(p + Vector3.up, 3.6f, ~0, QueryTriggerInteraction.Ignore)) {
                    if (h == null) continue;
                    Transform top = null;
                    // The walk stops at parent and keeps the outermost matching ancestor, so the
                    // whole tree goes, not just the collider that was hit.
                    for (Transform x = h.transform; x != null && x != parent; x = x.parent) {
                        string n = x.name.ToLowerInvariant();
                        if (n.Contains("oak") || n.Contains("beech") || n.Contains("pine") || n.Contains("birch")
                            || n.Contains("tree") || n.Contains("stub") || n.Contains("bush") || n.Contains("shrub")) top = x;
                    }
                    // A root object is never removed. Destroy waits for the end of the frame, so
                    // deactivating first clears the tree at once.
                    if (top != null && top.parent != null) { top.gameObject.SetActive(false); Object.Destroy(top.gameObject); }
                }
                var go = new GameObject("side_" + s.Kind);
                go.transform.SetParent(parent, false);
                go.transform.position = p;
                // The stable hash of key plus index turns each site the same way on every client.
                Quaternion rot = Quaternion.Euler(0, Mathf.Abs((inst.Key + s.Index).GetStableHashCode()) % 360, 0);
                go.transform.rotation = rot;
                // The interaction box floats above this piece. Camps and caves without one use the
                // site point.
                GameObject hit = null;
                switch (s.Kind) {
                    case "shrine": {
                        // a low standing stone + a small brazier — a blessing in the woods.
                        var st = FefRealmBuild.Tpl(new[] { "Runestone_Meadows", "Runestone_BlackForest", "stone_wall_1x1", "Rock_3" });
                        // Rocks and wall blocks are squeezed to a slab. Runestones are shrunk
                        // evenly.
                        if (st != null) { hit = FefRealmBuild.PlaceBase(st, p, rot, st.Name.StartsWith("Rock") || st.Name.StartsWith("stone") ? new Vector3(1, 1.2f, 0.6f) : Vector3.one * 0.8f, go.transform); }
                        var fp = FefRealmBuild.Tpl(new[] { "piece_brazierfloor01", "fire_pit" });
                        if (fp != null) FefRealmBuild.PlaceBase(fp, p + rot * new Vector3(0, 0, -1.6f), rot, Vector3.one * 0.8f, go.transform);
                        Glow(go.transform, p + Vector3.up * 1.6f, new Color(1f, 0.85f, 0.55f), 7f);
                        break;
                    }
                    case "camp": {
                        var fp = FefRealmBuild.Tpl(new[] { "fire_pit", "piece_campfire" });
                        if (fp != null) FefRealmBuild.PlaceBase(fp, p, rot, Vector3.one, go.transform);
                        var tent = new GameObject("side_tent"); tent.transform.SetParent(go.transform, false);
                        tent.transform.SetPositionAndRotation(p + rot * new Vector3(2.6f, 0, 0), rot * Quaternion.Euler(0, 90, 0));
                        FefRealmBuild.Tent(tent.transform, 2.6f, 2.2f);
                        var box = FefRealmBuild.Tpl(new[] { "piece_chest_wood", "barrell" });
                        // The chest sits off the site point, so it is set onto the ground at its
                        // own spot.
                        if (box != null) hit = FefRealmBuild.PlaceBase(box, OnGround(inst, p + rot * new Vector3(-1.8f, 0, 0.8f)), rot, Vector3.one, go.transform);
                        break;
                    }
                    default: {
                        // a cave: two rocks framing a mouth, a dim light inside.
                        var rock = FefRealmBuild.Tpl(new[] { "rock4_forest", "Rock_4", "rock1_mountain", "Rock_3" });
                        if (rock != null) { FefRealmBuild.PlaceBase(rock, p + rot * new Vector3(-2.4f, 0, 1f), rot, Vector3.one * 0.6f, go.transform); FefRealmBuild.PlaceBase(rock, p + rot * new Vector3(2.4f, 0, 1f), rot * Quaternion.Euler(0, 160, 0), Vector3.one * 0.6f, go.transform); }
                        Glow(go.transform, p + rot * new Vector3(0, 1f, 1.5f), new Color(0.35f, 0.45f, 0.8f), 4f);
                        break;
                    }
                }
                var tr = new GameObject("side_site"); tr.transform.SetParent(go.transform, false);
                tr.transform.position = hit != null ? hit.transform.position + Vector3.up * 0.8f : p + Vector3.up;
                var box2 = tr.AddComponent<BoxCollider>(); box2.size = new Vector3(1.6f, 1.8f, 1.6f);
                tr.layer = LayerMask.NameToLayer("piece_nonsolid");
                var site = tr.AddComponent<FefSideSite>();
                // Level is never below 1, so rewards and check difficulties keep their base value.
                site.Key = inst.Key; site.Index = s.Index; site.Kind = s.Kind; site.Name = s.Name; site.Level = Mathf.Max(1, inst.Realm.Level);
                Built++;
            }
        }

        private static Vector3 OnGround(FefRealmBuild.Instance inst, Vector3 p) {
            // Ground takes offsets from the anchor and returns a height relative to the anchor's
            // y.
            p.y = inst.Anchor.y + inst.Ground(p.x - inst.Anchor.x, p.z - inst.Anchor.z);
            return p;
        }

        private static void Glow(Transform parent, Vector3 at, Color c, float range) {
            var go = new GameObject("side_glow"); go.transform.SetParent(parent, false); go.transform.position = at;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = c; l.range = range; l.intensity = 1.1f; l.shadows = LightShadows.None;
        }

        /// <summary>The journal's list of side sites found.</summary>
        public static string Text() {
            var got = new List<string>();
            // The length limit admits "side0" to "side9" and skips any longer key starting with
            // "side".
            foreach (var kv in FefRealmPlus.Memory) foreach (var e in kv.Value.Where(x => x.Key.StartsWith("side") && x.Key.Length <= 6)) {
                string disp = e.Value ?? "", k = disp, kind = "site";
                int p = disp.IndexOf(':');
                if (p >= 0) { k = disp.Substring(0, p); kind = disp.Substring(p + 1); }
                if (k.Length == 0) continue;
                // "found" and any unknown state read as not yet explored.
                got.Add("  " + FefRealmPlus.RealmName(kv.Key) + ": a " + kind + " - " + (k == "done" ? "seen to" : k == "fought" ? "its owners came back; search it again" : k == "woke" ? "something woke in it; try again" : "found, not yet explored"));
            }
            return got.Count == 0
                ? ("No side sites found yet. Walk out to the edges of the places you visit - shrines, camps and caves lie off the road." + (On ? "" : " ([3 Realm Forge] SideSites is off.)"))
                : "Side sites found:\n" + string.Join("\n", got);
        }
    }

    /// <summary>One side site — discovery, hover text and use.</summary>
    public class FefSideSite : MonoBehaviour, Hoverable, Interactable {
        public string Key, Kind, Name;
        public int Index, Level;
        private float m_next;
        private bool m_sent;

        private string St => FefSideSites.State(Key, Index);

        private void Update() {
            if (Time.time < m_next) return;
            m_next = Time.time + 1.0f;
            // Any stored state, set by any client, means the site is already known.
            if (m_sent || St.Length > 0) return;
            Player p = Player.m_localPlayer;
            if (p == null || Vector3.Distance(p.transform.position, transform.position) > 18f) return;
            // This is set before the state comes back from the server, so the message is not
            // re-sent every second.
            m_sent = true;   // once per client per visit
            FefSideSites.SetState(Key, Index, "found", Kind);
            FefSideSites.Found++;
            string msg = "You discover " + Name + ".";
            p.Message(MessageHud.MessageType.Center, FefLoc.L(msg));
            // A journal failure must not stop discovery.
            try { FairyJournal.Log(p, msg); } catch { }
        }

        public string GetHoverText() {
            string s = St;
            string act = Kind == "shrine" ? "Pray" : Kind == "camp" ? (s == "fought" ? "Search the camp" : "Search the camp") : "Explore the cave";
            string sub = s == "done" ? (Kind == "shrine" ? "(the candles are cold)" : "(picked clean)")
                : "[<color=yellow><b>$KEY_Use</b></color>] " + act;
            return FefLoc.L(FefRealmNpc.Loc(FefCaravanRoutes.Cap(Name) + "\n" + sub));
        }
        public string GetHoverName() => FefLoc.L(FefCaravanRoutes.Cap(Name));
        public float GetHoverOffset() => 1.0f;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool Interact(Humanoid user, bool hold, bool alt) {
            // Only the local player's tap counts. A held key does nothing.
            if (hold || !(user is Player p) || p != Player.m_localPlayer) return false;
            Last = Use(p);
            p.Message(MessageHud.MessageType.Center, FefLoc.L(Last));
            FefDiceLog.Add(Last);
            return true;
        }

        /// <summary>
        /// This is shared by all sites and holds the latest result from any of them.
        /// </summary>
        public static string Last = "";

        /// <summary>The result of using the site — shrine blessing, camp search or ambush, cave find or ambush.</summary>
        public string Use(Player p) {
            string s = St;
            if (s == "done")
                return Kind == "shrine" ? "The shrine is quiet. Its blessing has been given." : "There's nothing more here.";
            if (FairyRace.FefCombat.Active && FairyRace.FefCombat.InFight(transform.position)) return "Not in the middle of a fight!";
            int tier = FefRealmPlus.TierOf(Level);
            switch (Kind) {
                case "shrine": {
                    // a little blessing for a Religion check; either way the shrine is spent.
                    bool ok = FefSkills.Check(p, Skill.Religion, 10 + Level / 2, "Prayer", out string note, quiet: false);
                    // The shrine is spent before the roll is read, so a failed prayer also uses it
                    // up.
                    FefSideSites.SetState(Key, Index, "done", Kind);
                    if (!ok) return "You kneel, but the words won't come. (" + note + ")";
                    FefDm.SetInspiration(p, true);
                    FairyRace.FefV135World.Cheer(p, null);
                    // At Level 3 this gives 14 coins.
                    int dup = 5 + 3 * Level;
                    FefGames.GiveCoins(p, dup);
                    return "A warmth settles on you: Inspiration, and Good Cheer. Under the offering stone: " + dup + " coins. (" + note + ")";
                }
                case "camp": {
                    // the first search brings the owners back; once they are gone the camp can be looted.
                    if (s == "fought") {
                        if (HostileNear(25)) return "Not with them still about!";
                        FefSideSites.SetState(Key, Index, "done", Kind);
                        // At Level 2 this gives 20 coins.
                        int n = 10 + 5 * Level;
                        FefGames.GiveCoins(p, n);
                        var loot = FefShop.Pool(tier).Where(w => !w.Ammo && (w.Kind == "w" || w.Kind == "r" || w.Kind == "s")).ToList();
                        string ex = "";
                        if (loot.Count > 0) { var g = loot[UnityEngine.Random.Range(0, loot.Count)]; FefRealmPlus.GiveItem(p, g.Prefab); ex = " and " + FefRealmPlus.ItemName(g.Prefab); }
                        return "You turn the camp over: " + n + " coins" + ex + ".";
                    }
                    // The first search gives nothing. It marks the camp "fought" so the next
                    // search loots it.
                    FefSideSites.SetState(Key, Index, "fought", Kind);
                    Vector3 cc = transform.position;
                    // Fields are kind, key, x, y, z, site and player, separated by "|". F writes
                    // invariant numbers so the server can parse them under any locale.
                    FairyRace.FefV170World.ToServer("ambush|camp|" + Key + "|" + F(cc.x) + "|" + F(cc.y) + "|" + F(cc.z) + "|side" + Index + "|" + FairyRace.FefV170World.Esc(p.GetPlayerName()));
                    return "Footsteps behind you - the camp's owners are back!";
                }
                default: {
                    // a cave: no exploring while whatever woke in it is still near.
                    if (s == "woke" && HostileNear(25)) return "Whatever woke in there is still about!";
                    // At Level 6 the difficulty is 13.
                    bool ok = FefSkills.Check(p, Skill.Survival, 11 + Level / 3, "Cave", out string note, quiet: false);
                    if (!ok) {
                        // the cave wakes: an ambush is sent to the server.
                        FefSideSites.SetState(Key, Index, "woke", Kind);
                        Vector3 cc = transform.position;
                        FairyRace.FefV170World.ToServer("ambush|cave|" + Key + "|" + F(cc.x) + "|" + F(cc.y) + "|" + F(cc.z) + "|side" + Index + "|" + FairyRace.FefV170World.Esc(p.GetPlayerName()));
                        return "You stumble in the dark, and something stirs. (" + note + ")";
                    }
                    FefSideSites.SetState(Key, Index, "done", Kind);
                    int coins = 8 + 4 * Level;
                    FefGames.GiveCoins(p, coins);
                    // Each gem in turn wins on a 60% roll, skipping prefabs that are missing. With
                    // all present: Amber 60%, AmberPearl 24%, Ruby 9.6%, SilverNecklace 3.84%,
                    // none 2.56%.
                    string fin = new[] { "Amber", "AmberPearl", "Ruby", "SilverNecklace" }
                        .FirstOrDefault(x => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(x) != null && UnityEngine.Random.value < 0.6f);
                    if (fin != null) FefRealmPlus.GiveItem(p, fin);
                    return "Deep in the cave: an old cache, " + coins + " coins" + (fin != null ? " and " + FefRealmPlus.ItemName(fin) : "") + ". (" + note + ")";
                }
            }
        }

        /// <summary>A living, untamed enemy of the local player within r of this site.</summary>
        private bool HostileNear(float r) {
            Player me = Player.m_localPlayer;
            if (me == null) return false;
            foreach (Character c in Character.GetAllCharacters()) {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, transform.position) > r) continue;
                // A failing enemy check counts as not a foe.
                bool foe; try { foe = BaseAI.IsEnemy(me, c); } catch { foe = false; }
                if (foe) return true;
            }
            return false;
        }

        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}

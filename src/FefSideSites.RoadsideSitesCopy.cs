/*
 * Places up to two off-road side sites in a realm instance and tracks how far each has been
 * explored. FefSideSites.Sites derives positions from the realm seed and campaign bearing. Place
 * turns each site into props, a light and a trigger object carrying a FefSideSite, and Text
 * summarises the states stored in FefRealmPlus.Memory. State and SetState share the Pending table,
 * so a state just sent to the server wins over the older remembered value until memory changes. A
 * FefSideSite marks itself found when the local player comes within 18 units, and Use then
 * resolves a prayer, a camp search or a cave with skill checks, rewards and ambush requests sent
 * to the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // Side sites: a shrine, camp or cave off the road near the edge of a realm.
    public static class FefSideSites
    {
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Running totals: Built grows once per site built in Place, Found once per discovery in
        /// FefSideSite.Update; nothing in this file resets them.
        /// </summary>
        public static int Built;
        public static int Found;

        /// <summary>
        /// The kind strings chosen here are compared literally by Place, Use and the hover text, so
        /// they must stay in step.
        /// </summary>
        private static readonly string[] Kinds = new string[] { "shrine", "camp", "cave" };
        private static readonly string[] Saints = new string[] { "the Wayfarer", "the Grey Mother", "Saint Aud of the Ford", "the Lantern-Bearer", "the Old Oak", "the Drowned Bell" };

        /// <summary>
        /// A null Enabled entry counts as on, but FefLife2.On must hold as well.
        /// </summary>
        public static bool On
        {
            get { return FefLife2.On && (Enabled == null || Enabled.Value); }
        }

        public class Site
        {
            public int Index;
            public string Kind;
            public string Name;
            public Vector2 At;
        }

        /// <summary>
        /// Returns an empty list when the feature is off, the realm has no layout or site, anchors
        /// deep, is a sea instance or its site is a tavern. Otherwise the RealmRng is seeded from
        /// the realm seed and a fixed tag, and every draw below comes from it in a fixed order.
        /// </summary>
        public static List<Site> Sites(FefRealmBuild.Instance inst)
        {
            List<Site> sites = new List<Site>();
            Realm realm = inst != null ? inst.Realm : null;
            if (!On || realm?.Layout == null || realm.Site == null || realm.AnchorMode == "deep" || inst.Sea || (realm.Site.Kind ?? "") == "tavern")
                return sites;

            RCampaign campaign = FefRealmPlus.Campaign;
            RealmRng rng = new RealmRng(realm.Seed, "sidesites");
            float bearing;
            // With a campaign, the bearing points toward the next chapter: the hub uses
            // campaign.Current, and a chapter realm uses its index plus one, clamped to the last
            // chapter (chapter 2 of 3 gives 3, clamped to 2). A realm that is neither in the
            // chapters nor the hub gets no sites.
            if (campaign != null && campaign.Chapters.Count > 0)
            {
                int chapter = FefWorld2.ChapterIndex(campaign, inst.Key);
                bool hub = campaign.Hub == inst.Key;
                if (chapter < 0 && !hub) return sites;
                int next = Mathf.Clamp(hub ? campaign.Current : chapter + 1, 0, campaign.Chapters.Count - 1);
                bearing = FefWorld2.Bearing(campaign, next);
            }
            else
            {
                bearing = (float)rng.Range(0d, 360d);
            }

            float radius = (float)realm.Layout.R;
            // A layout radius above 90 gives two sites, any other radius gives one.
            int count = radius > 90f ? 2 : 1;
            for (int k = 0; k < count; k++)
            {
                // Taking the result modulo the length keeps the index inside the array even if F
                // returns exactly 1.
                string kind = Kinds[(int)(rng.F() * Kinds.Length) % Kinds.Length];
                for (int attempt = 0; attempt < 24; attempt++)
                {
                    // The first site swings left of the bearing and the second right, by 25 to 60
                    // degrees redrawn on each attempt, plus 7 degrees per failed attempt. With
                    // bearing 90, k 0 and a draw of 10, attempt 0 tries 55 degrees.
                    float angle = bearing + (k == 0 ? -1f : 1f) * (25f + (float)rng.Range(0d, 35d)) + attempt * 7f;
                    // The distance is 66% to 84% of the radius; with R 100 that is 66 to 84 units
                    // from the centre.
                    float dist = radius * (0.66f + (float)rng.Range(0d, 0.18));
                    // Rotating forward by the yaw gives (sin angle, 0, cos angle), so 0 degrees
                    // points along +z and 90 along +x.
                    Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                    float x = dir.x * dist;
                    float z = dir.z * dist;
                    // A spot needs 3.5 units of clearance, 12 units from any gate and 20 from
                    // sites already accepted. If all 24 attempts fail that site is dropped, so a
                    // realm can end with fewer sites than count, and the second site keeps Index 1
                    // even when the first is missing.
                    if (FefRealmBuild.Clear(inst, x, z, 3.5f, null) && !FefRealmBuild.NearGate(inst, x, z, 12d)
                        && !sites.Any(s => (s.At - new Vector2(x, z)).magnitude < 20f))
                    {
                        // The saint is drawn only for an accepted shrine, so the kind decides how
                        // many draws later sites see.
                        string name = kind == "shrine" ? "the wayside shrine of " + Saints[(int)(rng.F() * Saints.Length) % Saints.Length]
                                    : kind == "camp" ? "an abandoned camp"
                                    : "a cave in the rocks";
                        sites.Add(new Site { Index = k, Kind = kind, Name = name, At = new Vector2(x, z) });
                        break;
                    }
                }
            }
            return sites;
        }

        /// <summary>
        /// Memory stores "state:kind" under "side" plus the index; only the part before the colon
        /// is the state, and an absent entry yields an empty string.
        /// </summary>
        public static string State(string key, int i)
        {
            string value = FefRealmPlus.Get(key, "side" + i) ?? "";
            int colon = value.IndexOf(':');
            string state = colon < 0 ? value : value.Substring(0, colon);
            string[] pending;
            // pending[0] is the memory state seen when the change was sent and pending[1] is the
            // state sent.
            if (Pending.TryGetValue(key + "|side" + i, out pending))
            {
                // A state sent but not yet echoed back stands in until memory changes.
                if (pending[0] == state) return pending[1];
                Pending.Remove(key + "|side" + i);
            }
            return state;
        }

        /// <summary>
        /// Keyed by realm key, "|side" and the site index, matching State and SetState.
        /// </summary>
        private static readonly Dictionary<string, string[]> Pending = new Dictionary<string, string[]>();

        public static void SetState(string key, int i, string state, string kind)
        {
            string value = FefRealmPlus.Get(key, "side" + i) ?? "";
            int colon = value.IndexOf(':');
            // Captures the current memory state first, so State can tell when the server's echo
            // has replaced it.
            Pending[key + "|side" + i] = new string[] { colon < 0 ? value : value.Substring(0, colon), state };
            // The "state:kind" payload is the same format State and Text split on the colon.
            FefRealmPlus.Send("set|" + key + "|side" + i + "|" + state + ":" + kind);
        }

        /// <summary>
        /// Builds one root object per site under parent. Each prop comes from the first template
        /// found in its list, and a missing template just leaves that prop out.
        /// </summary>
        public static void Place(FefRealmBuild.Instance inst, Transform parent)
        {
            foreach (Site site in Sites(inst))
            {
                Vector3 pos = inst.World(site.At.x, site.At.y, 0f);
                GameObject root = new GameObject("side_" + site.Kind);
                root.transform.SetParent(parent, false);
                root.transform.position = pos;
                // The yaw comes from a stable hash of the realm key and site index, so a site
                // faces the same way on every rebuild; Abs then modulo 360 keeps it between 0 and
                // 359.
                Quaternion rot = Quaternion.Euler(0f, Mathf.Abs(StringExtensionMethods.GetStableHashCode(inst.Key + site.Index)) % 360, 0f);
                root.transform.rotation = rot;
                GameObject main = null;

                if (site.Kind == "shrine")
                {
                    RealmTpl stone = FefRealmBuild.Tpl(new string[] { "Runestone_Meadows", "Runestone_BlackForest", "stone_wall_1x1", "Rock_3" });
                    if (stone != null)
                    {
                        // Runestones are scaled down evenly, while the wall or rock fallbacks are
                        // stretched to 1.2 high and 0.6 deep.
                        Vector3 scale = !stone.Name.StartsWith("Rock") && !stone.Name.StartsWith("stone")
                            ? Vector3.one * 0.8f
                            : new Vector3(1f, 1.2f, 0.6f);
                        main = FefRealmBuild.PlaceBase(stone, pos, rot, scale, root.transform);
                    }
                    RealmTpl brazier = FefRealmBuild.Tpl(new string[] { "piece_brazierfloor01", "fire_pit" });
                    if (brazier != null)
                        FefRealmBuild.PlaceBase(brazier, pos + rot * new Vector3(0f, 0f, -1.6f), rot, Vector3.one * 0.8f, root.transform);
                    Glow(root.transform, pos + Vector3.up * 1.6f, new Color(1f, 0.85f, 0.55f), 7f);
                }
                else if (site.Kind == "camp")
                {
                    RealmTpl fire = FefRealmBuild.Tpl(new string[] { "fire_pit", "piece_campfire" });
                    if (fire != null)
                        FefRealmBuild.PlaceBase(fire, pos, rot, Vector3.one, root.transform);
                    GameObject tent = new GameObject("side_tent");
                    tent.transform.SetParent(root.transform, false);
                    // The tent stands 2.6 units to the site's right and is turned a quarter turn
                    // from the site's facing.
                    tent.transform.SetPositionAndRotation(pos + rot * new Vector3(2.6f, 0f, 0f), rot * Quaternion.Euler(0f, 90f, 0f));
                    FefRealmBuild.Tent(tent.transform, 2.6f, 2.2f);
                    RealmTpl chest = FefRealmBuild.Tpl(new string[] { "piece_chest_wood", "barrell" });
                    if (chest != null)
                        main = FefRealmBuild.PlaceBase(chest, pos + rot * new Vector3(-1.8f, 0f, 0.8f), rot, Vector3.one, root.transform);
                }
                else
                {
                    // The cave mouth is two copies of one rock, 2.4 units either side and one unit
                    // forward, the second turned 160 degrees. No main object is set, so the
                    // trigger ends up one unit above the root.
                    RealmTpl rock = FefRealmBuild.Tpl(new string[] { "rock4_forest", "Rock_4", "rock1_mountain", "Rock_3" });
                    if (rock != null)
                    {
                        FefRealmBuild.PlaceBase(rock, pos + rot * new Vector3(-2.4f, 0f, 1f), rot, Vector3.one * 0.6f, root.transform);
                        FefRealmBuild.PlaceBase(rock, pos + rot * new Vector3(2.4f, 0f, 1f), rot * Quaternion.Euler(0f, 160f, 0f), Vector3.one * 0.6f, root.transform);
                    }
                    Glow(root.transform, pos + rot * new Vector3(0f, 1f, 1.5f), new Color(0.35f, 0.45f, 0.8f), 4f);
                }

                GameObject trigger = new GameObject("side_site");
                trigger.transform.SetParent(root.transform, false);
                // The trigger rises 0.8 above the stone or chest when one was placed, otherwise it
                // sits one unit above the site centre.
                trigger.transform.position = main != null ? main.transform.position + Vector3.up * 0.8f : pos + Vector3.up * 1f;
                trigger.AddComponent<BoxCollider>().size = new Vector3(1.6f, 1.8f, 1.6f);
                trigger.layer = LayerMask.NameToLayer("piece_nonsolid");
                FefSideSite s = trigger.AddComponent<FefSideSite>();
                s.Key = inst.Key;
                s.Index = site.Index;
                s.Kind = site.Kind;
                s.Name = site.Name;
                // The level is at least 1, so skill targets and coin rewards never use zero or a
                // negative level.
                s.Level = Mathf.Max(1, inst.Realm.Level);
                Built++;
            }
        }

        /// <summary>
        /// An unshadowed point light at intensity 1.1, parented so it is removed with the site.
        /// </summary>
        private static void Glow(Transform parent, Vector3 at, Color c, float range)
        {
            GameObject go = new GameObject("side_glow");
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = c;
            light.range = range;
            light.intensity = 1.1f;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Walks every realm in memory. The key filter takes "side" with at most two more
        /// characters, and a value without a colon is shown as kind "site". Empty states are
        /// skipped, and any state other than done, fought or woke reads as found but not explored.
        /// </summary>
        public static string Text()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, Dictionary<string, string>> realm in FefRealmPlus.Memory)
            {
                foreach (KeyValuePair<string, string> entry in realm.Value.Where(x => x.Key.StartsWith("side") && x.Key.Length <= 6))
                {
                    string value = entry.Value ?? "";
                    int colon = value.IndexOf(':');
                    string state = colon >= 0 ? value.Substring(0, colon) : value;
                    string kind = colon >= 0 ? value.Substring(colon + 1) : "site";
                    if (state.Length == 0) continue;
                    lines.Add("  " + FefRealmPlus.RealmName(realm.Key) + ": a " + kind + " - "
                        + (state == "done" ? "seen to"
                         : state == "fought" ? "its owners came back; search it again"
                         : state == "woke" ? "something woke in it; try again"
                         : "found, not yet explored"));
                }
            }
            if (lines.Count != 0)
                return "Side sites found:\n" + string.Join("\n", lines);
            return "No side sites found yet. Walk out to the edges of the places you visit - shrines, camps and caves lie off the road." + (On ? "" : " ([3 Realm Forge] SideSites is off.)");
        }
    }

    public class FefSideSite : MonoBehaviour, Hoverable, Interactable
    {
        public string Key;
        public string Kind;
        public string Name;
        public int Index;
        public int Level;
        /// <summary>
        /// Text of the most recent Interact result, shared by every site.
        /// </summary>
        public static string Last = "";

        /// <summary>
        /// m_next limits the discovery check to once per second; m_sent stops a second discovery
        /// before the server echo arrives.
        /// </summary>
        private float m_next;
        private bool m_sent;

        private string St
        {
            get { return FefSideSites.State(Key, Index); }
        }

        private void Update()
        {
            if (Time.time < m_next) return;
            m_next = Time.time + 1f;
            // Any stored or pending state means the site is already known.
            if (m_sent || St.Length > 0) return;
            Player player = Player.m_localPlayer;
            if (player == null || Vector3.Distance(player.transform.position, transform.position) > 18f) return;
            m_sent = true;
            FefSideSites.SetState(Key, Index, "found", Kind);
            FefSideSites.Found++;
            string msg = "You discover " + Name + ".";
            player.Message(MessageHud.MessageType.Center, FefLoc.L(msg), 0, null, false);
            // A journal failure is ignored so the discovery still counts.
            try { FairyJournal.Log(player, msg); } catch { }
        }

        public string GetHoverText()
        {
            string state = St;
            string action = Kind == "shrine" ? "Pray" : Kind == "camp" ? "Search the camp" : "Explore the cave";
            // Only done changes the prompt; found, fought and woke all still offer the action.
            string line = state == "done"
                ? (Kind == "shrine" ? "(the candles are cold)" : "(picked clean)")
                : "[<color=yellow><b>$KEY_Use</b></color>] " + action;
            return FefLoc.L(FefRealmNpc.Loc(FefCaravanRoutes.Cap(Name) + "\n" + line));
        }

        public string GetHoverName()
        {
            return FefLoc.L(FefCaravanRoutes.Cap(Name));
        }

        public float GetHoverOffset()
        {
            return 1f;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap by the local player acts; held use and other users are refused.
            if (hold) return false;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return false;
            Last = Use(player);
            player.Message(MessageHud.MessageType.Center, FefLoc.L(Last), 0, null, false);
            FefDiceLog.Add(Last);
            return true;
        }

        /// <summary>
        /// Returns the message to show and advances the site's state: shrines finish in one use,
        /// camps go found, fought, done, and caves go to woke on a failed check, retry and finish
        /// on success.
        /// </summary>
        public string Use(Player p)
        {
            string state = St;
            if (state == "done")
                return Kind == "shrine" ? "The shrine is quiet. Its blessing has been given." : "There's nothing more here.";
            if (FefCombat.Active && FefCombat.InFight(transform.position))
                return "Not in the middle of a fight!";
            int tier = FefRealmPlus.TierOf(Level);

            if (Kind == "shrine")
            {
                string roll;
                // The target is 10 plus half the level, rounded down: level 5 gives 12. The state
                // is set to done before the outcome is read, so a failed prayer still uses up the
                // shrine.
                bool ok = FefSkills.Check(p, Skill.Religion, 10 + Level / 2, "Prayer", out roll, 0, true);
                FefSideSites.SetState(Key, Index, "done", Kind);
                if (!ok)
                    return "You kneel, but the words won't come. (" + roll + ")";
                FefDm.SetInspiration(p, true);
                FefV135World.Cheer(p, null);
                // Level 4 yields 5 + 12 = 17 coins.
                int coins = 5 + 3 * Level;
                FefGames.GiveCoins(p, coins);
                return "A warmth settles on you: Inspiration, and Good Cheer. Under the offering stone: " + coins + " coins. (" + roll + ")";
            }

            if (Kind == "camp")
            {
                // The first search only marks the camp fought and asks the server for an ambush;
                // loot comes on a later search once no hostile is within 25 units.
                if (state != "fought")
                {
                    FefSideSites.SetState(Key, Index, "fought", Kind);
                    Vector3 at = transform.position;
                    // The ambush request carries kind, realm key, position at two decimals, site
                    // key and escaped player name, separated by pipes.
                    FefV170World.ToServer("ambush|camp|" + Key + "|" + F(at.x) + "|" + F(at.y) + "|" + F(at.z) + "|side" + Index + "|" + FefV170World.Esc(p.GetPlayerName()));
                    return "Footsteps behind you - the camp's owners are back!";
                }
                if (HostileNear(25f))
                    return "Not with them still about!";
                FefSideSites.SetState(Key, Index, "done", Kind);
                int coins = 10 + 5 * Level;
                FefGames.GiveCoins(p, coins);
                // One random weapon-, r- or s-kind ware from the tier's pool, ammo excluded; an
                // empty pool gives coins only.
                List<FefShop.Ware> wares = FefShop.Pool(tier).Where(w => !w.Ammo && (w.Kind == "w" || w.Kind == "r" || w.Kind == "s")).ToList();
                string extra = "";
                if (wares.Count > 0)
                {
                    FefShop.Ware ware = wares[UnityEngine.Random.Range(0, wares.Count)];
                    FefRealmPlus.GiveItem(p, ware.Prefab, 1);
                    extra = " and " + FefRealmPlus.ItemName(ware.Prefab);
                }
                return "You turn the camp over: " + coins + " coins" + extra + ".";
            }

            // A woke cave blocks a retry only while hostiles remain near; otherwise the check is
            // rolled again.
            if (state == "woke" && HostileNear(25f))
                return "Whatever woke in there is still about!";
            string caveRoll;
            // The target is 11 plus a third of the level, rounded down: level 6 gives 13.
            if (!FefSkills.Check(p, Skill.Survival, 11 + Level / 3, "Cave", out caveRoll, 0, true))
            {
                FefSideSites.SetState(Key, Index, "woke", Kind);
                Vector3 at = transform.position;
                FefV170World.ToServer("ambush|cave|" + Key + "|" + F(at.x) + "|" + F(at.y) + "|" + F(at.z) + "|side" + Index + "|" + FefV170World.Esc(p.GetPlayerName()));
                return "You stumble in the dark, and something stirs. (" + caveRoll + ")";
            }
            FefSideSites.SetState(Key, Index, "done", Kind);
            int caveCoins = 8 + 4 * Level;
            FefGames.GiveCoins(p, caveCoins);
            // Gems are tried in order, each existing prefab passing with 60% chance and the first
            // pass winning, so Amber is likeliest and no gem at all is possible.
            string gem = new string[] { "Amber", "AmberPearl", "Ruby", "SilverNecklace" }
                .FirstOrDefault(x => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(x) != null && UnityEngine.Random.value < 0.6f);
            if (gem != null)
                FefRealmPlus.GiveItem(p, gem, 1);
            return "Deep in the cave: an old cache, " + caveCoins + " coins" + (gem != null ? " and " + FefRealmPlus.ItemName(gem) : "") + ". (" + caveRoll + ")";
        }

        /// <summary>
        /// True when any living, untamed non-player within r counts as an enemy of the local
        /// player; an exception from the enemy test counts as not hostile, and no local player
        /// means false.
        /// </summary>
        private bool HostileNear(float r)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, transform.position) > r) continue;
                bool enemy;
                try { enemy = BaseAI.IsEnemy(player, c); }
                catch { enemy = false; }
                if (enemy) return true;
            }
            return false;
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark and trims trailing zeros, so 10
        /// becomes "10" and 3.5 becomes "3.5".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}

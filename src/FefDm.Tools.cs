/*
 * Gives the DM's commands their effects. Commands registers each command with FefAdmin, and its
 * handlers call the helpers here for Inspiration, narration, gathering, checks, spawning,
 * encounters, despawning and the clock. Narration and gathering go out as routed RPCs to every
 * peer, so RegisterRpcs must have run on a machine before it can receive them. An encounter chains
 * three steps: Budget adds up each nearby player's threshold, Plan draws bestiary creatures whose
 * multiplied XP stays inside that budget, and SpawnOne places them with the ZSpawn flag on their
 * ZDO. Despawn later finds creatures by that same flag, and the creature-name list is cached until
 * the scene's prefab count changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The DM's table tools: narration for everyone, pausing a player, checks, saves and passive
    /// scores on demand, Inspiration, the time of day, and creatures - one at a time, or a whole
    /// encounter balanced with the 5e XP budget for the players near, from the creatures of the land.
    /// Everything a DM spawns is flagged (ZSpawn) so despawn can take it back out.
    /// </summary>
    public static partial class FefDm
    {
        /// <summary>
        /// Both Register and InvokeRoutedRPC use these names, so every peer must register the same
        /// strings.
        /// </summary>
        public const string RpcAnnounce = "FEF_DmAnnounce";
        public const string RpcGather = "FEF_DmGather";
        /// <summary>
        /// Key in the player's CD data for the Inspiration flag: "1" when held, null in the data
        /// and an empty string in the mirror when not.
        /// </summary>
        private const string InspirationKey = "fef_inspiration";

        /// <summary>Set on the network object of every creature the DM (or a DM tool) spawns.</summary>
        public static readonly int ZSpawn = "fef_dm_spawn".GetStableHashCode();

        /// <summary>The local player is paused by the DM: no moving, attacking or casting.</summary>
        public static bool Frozen;
        /// <summary>
        /// Text of the most recent narration shown on this machine, set by ShowAnnounce.
        /// </summary>
        public static string LastAnnounce = "";
        /// <summary>
        /// Count from the most recent Despawn run on this machine.
        /// </summary>
        public static int LastDespawned;

        /// <summary>
        /// The order matches the columns of Thresholds; DifficultyIndex looks a name up here in
        /// lower case.
        /// </summary>
        public static readonly string[] Difficulties = { "easy", "medium", "hard", "deadly" };
        /// <summary>
        /// Parallel to TimeFractions: the same index picks a name and its fraction of the day.
        /// </summary>
        public static readonly string[] Times = { "dawn", "morning", "noon", "afternoon", "dusk", "evening", "night", "midnight" };
        /// <summary>Where each of Times falls in the day (0 = midnight).</summary>
        private static readonly float[] TimeFractions = { 0.24f, 0.32f, 0.5f, 0.65f, 0.83f, 0.88f, 0.95f, 0f };

        /// <summary>DMG encounter thresholds per character level: easy, medium, hard, deadly.</summary>
        private static readonly int[,] Thresholds =
        {
            { 25, 50, 75, 100 }, { 50, 100, 150, 200 }, { 75, 150, 225, 400 }, { 125, 250, 375, 500 },
            { 250, 500, 750, 1100 }, { 300, 600, 900, 1400 }, { 350, 750, 1100, 1700 }, { 450, 900, 1400, 2100 },
            { 550, 1100, 1600, 2400 }, { 600, 1200, 1900, 2800 }, { 800, 1600, 2400, 3600 }, { 1000, 2000, 3000, 4500 },
            { 1100, 2200, 3400, 5100 }, { 1250, 2500, 3800, 5700 }, { 1400, 2800, 4300, 6400 }, { 1600, 3200, 4800, 7200 },
            { 2000, 3900, 5900, 8800 }, { 2100, 4200, 6300, 9500 }, { 2400, 4900, 7300, 10900 }, { 2800, 5700, 8500, 12700 },
        };

        /// <summary>XP by challenge rating (0, 1/8, 1/4, 1/2, then 1 to 30).</summary>
        private static readonly int[] XpByCr =
        {
            200, 450, 700, 1100, 1800, 2300, 2900, 3900, 5000, 5900, 7200, 8400, 10000, 11500, 13000, 15000,
            18000, 20000, 22000, 25000, 33000, 41000, 50000, 62000, 75000, 90000, 105000, 120000, 135000, 155000,
        };

        // ---- Inspiration -------------------------------------------------

        public static bool HasInspiration(Player p) => CD.Get(p, InspirationKey, null) == "1";

        /// <summary>What other machines see: the flag mirrored onto the player's network object.</summary>
        public static bool HasInspirationRemote(Player p) => CD.ReadMirror(p, InspirationKey) == "1";

        /// <summary>
        /// Writes the flag to the player's own data and mirrors it so other machines can read it.
        /// The message appears only on the player's own machine, and only when the flag goes from
        /// off to on, so inspiring someone twice stays silent.
        /// </summary>
        public static void SetInspiration(Player p, bool on)
        {
            if (p == null)
            {
                return;
            }
            bool had = HasInspiration(p);
            // Off is null in the data but an empty string in the mirror; HasInspiration and
            // HasInspirationRemote both test only for "1", so either form reads as off.
            CD.Set(p, InspirationKey, on ? "1" : null);
            CD.Mirror(p, InspirationKey, on ? "1" : "");
            if (on && !had && p == Player.m_localPlayer)
            {
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("You have Inspiration."));
            }
        }

        /// <summary>Spends Inspiration on a failed roll; false when there is none.</summary>
        public static bool UseInspiration(Player p, string what)
        {
            if (!HasInspiration(p))
            {
                return false;
            }
            // The flag is cleared before the log entry, so a second call for the same roll returns
            // false.
            SetInspiration(p, false);
            FefDiceLog.Add("Inspiration spent on a " + what);
            return true;
        }

        // ---- narration ---------------------------------------------------

        /// <summary>The DM speaks to the whole table.</summary>
        public static void Announce(string text)
        {
            // Blank or whitespace-only text is dropped before any RPC is sent.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            // Without the routed RPC system (no network session), the narration is shown only on
            // this machine.
            if (ZRoutedRpc.instance == null)
            {
                ShowAnnounce(text);
                return;
            }
            // The text is the only payload; each peer that receives it shows it through
            // OnAnnounce.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcAnnounce, text);
        }

        private static void OnAnnounce(long sender, string text) => ShowAnnounce(text);

        /// <summary>Shows a narration here: the DM's speech card, page by page, a chat line and the log.</summary>
        private static void ShowAnnounce(string text)
        {
            LastAnnounce = text;
            FefDmSpeech.Show("Dungeon Master", text, false);
            // Chat failures are swallowed so that the log line still gets written; the colour tag
            // is passed through localization together with the text.
            try { Chat.instance?.AddString(FefLoc.L("<color=#d0a8ff>Dungeon Master</color>: " + text)); } catch { }
            Jotunn.Logger.LogInfo("DM: " + text);
        }

        /// <summary>
        /// Does nothing before ZRoutedRpc exists, so it has to be called again once the network is
        /// up.
        /// </summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // A name that is already registered raises ArgumentException here; catching it lets
            // this method run more than once without failing.
            try { ZRoutedRpc.instance.Register<string>(RpcAnnounce, OnAnnounce); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<string>(RpcGather, OnGather); } catch (ArgumentException) { }
        }

        // ---- bringing the table together ---------------------------------

        /// <summary>Everyone else comes to where the DM stands (each player's own game moves them).</summary>
        private static string Gather(Player dm)
        {
            Vector3 at = dm.transform.position;
            // Packs x,y,z with invariant culture so every receiver parses dots whatever its
            // locale, then adds the DM's name with commas turned into spaces so the split always
            // gives four fields. For example, a DM named "A,B" at (10.5, 30, -2) sends
            // "10.5,30,-2,A B".
            string pos = at.x.ToString("0.##", CultureInfo.InvariantCulture) + "," + at.y.ToString("0.##", CultureInfo.InvariantCulture)
                + "," + at.z.ToString("0.##", CultureInfo.InvariantCulture) + "," + dm.GetPlayerName().Replace(",", " ");
            if (ZRoutedRpc.instance == null)
            {
                // Without routed RPC no other player can be reached, so nobody is moved.
                return "Nobody else is here.";
            }
            // Sent to everyone; each receiver decides for itself whether to move.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcGather, pos);
            return "Everyone is called to you.";
        }

        private static void OnGather(long sender, string packed)
        {
            Player me = Player.m_localPlayer;
            string[] f = (packed ?? "").Split(',');
            // Does nothing when there is no local character, the packet is malformed, the receiver
            // is dead, or the receiver's comma-stripped name equals the sender's. The name test is
            // how the DM's own machine skips itself.
            if (me == null || f.Length < 4 || f[3] == me.GetPlayerName().Replace(",", " ") || me.IsDead()
                || !float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return;
            }
            // A random direction scaled to 2.5 m, so arriving players land beside the DM rather
            // than on the same spot.
            Vector2 r = UnityEngine.Random.insideUnitCircle.normalized * 2.5f;
            // Lifted 0.5 m above the DM's height so the arrival point starts above the ground.
            me.TeleportTo(new Vector3(x + r.x, y + 0.5f, z + r.y), me.transform.rotation, true);
            me.Message(MessageHud.MessageType.Center, FefLoc.L("The DM calls you to " + f[3] + "."));
        }

        // ---- the word lists ----------------------------------------------

        /// <summary>Skill names as typed (no spaces) and the six abilities.</summary>
        public static IEnumerable<string> SkillOrAbil()
        {
            // Skills come first, then the ability names; both are enum names, which is why the
            // skill names have no spaces.
            return FefSkills.AllSkills.Select(s => s.ToString()).Concat(Enum.GetNames(typeof(Abil)));
        }

        /// <summary>
        /// The cached creature names and the prefab count they were built from; -1 forces a build
        /// on first use.
        /// </summary>
        private static List<string> s_creatures;
        private static int s_creaturesFrom = -1;

        /// <summary>Every creature that can be spawned: the game's and the bestiary's.</summary>
        public static IEnumerable<string> Creatures()
        {
            ZNetScene zs = ZNetScene.instance;
            if (zs == null)
            {
                // Without a scene no prefab can be checked, so only bestiary ids are returned, and
                // nothing is cached.
                return FefBestiaryData.All.Select(d => d.Id);
            }
            // Rebuilds whenever the scene's prefab count differs from the count the cache was
            // built from, for example after more prefabs register.
            if (s_creatures == null || s_creaturesFrom != zs.m_prefabs.Count)
            {
                s_creaturesFrom = zs.m_prefabs.Count;
                // Game creatures are prefabs with a Character but no Player. Bestiary ids are
                // added only when their prefab exists, duplicates are dropped ignoring case, and
                // the list is sorted ignoring case.
                s_creatures = zs.m_prefabs.Where(g => g != null && g.GetComponent<Character>() != null && g.GetComponent<Player>() == null)
                    .Select(g => g.name)
                    .Concat(FefBestiaryData.All.Where(d => zs.GetPrefab(d.PrefabName) != null).Select(d => d.Id))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            }
            return s_creatures;
        }

        /// <summary>A creature's prefab by its name or bestiary id (any case); null when there is none.</summary>
        public static GameObject CreaturePrefab(string name)
        {
            ZNetScene zs = ZNetScene.instance;
            if (zs == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Tries the exact prefab name first, and accepts it only if the prefab is a creature.
            GameObject go = zs.GetPrefab(name);
            if (go != null && go.GetComponent<Character>() != null)
            {
                return go;
            }
            // Then tries a bestiary id, resolved to its prefab name.
            FefMonsterDef def = FefBestiary.ById(name);
            if (def != null && (go = zs.GetPrefab(def.PrefabName)) != null)
            {
                return go;
            }
            // Last, looks for a case-insensitive match in the creature list. It recurses only when
            // the match differs from the input, so it stops after one retry; for example, "boar"
            // finds "Boar" and resolves that name.
            string exact = Creatures().FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            return exact != null && !exact.Equals(name, StringComparison.Ordinal) ? CreaturePrefab(exact) : null;
        }

        // ---- XP and the encounter budget ---------------------------------

        /// <summary>XP for a challenge rating ("0", "1/8", "1/4", "1/2", "1".."30").</summary>
        public static int CrXp(string cr)
        {
            // The fraction strings are matched as text first; anything else is parsed as a number.
            switch ((cr ?? "").Trim())
            {
                case "0": return 10;
                case "1/8": return 25;
                case "1/4": return 50;
                case "1/2": return 100;
            }
            // A rating that can't be parsed is worth 0 XP, and Plan leaves such creatures out.
            if (!float.TryParse(cr, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                return 0;
            }
            if (f < 1f)
            {
                // Decimal ratings below 1 drop to the nearest fraction band at or below them; for
                // example, 0.3 gives 50 and 0.1 gives 10.
                return f >= 0.5f ? 100 : f >= 0.25f ? 50 : f >= 0.125f ? 25 : 10;
            }
            // Ratings of 1 and up lose their fraction and are clamped to 1..30, then used as a
            // one-based index. For example, "5" and "5.7" both read XpByCr[4] = 1800, and "40"
            // reads the last entry.
            return XpByCr[Mathf.Clamp(Mathf.FloorToInt(f), 1, 30) - 1];
        }

        private static int DifficultyIndex(string difficulty)
        {
            // A null or unknown difficulty falls back to medium (index 1).
            int i = Array.IndexOf(Difficulties, (difficulty ?? "").ToLowerInvariant());
            return i < 0 ? 1 : i;
        }

        /// <summary>The party's XP budget for a difficulty: each character's threshold, added up.</summary>
        public static int Budget(IEnumerable<int> levels, string difficulty)
        {
            int d = DifficultyIndex(difficulty);
            // Each level is clamped to 1..20 before its row is read. For example, levels 3, 3 and
            // 5 at medium give 150 + 150 + 500 = 800; an empty list gives 0.
            return levels.Sum(l => Thresholds[Mathf.Clamp(l, 1, 20) - 1, d]);
        }

        /// <summary>The DMG multiplier for fighting this many creatures at once.</summary>
        private static float Multiplier(int count)
        {
            // The multiplier by count: 1 gives 1, 2 gives 1.5, 3 to 6 give 2, 7 to 10 give 2.5, 11
            // to 14 give 3, and 15 or more give 4.
            return count <= 1 ? 1f : count == 2 ? 1.5f : count <= 6 ? 2f : count <= 10 ? 2.5f : count <= 14 ? 3f : 4f;
        }

        /// <summary>A plan's XP as the encounter budget counts it: the creatures' XP times the group multiplier.</summary>
        public static int Adjusted(List<FefMonsterDef> plan)
        {
            if (plan == null || plan.Count == 0)
            {
                return 0;
            }
            // For example, three CR 1/2 creatures give 3 × 100 = 300, times 2 = 600.
            return Mathf.RoundToInt(plan.Sum(d => CrXp(d.Cr)) * Multiplier(plan.Count));
        }

        /// <summary>
        /// Creatures of the land for a budget: picked at random from the bestiary creatures of the
        /// biome (all of them if none live there) while the adjusted XP stays within the budget, up to
        /// max. When not even one fits, the weakest comes alone.
        /// </summary>
        public static List<FefMonsterDef> Plan(int budget, Heightmap.Biome biome, int max)
        {
            ZNetScene zs = ZNetScene.instance;
            // Candidates leave out sea creatures and zero-XP ratings; when a scene exists, they
            // also leave out any creature whose prefab isn't loaded.
            List<FefMonsterDef> all = FefBestiaryData.All
                .Where(d => !d.Sea && CrXp(d.Cr) > 0 && (zs == null || zs.GetPrefab(d.PrefabName) != null)).ToList();
            // A creature belongs to the land when its main biome, or any of its extra spawn
            // biomes, shares a flag with the biome given.
            List<FefMonsterDef> land = all.Where(d => (d.Biome & biome) != 0 || d.MoreSpawns.Any(m => (m.Biome & biome) != 0)).ToList();
            List<FefMonsterDef> pool = land.Count > 0 ? land : all;
            var plan = new List<FefMonsterDef>();
            // max caps the count; with max 0 the loop never runs, but the fallback below still
            // adds one creature.
            while (plan.Count < max)
            {
                // Each candidate is tested with the plan plus itself, because the multiplier grows
                // with the count. With a budget of 800 and CR 1/2 creatures, a fourth gives 400 ×
                // 2 = 800 and fits, while a fifth would give 500 × 2 = 1000, so the loop ends.
                List<FefMonsterDef> fits = pool.Where(d => Adjusted(plan.Concat(new[] { d }).ToList()) <= budget).ToList();
                if (fits.Count == 0)
                {
                    break;
                }
                // Draws with repeats allowed, so the same creature can come several times.
                plan.Add(fits[UnityEngine.Random.Range(0, fits.Count)]);
            }
            if (plan.Count == 0 && pool.Count > 0)
            {
                // When the budget is too small for any single creature, the lowest-XP one is still
                // added, so the plan can go over the budget. The plan is empty only when the pool
                // is.
                plan.Add(pool.OrderBy(d => CrXp(d.Cr)).First());
            }
            return plan;
        }

        // ---- spawning ----------------------------------------------------

        /// <summary>Spawns one creature, flagged as the DM's; returns it (null without a prefab).</summary>
        public static GameObject SpawnOne(GameObject prefab, Vector3 pos, Quaternion rot, int level)
        {
            if (prefab == null)
            {
                return null;
            }
            // Instantiating the prefab is what creates the creature; the level and the flag are
            // set right after, on the new instance.
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            Character c = go.GetComponent<Character>();
            // A level of 1 or below leaves the prefab's own level unchanged.
            if (c != null && level > 1)
            {
                c.SetLevel(level);
            }
            ZNetView nv = go.GetComponent<ZNetView>();
            // Without a valid view, the creature is still returned but carries no flag, so Despawn
            // won't find it.
            if (nv != null && nv.IsValid())
            {
                nv.GetZDO().Set(ZSpawn, true);
            }
            return go;
        }

        /// <summary>A spot on the ground around a player, between min and max metres away.</summary>
        private static Vector3 Around(Player p, float min, float max)
        {
            // A zero vector stays zero when normalized, so that case is replaced with a fixed
            // direction to keep the distance.
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            if (dir == Vector2.zero)
            {
                dir = Vector2.up;
            }
            Vector3 at = p.transform.position + new Vector3(dir.x, 0f, dir.y) * UnityEngine.Random.Range(min, max);
            // The ground height is used only when it lies within 20 m of the player's height;
            // otherwise the spot keeps the player's y.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float h) && Mathf.Abs(h - at.y) < 20f)
            {
                at.y = h;
            }
            // Raised 0.3 m so the spawn starts just above the ground.
            return at + Vector3.up * 0.3f;
        }

        private static Quaternion Facing(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            d.y = 0f;
            // Flattened to the horizontal so creatures face the player without tilting; when they
            // are less than 0.1 m apart (squared 0.01), the identity rotation is used.
            return d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d.normalized) : Quaternion.identity;
        }

        private static string Spawn(Player p, string creature, int count, int level)
        {
            // The name is resolved through CreaturePrefab, so bestiary ids and any letter case
            // work.
            GameObject prefab = CreaturePrefab(creature);
            if (prefab == null)
            {
                return "no creature " + creature + ".";
            }
            int made = 0;
            // Each creature gets its own spot 5 to 9 m out, facing the player.
            for (int i = 0; i < count; i++)
            {
                Vector3 at = Around(p, 5f, 9f);
                if (SpawnOne(prefab, at, Facing(at, p.transform.position), level) != null)
                {
                    made++;
                }
            }
            // Reports the name as it was typed, together with the number actually made.
            return "spawned " + made + " x " + creature + (level > 1 ? " (level " + level + ")" : "") + " near " + p.GetPlayerName() + ".";
        }

        /// <summary>
        /// A balanced fight around a player: the budget for the players within 40 m, creatures of the
        /// land that fit it, spawned in a ring 12-18 m out. Returns what came.
        /// </summary>
        public static string Encounter(Player p, string difficulty)
        {
            if (p == null)
            {
                return "no player.";
            }
            // Normalises the difficulty so the header shows the name that was actually used.
            string diff = Difficulties[DifficultyIndex(difficulty)];
            // Every living player within 40 m of the target counts, including the target when
            // alive.
            List<int> levels = Player.GetAllPlayers().Where(x => x != null && !x.IsDead()
                    && Vector3.Distance(x.transform.position, p.transform.position) < 40f)
                .Select(x => PlayerLevel.Level(x)).ToList();
            // A dead target with nobody near still gets a budget from its own level.
            if (levels.Count == 0)
            {
                levels.Add(PlayerLevel.Level(p));
            }
            int budget = Budget(levels, diff);
            // The biome at the target's position decides which creatures of the land are used.
            Heightmap.Biome biome = Heightmap.FindBiome(p.transform.position);
            // At most 8 creatures per encounter.
            List<FefMonsterDef> plan = Plan(budget, biome, 8);
            string head = "Encounter (" + diff + ") for " + levels.Count + " player" + (levels.Count == 1 ? "" : "s")
                + " of level " + string.Join("/", levels) + ": budget " + budget + " XP";
            if (plan.Count == 0)
            {
                return head + " - nothing of this land fits.";
            }
            int made = 0;
            foreach (FefMonsterDef d in plan)
            {
                // The ring is 12 to 18 m out, farther than single spawns, which leaves the party
                // some room.
                Vector3 at = Around(p, 12f, 18f);
                // Looks the prefab up by PrefabName directly; encounter creatures are always
                // spawned at level 1.
                if (SpawnOne(ZNetScene.instance.GetPrefab(d.PrefabName), at, Facing(at, p.transform.position), 1) != null)
                {
                    made++;
                }
            }
            // Groups the creatures by display name, or by id when there is none, into text like "2
            // x A, 1 x B", and reports the adjusted XP of the whole plan.
            return head + " - " + string.Join(", ", plan.GroupBy(d => d.Name ?? d.Id).Select(g => g.Count() + " x " + g.Key))
                + " (adjusted " + Adjusted(plan) + " XP, " + made + " spawned).";
        }

        /// <summary>Takes every DM-spawned creature loaded here back out of the world.</summary>
        private static int Despawn()
        {
            int n = 0;
            // Iterates a copy, so destroying characters during the loop doesn't disturb the
            // enumeration.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                // Takes only loaded, networked, non-player characters that carry the ZSpawn flag;
                // flagged creatures that aren't loaded on this machine stay in the world.
                if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.GetZDO().GetBool(ZSpawn, false))
                {
                    continue;
                }
                // Ownership is claimed first so that this machine can destroy the networked
                // object.
                c.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                n++;
            }
            // Stores the count for later display as well as returning it.
            return LastDespawned = n;
        }

        // ---- the time of day ---------------------------------------------

        /// <summary>Moves the server clock forward to the next time of day of that name.</summary>
        private static string SetTime(string when)
        {
            // Names are matched in lower case against Times; an unknown name and a missing clock
            // give the same message.
            int i = Array.IndexOf(Times, (when ?? "").ToLowerInvariant());
            if (i < 0 || ZNet.instance == null || EnvMan.instance == null)
            {
                return "fef: no clock to move.";
            }
            double day = EnvMan.instance.m_dayLengthSec;
            double now = ZNet.instance.GetTimeSeconds();
            // Takes the start of the current day plus the chosen fraction. With a day of 1800 s
            // and the time at 4000 s, noon is 3600 + 900 = 4500, which is later, so it is kept.
            double target = Math.Floor(now / day) * day + TimeFractions[i] * day;
            // The clock never moves backward: a time already past today moves to tomorrow. For
            // example, midnight from 4000 s is 3600, so the target becomes 5400, which is day 3.
            if (target <= now)
            {
                target += day;
            }
            ZNet.instance.SetNetTime(target);
            // The day number counts whole days since time zero.
            return "The clock moves on to " + Times[i] + " (day " + (int)(target / day) + ").";
        }

        // ---- the commands ------------------------------------------------

        private static string NotAdmin => "fef: only the host or a server admin (the DM) can do that.";

        /// <summary>
        /// Parses with invariant culture; text that isn't an integer throws.
        /// </summary>
        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Registers the DM commands with FefAdmin. The Local handlers of announce, gather and
        /// despawn run IsAdmin themselves before acting. The Apply handlers receive the resolved
        /// player and return the line to report.
        /// </summary>
        public static void Commands()
        {
            FefAdmin.Add("announce", "Narrate to everyone: the DM's speech card, page by page.", true).With(FefArg.Text, "text", true)
                .Local = a =>
                {
                    if (!FefAdmin.IsAdmin()) { FefAdmin.Out(NotAdmin); return; }
                    // The arguments are rejoined with single spaces, so the words are kept but not
                    // any extra spacing.
                    string text = string.Join(" ", a).Trim();
                    Announce(text);
                    // The narration is also written to the campaign log under "DM".
                    FefCampaign.Log("DM", text);
                    FefAdmin.Out("Announced: " + text);
                };
            FefAdmin.Add("freeze", "Pause a player: they can't move, attack or cast until unfrozen.", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) =>
                {
                    // Sets the static flag on whichever machine runs this handler.
                    Frozen = true;
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("The DM pauses you."));
                    return "paused by the DM.";
                };
            FefAdmin.Add("unfreeze", "Let a paused player act again.", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) =>
                {
                    Frozen = false;
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("You can act again."));
                    return "free to act again.";
                };
            FefAdmin.Add("check", "Call for a skill or ability check against a DC (Inspiration rerolls a miss).", true)
                .With(FefArg.Player, "player", true, FefArg.SkillOrAbil, "skill|ability", true, FefArg.Int, "dc", true).Range(1, 40)
                .Apply = (p, a) =>
                {
                    string line;
                    bool ok;
                    // Ability names are tried first; anything else is parsed as a skill name.
                    if (Enum.TryParse(a[1], out Abil ab))
                    {
                        ok = FefSkills.AbilityCheck(p, ab, 0, Int(a[2]), "DM", out line);
                    }
                    else
                    {
                        ok = FefSkills.Check(p, (Skill)Enum.Parse(typeof(Skill), a[1]), Int(a[2]), "DM", out line);
                    }
                    return line + (ok ? " - success" : " - failure");
                };
            FefAdmin.Add("save", "Call for a saving throw against a DC.", true)
                .With(FefArg.Player, "player", true, FefArg.Abil, "ability", true, FefArg.Int, "dc", true).Range(1, 40)
                .Apply = (p, a) =>
                {
                    bool ok = FefSaves.PlayerSave(p, (Abil)Enum.Parse(typeof(Abil), a[1]), Int(a[2]), true, "DM", out string line);
                    return line + (ok ? " - success" : " - failure");
                };
            FefAdmin.Add("passive", "A passive score (10 + the skill bonus, as the rules adjust it).")
                .With(FefArg.Player, "player", true, FefArg.SkillOrAbil, "skill", true)
                .Apply = (p, a) =>
                {
                    // Ability names are rejected even though the argument type offers them, so
                    // only skill names reach Passive.
                    if (!Enum.TryParse(a[1], out Skill s) || Enum.TryParse(a[1], out Abil _))
                    {
                        return "passive scores are for skills, e.g. Perception.";
                    }
                    return "passive " + FefSkills.Name(s) + " " + FefSkills.Passive(p, s) + ".";
                };
            FefAdmin.Add("inspire", "Give a player Inspiration (spent to reroll a failed check or save).", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => { SetInspiration(p, true); return "has Inspiration."; };
            FefAdmin.Add("uninspire", "Take a player's Inspiration away.", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => { SetInspiration(p, false); return "has no Inspiration."; };
            // The clock is moved by the Server handler through SetTime; the Local handler passes
            // the command on through ServerLocal.
            FefCmd time = FefAdmin.Add("time", "Move the clock forward to a time of day (dawn, morning, noon, dusk, night...).", true)
                .With(FefArg.TimeOfDay, "time", true);
            time.Server = a => SetTime(a[0]);
            // The lambda captures time, which is assigned before the lambda can run.
            time.Local = a => FefAdmin.ServerLocal(time, a);
            // count and level both default to 1, and level is clamped to 1..5 here before it
            // reaches Spawn.
            FefAdmin.Add("spawn", "Spawn creatures beside a player (a game or bestiary creature; Tab lists them).", true)
                .With(FefArg.Player, "player", true, FefArg.Creature, "creature", true, FefArg.Int, "count", false, FefArg.Int, "level", false).Range(1, 20)
                .Apply = (p, a) => Spawn(p, a[1], a.Length > 2 ? Int(a[2]) : 1, a.Length > 3 ? Mathf.Clamp(Int(a[3]), 1, 5) : 1);
            // The difficulty defaults to medium, and an unknown one also ends up as medium through
            // DifficultyIndex.
            FefAdmin.Add("encounter", "A balanced fight around a player: the 5e XP budget for the players near, creatures of the land.", true)
                .With(FefArg.Player, "player", true, FefArg.Difficulty, "difficulty", false)
                .Apply = (p, a) => Encounter(p, a.Length > 1 ? a[1] : "medium");
            FefAdmin.Add("gather", "Bring every other player to where you stand.", true)
                .Local = a =>
                {
                    if (!FefAdmin.IsAdmin()) { FefAdmin.Out(NotAdmin); return; }
                    Player me = Player.m_localPlayer;
                    // Gather needs the local character, because it uses that character's position
                    // and name.
                    FefAdmin.Out(me == null ? "fef: no character loaded." : Gather(me));
                };
            FefAdmin.Add("despawn", "Take every creature the DM spawned (near you) back out of the world.", true)
                .Local = a =>
                {
                    if (!FefAdmin.IsAdmin()) { FefAdmin.Out(NotAdmin); return; }
                    // Despawn counts only creatures loaded on this machine, hence "near you" in
                    // the description.
                    FefAdmin.Out("despawned " + Despawn() + " DM creature(s).");
                };
        }
    }
}

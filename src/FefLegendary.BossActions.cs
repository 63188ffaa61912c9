/*
 * Gives every boss, and any creature whose profile is marked legendary, extra tabletop-style
 * behaviour on top of its normal fight. A manager object scans characters once a second and
 * attaches a FefLegendaryBoss component to each living legendary one. That component shows an
 * initiative banner on each client, and on the boss's owner it spends a pool of legendary actions
 * every 6-second round and fires a lair action every 20 seconds near a stored lair point. Every
 * damaging or status effect goes through HitPlayer, which packs the hit and routes it to the
 * target player's machine, where ApplyHit rolls the save and deals the damage. Legendary
 * resistance is counted per in-game day in the boss's ZDO, and non-owners keep a local pending
 * count until the replicated value catches up.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Boss rich-ness:
    ///   - LEGENDARY (every boss, plus creatures whose profile is marked legendary):
    ///     Legendary Resistance (3/day), Legendary Actions (between their own attacks),
    ///     and a "roll for initiative" between you and the boss the instant you both see each other.
    ///   - LAIR ACTIONS: bosses fighting near where they were summoned get a flavourful
    ///     area effect every 20s.
    /// </summary>
    public static class FefLegendary
    {
        /// <summary>
        /// Null until Init binds them; On treats an unbound Enabled as enabled, and the lair check
        /// in FefLegendaryBoss does the same for LairActions.
        /// </summary>
        public static ConfigEntry<bool> Enabled, LairActions;
        /// <summary>Multiplier for legendary and lair action damage.</summary>
        public static ConfigEntry<float> DamageScale;

        /// <summary>
        /// ZDO keys: the resistance count, the day that count belongs to, and the lair position the
        /// owner stores the first time the boss is in combat.
        /// </summary>
        public const string ZResUsed = "fef_lr_used", ZResDay = "fef_lr_day", ZLair = "fef_lair";

        /// <summary>
        /// Binds the three settings; before this runs, legendary features and lair actions read as
        /// on and damage is scaled by 1.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Enabled      = cfg.Bind("2 House Rules", "LegendaryBosses", true,
                           FairyRacePlugin.AdminOnly("Bosses get Legendary Resistance (3 per day), Legendary Actions between their attacks, and a 'Roll for Initiative' banner."));
            LairActions  = cfg.Bind("2 House Rules", "LairActions", true,
                           FairyRacePlugin.AdminOnly("Bosses fighting near where they were summoned also use a lair action every 20 seconds."));
            DamageScale  = cfg.Bind("2 House Rules", "LegendaryDamageScale", 1f,
                           FairyRacePlugin.AdminOnly("Multiplier for legendary and lair action damage."));
        }

        /// <summary>
        /// True when the setting is unbound or set, so the feature defaults to on.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;

        // ----- the boss manager / banner -----
        static GameObject s_manager;

        /// <summary>
        /// Scanner that attaches the per-boss component; it never removes one, and dead characters
        /// are simply skipped.
        /// </summary>
        public class Manager : MonoBehaviour
        {
            float _next;
            void Update()
            {
                // Throttled to one scan per second, and skipped while no network scene exists.
                if (!On || Time.time < _next || ZNetScene.instance == null) return;
                _next = Time.time + 1f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || !IsLegendary(c)) continue;
                    // The GetComponent check keeps repeated scans from stacking a second component
                    // on the same character.
                    if (c.GetComponent<FefLegendaryBoss>() == null) c.gameObject.AddComponent<FefLegendaryBoss>();
                }
            }
        }

        /// <summary>
        /// Idempotent through s_manager; DontDestroyOnLoad keeps the scanner and HUD alive across
        /// scene loads.
        /// </summary>
        public static void EnsureManager()
        {
            if (s_manager != null) return;
            s_manager = new GameObject("FefLegendaryManager");
            Object.DontDestroyOnLoad(s_manager);
            s_manager.AddComponent<Manager>();
            s_manager.AddComponent<FefLegendaryHud>();
        }

        // ----- legendary resistance -----
        static int Day() => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        /// <summary>
        /// Per boss ZDOID, how many resistance uses this non-owner machine has requested that the
        /// owner may not yet have written back.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID, int> s_pending = new System.Collections.Generic.Dictionary<ZDOID, int>();
        // Day and replicated used count seen when the first pending use was recorded.
        private static readonly System.Collections.Generic.Dictionary<ZDOID, Vector2Int> s_pendingBase = new System.Collections.Generic.Dictionary<ZDOID, Vector2Int>();

        /// <summary>Resistances still usable today (pending rolls count as spent).</summary>
        public static int ResistancesLeft(Character c)
        {
            // An invalid or missing network view reports 0 left, which makes TryUseResistance
            // refuse.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return 0;
            ZDO z = c.m_nview.GetZDO();
            // A count stored under an earlier day is ignored, so the budget resets to 3 when the
            // in-game day changes.
            int used = z.GetInt(ZResDay, -1) == Day() ? z.GetInt(ZResUsed, 0) : 0;
            int pend = 0;
            // Pending uses are those the replicated count has not caught up with. Example: base
            // used 1, two requests (p=2), owner has applied one so used=2: pend=1+2-2=1,
            // left=3-2-1=0. If the day changed since the base was taken, pend stays 0.
            if (s_pending.TryGetValue(z.m_uid, out int p) && s_pendingBase.TryGetValue(z.m_uid, out Vector2Int b) && b.x == Day())
                pend = Mathf.Max(0, b.y + p - used);
            // Once nothing is outstanding the entries are dropped, so the next request takes a
            // fresh base snapshot.
            if (pend == 0) { s_pending.Remove(z.m_uid); s_pendingBase.Remove(z.m_uid); }
            return Mathf.Max(0, 3 - used - pend);
        }

        /// <summary>Forget the locally counted resistances still waiting on the boss's owner.</summary>
        public static void ClearPending() { s_pending.Clear(); s_pendingBase.Clear(); }

        /// <summary>Mark one legendary resistance used (locally applied immediately, and
        /// counted locally as pending so two same-frame rolls cannot both read the same count).</summary>
        public static bool TryUseResistance(Character c)
        {
            // Spending is refused when the feature is off, the creature is not legendary, or
            // today's budget, counting pending uses, is gone.
            if (!On || !IsLegendary(c) || ResistancesLeft(c) <= 0) return false;
            var nv = c.m_nview;
            ZDOID id = nv.GetZDO().m_uid;
            // The owner writes the ZDO directly; any other machine records a pending use and asks
            // the owner by RPC.
            if (nv.IsOwner()) UseResLocal(c);
            else
            {
                int cur = s_pending.TryGetValue(id, out int v) ? v : 0;
                // Only the first outstanding request records the day and the replicated count that
                // ResistancesLeft measures against.
                if (cur == 0)
                {
                    ZDO bz = nv.GetZDO();
                    s_pendingBase[id] = new Vector2Int(Day(), bz.GetInt(ZResDay, -1) == Day() ? bz.GetInt(ZResUsed, 0) : 0);
                }
                s_pending[id] = cur + 1;
                // The owner applies the increment through UseResLocal; this machine's pending
                // entry only counts the uses the replicated value does not yet show.
                ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), RpcUseRes, id);
            }
            // The burst and HUD flash show on the calling machine on both paths; true tells the
            // caller one resistance was spent.
            FefVisuals.Burst(c.GetCenterPoint(), Dmg5.Radiant, 3f, true);
            FefLegendaryHud.Flash(FefCreatures.Of(c).Name + " uses Legendary Resistance!");
            return true;
        }

        /// <summary>
        /// Rolls the count over to today if the stored day differs, then adds one. It writes the
        /// ZDO, so it is only called on the owner.
        /// </summary>
        static void UseResLocal(Character c)
        {
            ZDO z = c.m_nview.GetZDO();
            int used = z.GetInt(ZResDay, -1) == Day() ? z.GetInt(ZResUsed, 0) : 0;
            z.Set(ZResDay, Day()); z.Set(ZResUsed, used + 1);
        }

        // ---------- RPCs that let another player's save/damage reach the boss's owner ----------
        public const string RpcHit = "FEF_LegHit", RpcUseRes = "FEF_LegRes";

        /// <summary>
        /// Does nothing until the routed RPC system exists; an ArgumentException from Register is
        /// swallowed, so calling this again does not throw.
        /// </summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<ZPackage>(RpcHit, OnRpcHit); } catch (System.ArgumentException) { }
            try { ZRoutedRpc.instance.Register<ZDOID>(RpcUseRes, OnRpcUseRes); } catch (System.ArgumentException) { }
        }

        /// <summary>
        /// Runs on the machine the request was routed to; it does nothing if the boss is not found
        /// there or that machine no longer owns it.
        /// </summary>
        static void OnRpcUseRes(long sender, ZDOID id)
        {
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var cc = go != null ? go.GetComponent<Character>() : null;
            if (cc != null && cc.m_nview != null && cc.m_nview.IsOwner()) UseResLocal(cc);
        }

        /// <summary>Run a player's save against a legendary boss's DC and apply the
        /// result THERE (where the target lives). Statuses ride along in the same package.</summary>
        public static void HitPlayer(Character boss, Player target, float damage, Dmg5 type,
                                     Abil save, int dc, string label, int cond = -1, float condSeconds = 0f, bool halfOnSave = true)
        {
            // Damage is scaled by DamageScale here, once, on the sending side; ApplyHit uses it as
            // received.
            if (target == null || boss == null) return;
            ZPackage pkg = new ZPackage();
            // Write order must match the read order in ApplyHit field for field.
            pkg.Write(boss.GetZDOID());
            pkg.Write(damage * (DamageScale != null ? DamageScale.Value : 1f));
            pkg.Write((int)type);
            pkg.Write((int)save);
            pkg.Write(dc); pkg.Write(label ?? "");
            pkg.Write(cond); pkg.Write(condSeconds); pkg.Write(halfOnSave);
            // For the local player the package is rewound and applied in place, with no network
            // round trip.
            if (target == Player.m_localPlayer)
            {
                pkg.SetPos(0);
                ApplyHit(pkg);                          // owner-local
                return;
            }
            ZNetView tnv = target.m_nview;
            if (tnv == null || !tnv.IsValid() || ZRoutedRpc.instance == null) return;
            // Routed to the owner of the target's ZDO, where that player is the local player.
            ZRoutedRpc.instance.InvokeRoutedRPC(tnv.GetZDO().GetOwner(), RpcHit, pkg);
        }

        static void OnRpcHit(long sender, ZPackage pkg) { ApplyHit(pkg); }

        /// <summary>
        /// Unpacks a hit and resolves it against this machine's local player; a dead or absent
        /// local player ignores it.
        /// </summary>
        static void ApplyHit(ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return;
            ZDOID bossId = pkg.ReadZDOID();
            float dmg = pkg.ReadSingle();
            Dmg5 type = (Dmg5)pkg.ReadInt();
            Abil save = (Abil)pkg.ReadInt();
            int dc = pkg.ReadInt();
            string lab = pkg.ReadString();
            int cond = pkg.ReadInt();
            float csec = pkg.ReadSingle();
            bool half = pkg.ReadBool();
            float mult;
            bool saved;
            // Half-on-save path: a multiplier below 1 counts as saved, so a halving save also
            // avoids the condition.
            if (half)
            {
                mult = FefSaves.PlayerSaveForHalf(me, save, dc, lab);
                saved = mult < 1f;
            }
            else
            {
                // A cond of -1 means no condition is passed to the save. On this path a success
                // negates all damage, a failure takes it in full.
                saved = FefSaves.PlayerSave(me, save, dc, true, lab, out string detail, cond < 0 ? (Cond?)null : (Cond)cond);
                me.Message(MessageHud.MessageType.TopLeft, FefLoc.L((saved ? "Resisted " : "") + lab + ": " + detail), 0, null, false);
                mult = saved ? 0f : 1f;
            }
            // Pure status hits carry 0 damage and skip Damage entirely, as does a fully negated
            // save.
            if (dmg > 0f && mult > 0f)
            {
                HitData h = new HitData { m_point = me.GetCenterPoint(), m_hitType = HitData.HitType.Impact };
                FefDamage.Add(ref h.m_damage, type, dmg * mult);
                // Records the boss as the attacker of this hit.
                h.m_attacker = bossId;
                h.m_staggerMultiplier = 1.5f;
                // The boss already paid this check - don't let the player's
                // autoroller reroll it. Lowered after this one Damage call, which never reaches the
                // roll that lowers it, so the player's next spell or swing still rolls.
                FefSkipRoll.Next = true;
                me.Damage(h);
                FefSkipRoll.Next = false;
            }
            // The condition lands only on a failed save, using the sent duration.
            if (cond >= 0 && !saved) FefCond.Apply(me, (Cond)cond, csec, 0);
        }

        /// <summary>
        /// Players never count; every boss always does; any other creature only through its profile
        /// flag.
        /// </summary>
        public static bool IsLegendary(Character c)
        {
            if (c == null || c.IsPlayer()) return false;
            if (c.IsBoss()) return true;              // EVERY boss
            var p = FefCreatures.Of(c);
            return p != null && p.Legendary;
        }
    }

    /// <summary>
    /// Per-boss driver attached by the manager. Update shows the initiative banner on every client,
    /// but only the boss's owner runs legendary and lair actions, so each effect fires once across
    /// the network. Actions resolve through delayed coroutines that call FefLegendary.HitPlayer for
    /// each player caught.
    /// </summary>
    public class FefLegendaryBoss : MonoBehaviour
    {
        Character _c; BaseAI _ai;
        /// <summary>
        /// _roundStart starts at 0, so the first owner Update in combat begins a round with a full
        /// pool.
        /// </summary>
        float _roundStart, _nextAction, _nextLair;
        bool _announced;
        string _id;
        FefProfile _prof;
        /// <summary>
        /// Legendary action pool, refilled to 3 at each 6-second round start.
        /// </summary>
        int _actions = 3;

        void Awake()
        {
            FefLive.Add(FefLive.Bosses, this);
            _c = GetComponent<Character>(); _ai = GetComponent<BaseAI>();
            _id = FefCreatures.PrefabOf(_c);
            // Flying dragons share the "Dragon" action set.
            if (_id == "FEF_AdultWhiteDragon" || FefEpicBosses.IsDragon(_id)) _id = "Dragon";
            _prof = FefCreatures.Of(_c);
            // The first lair action comes no sooner than 20 seconds after the component wakes.
            _nextLair = Time.time + 20f;
        }

        /// <summary>
        /// 8 + Prof + the highest of Mods[0], Mods[2] and Mods[5], clamped to 12–18. Example: Prof
        /// 3 and best mod 4 give 15; Prof 6 and best mod 5 give 19, clamped to 18.
        /// </summary>
        int Dc => Mathf.Clamp(8 + _prof.Prof + Mathf.Max(_prof.Mods[0], Mathf.Max(_prof.Mods[2], _prof.Mods[5])), 12, 18);
        /// <summary>
        /// Scales base damage by 0.6 + 0.12 × CR, with CR floored at 1. CR 1 gives ×0.72; CR 10
        /// gives ×1.8, so a base of 14 becomes 25.2 before DamageScale is applied in HitPlayer.
        /// </summary>
        float Dmg(float baseDmg)
        {
            float f = Mathf.Max(1f, _prof.Cr);
            return baseDmg * (0.6f + f * 0.12f);
        }

        /// <summary>Inspector surface: the pool this boss spends per round.</summary>
        public int ActionsLeft => _actions;
        /// <summary>Inspector surface: seconds until this boss's next lair action window.</summary>
        public float NextLairIn => Mathf.Max(0, _nextLair - Time.time);

        /// <summary>
        /// In combat while the AI is alerted or has a target creature; a boss with no BaseAI is
        /// never in combat.
        /// </summary>
        bool InCombat()
        {
            if (_ai == null) return false;
            if (_ai.IsAlerted()) return true;
            return _ai.GetTargetCreature() != null;
        }

        /// <summary>
        /// Runs every frame on every client; the owner check below gates the actions.
        /// </summary>
        void Update()
        {
            if (_c == null || _c.IsDead() || !FefLegendary.On) return;
            Player lp = Player.m_localPlayer;
            // Roll for initiative: first time we see each other in a fight this wake.
            if (!_announced && lp != null && InCombat() && Vector3.Distance(lp.transform.position, transform.position) < 50f)
            {
                _announced = true;
                // The player rolls d20 + DEX modifier, plus 5 with the Alert feat; the boss rolls
                // d20 + Mods[1]. A tie goes to the player (me >= boss).
                int me = FifthEdCombat.RollD20(0, out _) + FifthEd.Mod(lp, Abil.DEX)
                         + (FeatsExtra.Has(lp, FairyFeat.Alert) ? 5 : 0);
                int boss = UnityEngine.Random.Range(1, 21) + _prof.Mods[1];
                FefLegendaryHud.Banner("Roll for Initiative!",
                    "You " + me + "  -  " + _prof.Name + " " + boss + (me >= boss ? "  (you act first)" : ""));
                FefDiceLog.Add("Initiative vs " + _prof.Name + ": " + me + " to " + boss);
            }
            if (!InCombat())
            {
                // Out of combat the banner flag survives only within 60s of the last round start.
                // _roundStart advances only on the owner, so on other clients the flag clears once
                // a minute of game time has passed.
                _announced = _announced && Time.time - _roundStart < 60f;
                return;
            }
            var nv = _c.m_nview;
            // Only the owner continues, and an incapacitated boss takes no legendary or lair
            // actions.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            if (FefCond.Incapacitated(_c)) return;

            ZDO z = nv.GetZDO();
            // Vector3.zero marks "no lair yet", so the first in-combat position on the owner
            // becomes the lair and is never overwritten.
            if (z.GetVec3(FefLegendary.ZLair, Vector3.zero) == Vector3.zero) z.Set(FefLegendary.ZLair, transform.position);

            // Legendary Actions: 3 per ~6s round, on a 2s cadence, not mid-swing.
            if (Time.time - _roundStart >= 6f) { _roundStart = Time.time; _actions = 3; }
            // Needs pool left, 2 seconds since the last action, and no attack in progress; a boss
            // that is not a Humanoid is treated as never mid-attack.
            if (_actions > 0 && Time.time >= _nextAction && !((_c as Humanoid)?.InAttack() ?? false))
            {
                // The cadence timer advances even when nobody is within 22m, so an action with no
                // one near does not retry on the next frame.
                _nextAction = Time.time + 2f;
                var near = PlayersNear(22f);
                // Exceptions are logged so one failing action does not stop the rest of Update.
                if (near.Count > 0) { try { DoLegendaryAction(near); } catch (System.Exception ex) { Jotunn.Logger.LogWarning("Legendary action: " + ex.Message); } }
            }
            // Lair action every 20s when still near the lair.
            if ((FefLegendary.LairActions == null || FefLegendary.LairActions.Value) && Time.time >= _nextLair)
            {
                // The lair timer advances whether or not the boss is near its lair or anyone is
                // within 40m.
                _nextLair = Time.time + 20f;
                Vector3 lair = z.GetVec3(FefLegendary.ZLair, transform.position);
                if (Vector3.Distance(lair, transform.position) < 60f)
                {
                    var near = PlayersNear(40f);
                    if (near.Count > 0) { try { DoLairAction(near); } catch (System.Exception ex) { Jotunn.Logger.LogWarning("Lair action: " + ex.Message); } }
                }
            }
        }

        /// <summary>
        /// Living players within r of the boss, inclusive of r.
        /// </summary>
        List<Player> PlayersNear(float r) => Player.GetAllPlayers().Where(pl => pl != null && !pl.IsDead() && Vector3.Distance(pl.transform.position, transform.position) <= r).ToList();

        void Announce(string what) { FefLegendaryHud.Flash(_prof.Name + ": " + what); }

        /// <summary>AOE that every player in the area gets saved against.</summary>
        void AoeAround(float radius, float dmg, Dmg5 type, Abil save, string label, int cond = -1, float condSecs = 0f, float delay = .8f)
        {
            Vector3 at = transform.position;
            FefVisuals.Ring(at, radius, FefDamage.Tint(type), delay);
            StartCoroutine(After(delay, () =>
            {
                FefVisuals.Burst(at + Vector3.up * .5f, type, radius);
                foreach (Player pl in Player.GetAllPlayers())
                    if (pl != null && !pl.IsDead() && Vector3.Distance(pl.transform.position, at) <= radius)
                        FefLegendary.HitPlayer(_c, pl, dmg, type, save, Dc, label, cond, condSecs, dmg > 0f);
            }));
        }

        /// <summary>
        /// Picks up to max targets in random order and marks each spot for 1.5s. Every player
        /// inside each circle is hit, so a player standing in overlapping circles is hit once per
        /// circle.
        /// </summary>
        void AtPlayers(List<Player> targets, int max, float radius, float dmg, Dmg5 type, Abil save, string label, int cond = -1, float condSecs = 0f)
        {
            foreach (Player pick in targets.OrderBy(_ => Random.value).Take(max).ToList())
            {
                Vector3 at = pick.transform.position;
                FefVisuals.Ring(at, radius, FefDamage.Tint(type), 1.5f);
                StartCoroutine(After(1.5f, () =>
                {
                    FefVisuals.Burst(at + Vector3.up * .5f, type, radius);
                    foreach (Player pl in Player.GetAllPlayers())
                        if (pl != null && !pl.IsDead() && Vector3.Distance(pl.transform.position, at) <= radius)
                            FefLegendary.HitPlayer(_c, pl, dmg, type, save, Dc, label, cond, condSecs, dmg > 0f);
                }));
            }
        }

        /// <summary>Pure-status action (Dread Gaze / Frightful Presence): save or the condition.</summary>
        void SaveOrCond(Player pl, Abil save, Cond cond, float secs, string label, float dmg = 0f, Dmg5 type = Dmg5.None)
        {
            FefVisuals.Burst(pl.GetCenterPoint(), type == Dmg5.None ? Dmg5.Psychic : type, 1.5f);
            FefLegendary.HitPlayer(_c, pl, dmg, type, save, Dc, label, (int)cond, secs, false);
        }

        /// <summary>
        /// Spawns n copies 3–6m from the boss in random directions, lifted to 0.3m above the ground
        /// when a ground height is found; does nothing if the prefab is not found.
        /// </summary>
        void Summon(string prefab, int n)
        {
            GameObject pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pre == null) return;
            for (int i = 0; i < n; i++)
            {
                Vector3 pos = transform.position + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * Random.Range(3f, 6f);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h)) pos.y = h + .3f;
                Object.Instantiate(pre, pos, Quaternion.identity);
            }
        }

        /// <summary>
        /// The action is skipped if the boss died or was destroyed during the wait.
        /// </summary>
        System.Collections.IEnumerator After(float s, System.Action a) { yield return new WaitForSeconds(s); if (_c != null && !_c.IsDead()) a(); }

        // ----------------------------------------------------------------
        // Manual activation: a DM can trigger any of a boss's beats by name,
        // running the same code the passive loop uses.
        // ----------------------------------------------------------------

        /// <summary>The boss's legendary actions, each with its cost from the round pool.</summary>
        public System.Collections.Generic.IEnumerable<(string name, int cost)> LegendaryNames()
        {
            switch (_id)
            {
                case "Eikthyr":       return new[] { ("Thunder Stomp", 1), ("Antler Spark", 1) };
                case "gd_king":       return new[] { ("Grasping Roots", 1), ("Splinter Burst", 2) };
                case "Bonemass":      return new[] { ("Toxic Belch", 1), ("Bone Spray", 2) };
                case "Dragon":        return new[] { ("Wing Attack", 2), ("Frightful Presence", 1) };
                case "GoblinKing":    return new[] { ("Dread Gaze", 1), ("Meteor", 2) };
                case "SeekerQueen":   return new[] { ("Brood Call", 2), ("Acid Spray", 1) };
                case "Fader":         return new[] { ("Fire Surge", 1), ("Terrifying Roar", 1) };
                default:              return new[] { ("Frightful Presence", 1), ("Necrotic Pulse", 2) };
            }
        }

        /// <summary>The boss's lair actions.</summary>
        public System.Collections.Generic.IEnumerable<string> LairNames()
        {
            switch (_id)
            {
                case "Eikthyr":       return new[] { "Storm Strike" };
                case "gd_king":       return new[] { "Root Field" };
                case "Bonemass":      return new[] { "Miasma" };
                case "Dragon":        return new[] { "Freezing Gale" };
                case "GoblinKing":    return new[] { "Ember Rain" };
                case "SeekerQueen":   return new[] { "Falling Rock" };
                case "Fader":         return new[] { "Lava Burst" };
                default:              return new[] { "Grasping Shadows" };
            }
        }

        /// <summary>Activate one of this boss's abilities by name. Legendary
        /// actions spend the pool; lair actions do not. Returns what fired so the
        /// dashboard can say so, or null when nobody is near / the name does not match.</summary>
        public string UseByName(string name, bool lair)
        {
            // Uses the normal range first (40m lair, 22m legendary) and widens to 60m before
            // giving up.
            var near = PlayersNear(lair ? 40f : 22f);
            if (near.Count == 0) near = PlayersNear(60f);   // the ground can come to you
            if (near.Count == 0) return null;               // nobody to be saved
            // The lair path ignores name and does not touch the action pool or the lair timer.
            if (lair) { DoLairAction(near); return LairNames().First(); }
            var e = LegendaryNames().FirstOrDefault(o => o.name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
            // An unmatched name yields a default tuple whose name is null.
            if (e.name == null) return null;
            // The manual cost is clamped at 0, so a manual action still runs when the pool is
            // empty.
            _actions = Mathf.Max(0, _actions - e.cost);
            RunLegendary(e.name, near);
            return e.name;
        }

        void DoLegendaryAction(List<Player> targets)
        {
            // Melee when the nearest target is within 7m; several bosses pick their close or
            // ranged action from this.
            bool melee = Vector3.Distance(targets.OrderBy(t => Vector3.Distance(t.transform.position, transform.position)).First().transform.position, transform.position) < 7f;
            string pick;
            switch (_id)
            {
                case "Eikthyr":       pick = melee ? "Thunder Stomp" : "Antler Spark"; break;
                case "gd_king":       pick = Random.value < .5f ? "Grasping Roots" : "Splinter Burst"; break;
                case "Bonemass":      pick = melee ? "Toxic Belch" : "Bone Spray"; break;
                case "Dragon":        pick = melee ? "Wing Attack" : "Frightful Presence"; break;
                case "GoblinKing":    pick = Random.value < .4f ? "Dread Gaze" : "Meteor"; break;
                case "SeekerQueen":   pick = Random.value < .35f && targets.Count > 0 ? "Brood Call" : "Acid Spray"; break;
                case "Fader":         pick = melee ? "Fire Surge" : "Terrifying Roar"; break;
                default:              pick = Random.value < .5f ? "Frightful Presence" : "Necrotic Pulse"; break;
            }
            int cost = LegendaryNames().FirstOrDefault(o => o.name == pick).cost;
            // A pick missing from the cost table has cost 0 and still spends 1. The pool can go
            // below zero, e.g. 1 left and a cost of 2 gives -1, which blocks further actions until
            // the next round refill.
            _actions -= Mathf.Max(1, cost);
            RunLegendary(pick, targets);
        }

        void RunLegendary(string name, List<Player> targets)
        {
            // The nearest player is the focus for single-target actions; First requires targets to
            // be non-empty, which both callers check.
            Player focus = targets.OrderBy(t => Vector3.Distance(t.transform.position, transform.position)).First();
            Announce(name);
            // Keyed on id and name together, so a name only fires its own boss's version. Any
            // other pair falls to default: Necrotic Pulse, else Frightful Presence.
            switch (_id + "/" + name)
            {
                case "Eikthyr/Thunder Stomp":     AoeAround(6f, Dmg(14f), Dmg5.Lightning, Abil.DEX, "Thunder Stomp"); break;
                case "Eikthyr/Antler Spark":      AtPlayers(targets, 1, 2.5f, Dmg(12f), Dmg5.Lightning, Abil.DEX, "Antler Spark"); break;
                case "gd_king/Grasping Roots":    SaveOrCond(focus, Abil.STR, Cond.Restrained, 4f, "Grasping Roots"); break;
                case "gd_king/Splinter Burst":    AoeAround(7f, Dmg(16f), Dmg5.Piercing, Abil.DEX, "Splinter Burst"); break;
                case "Bonemass/Toxic Belch":      AoeAround(7f, Dmg(14f), Dmg5.Poison, Abil.CON, "Toxic Belch", (int)Cond.Poisoned, 12f); break;
                case "Bonemass/Bone Spray":       AtPlayers(targets, 2, 3f, Dmg(14f), Dmg5.Piercing, Abil.DEX, "Bone Spray"); break;
                case "Dragon/Wing Attack":        AoeAround(8f, Dmg(12f), Dmg5.Bludgeoning, Abil.DEX, "Wing Attack", (int)Cond.Prone, 2f); break;
                case "Dragon/Frightful Presence": SaveOrCond(focus, Abil.WIS, Cond.Frightened, 8f, "Frightful Presence"); break;
                case "GoblinKing/Dread Gaze":     SaveOrCond(focus, Abil.WIS, Cond.Frightened, 8f, "Dread Gaze"); break;
                case "GoblinKing/Meteor":         AtPlayers(targets, 1, 4f, Dmg(18f), Dmg5.Fire, Abil.DEX, "Meteor"); break;
                case "SeekerQueen/Brood Call":    Summon("SeekerBrood", 2); break;
                case "SeekerQueen/Acid Spray":    AoeAround(8f, Dmg(12f), Dmg5.Acid, Abil.DEX, "Acid Spray"); break;
                case "Fader/Fire Surge":          AoeAround(8f, Dmg(14f), Dmg5.Fire, Abil.DEX, "Fire Surge"); break;
                case "Fader/Terrifying Roar":     SaveOrCond(focus, Abil.WIS, Cond.Frightened, 8f, "Terrifying Roar"); break;
                default:                          if (name == "Necrotic Pulse") AoeAround(7f, Dmg(12f), Dmg5.Necrotic, Abil.CON, "Necrotic Pulse");
                                                  else SaveOrCond(focus, Abil.WIS, Cond.Frightened, 6f, "Frightful Presence"); break;
            }
        }

        /// <summary>Fire this boss's lair action at the given targets.</summary>
        void DoLairAction(List<Player> targets)
        {
            // Every case announces first; only the Dragon gale hits each listed target directly,
            // with no ring or delay, and it halves on a save.
            switch (_id)
            {
                case "Eikthyr":    Announce("the storm answers (lair)"); AtPlayers(targets, 3, 3f, Dmg(14f), Dmg5.Lightning, Abil.DEX, "Storm Strike"); break;
                case "gd_king":    Announce("roots erupt (lair)"); AtPlayers(targets, 3, 3f, Dmg(10f), Dmg5.Piercing, Abil.DEX, "Root Field", (int)Cond.Restrained, 3f); break;
                case "Bonemass":   Announce("miasma rises (lair)"); AtPlayers(targets, 3, 4f, Dmg(12f), Dmg5.Poison, Abil.CON, "Miasma", (int)Cond.Poisoned, 10f); break;
                case "Dragon":     Announce("a freezing gale (lair)"); foreach (Player pl in targets) FefLegendary.HitPlayer(_c, pl, Dmg(12f), Dmg5.Cold, Abil.CON, Dc, "Freezing Gale"); break;
                case "GoblinKing": Announce("embers rain down (lair)"); AtPlayers(targets, 4, 3f, Dmg(12f), Dmg5.Fire, Abil.DEX, "Ember Rain"); break;
                case "SeekerQueen":Announce("the ceiling cracks (lair)"); AtPlayers(targets, 3, 3.5f, Dmg(14f), Dmg5.Bludgeoning, Abil.DEX, "Falling Rock"); break;
                case "Fader":      Announce("lava bursts (lair)"); AtPlayers(targets, 3, 3.5f, Dmg(16f), Dmg5.Fire, Abil.DEX, "Lava Burst"); break;
                default:           Announce("shadows lash out (lair)"); AtPlayers(targets, 2, 3f, Dmg(10f), Dmg5.Necrotic, Abil.CON, "Grasping Shadows"); break;
            }
        }
    }
}

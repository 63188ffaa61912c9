/*
 * Gives legendary creatures (bosses, or creatures flagged legendary) three Legendary Resistance
 * charges per in-game day, and lets them deal save-based hits to players across the network.
 * Charges live in the creature's ZDO as a used count plus the day it was counted, and only the
 * owner writes them. Other clients send an RPC and keep a local pending tally, so they cannot
 * overspend before the owner's write arrives. HitPlayer packs a hit and either applies it locally
 * or routes it to the target's owner, where ApplyHit rolls the save. Init binds the config,
 * RegisterRpcs needs ZRoutedRpc to exist, and EnsureManager starts one persistent manager object.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // Homebrew ("House Rules") — legendary bosses: 3/day Legendary Resistance, Legendary
    // Actions between attacks, and a banner when a fight opens. Gated as one unit.
    public static class FefLegendary
    {
        public static ConfigEntry<bool> Enabled, LairActions;
        public static ConfigEntry<float> DamageScale;

        // ZDO keys.
        public const string ZResUsed = "fef_lr_used", ZResDay = "fef_lr_day", ZLair = "fef_lair";
        /// <summary>
        /// Both peers must register these names for the routed calls to be handled.
        /// </summary>
        public const string RpcHit = "FEF_LegHit", RpcUseRes = "FEF_LegRes";

        /// <summary>
        /// Per creature: resistance uses this client has sent to the owner that do not yet show in
        /// the ZDO.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> s_pending = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Per creature: the ZDO used count when the current pending run began. Subtracting it from
        /// the used count shows how many sent uses have landed.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> s_pendingBase = new Dictionary<ZDOID, int>();
        private static GameObject s_manager;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 House Rules", "LegendaryBosses", true,
                FairyRacePlugin.AdminOnly("Bosses get Legendary Resistance (3 per day), Legendary Actions between their attacks, and a 'Roll for Initiative' banner."));
            LairActions = cfg.Bind("2 House Rules", "LairActions", true,
                FairyRacePlugin.AdminOnly("Bosses fighting near where they were summoned also use a lair action every 20 seconds."));
            DamageScale = cfg.Bind("2 House Rules", "LegendaryDamageScale", 1f,
                FairyRacePlugin.AdminOnly("Multiplier for legendary and lair action damage."));
        }

        /// <summary>
        /// A null Enabled counts as on, so the rules are active even before Init binds the config.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;

        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            // A repeated registration raises ArgumentException, which is ignored so this method
            // can be called more than once.
            try { ZRoutedRpc.instance.Register<ZPackage>(RpcHit, OnRpcHit); } catch (System.ArgumentException) { }
            try { ZRoutedRpc.instance.Register<ZDOID>(RpcUseRes, OnRpcUseRes); } catch (System.ArgumentException) { }
        }

        // Flagged bosses, or any creature whose kit item carries the 'legendary' flag.
        public static bool IsLegendary(Character c)
        {
            // Players are never legendary, and bosses always are.
            if (c == null || c.IsPlayer()) return false;
            if (c.IsBoss()) return true;
            var e = FefCreatures.Of(c);
            return e != null && e.Legendary;
        }

        /// <summary>
        /// Returns day 0 when there is no EnvMan, so the stored-day comparisons still compare
        /// against a fixed value.
        /// </summary>
        private static int Day() => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        // Charges left today, counting the ones still on their way to the creature's owner.
        public static int ResistancesLeft(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return 0;
            var z = c.m_nview.GetZDO();
            // A count stamped on an earlier day reads as zero, which is how the charges refill
            // each day.
            int used = z.GetInt(ZResDay, -1) == Day() ? z.GetInt(ZResUsed, 0) : 0;
            s_pending.TryGetValue(z.m_uid, out int pend);
            // Moves uses that have landed in the ZDO out of pending. Example: base 1, pending 2,
            // ZDO used 2 gives done 1, so pending becomes 1 and base becomes 2, leaving 3 - 2 - 1
            // = 0 charges.
            if (pend > 0 && s_pendingBase.TryGetValue(z.m_uid, out int seen))
            {
                // A used count below the base means the day rolled over and the count reset, so
                // the base is treated as zero.
                if (used < seen) seen = 0;
                int done = UnityEngine.Mathf.Min(pend, used - seen);
                if (done > 0)
                {
                    pend -= done;
                    s_pending[z.m_uid] = pend;
                    s_pendingBase[z.m_uid] = seen + done;
                }
            }
            // Floored at zero, so a combined total above three never shows a negative count.
            return UnityEngine.Mathf.Max(0, 3 - used - pend);
        }

        public static bool TryUseResistance(Character c)
        {
            if (!On || !IsLegendary(c) || ResistancesLeft(c) <= 0) return false;
            var nv = c.m_nview;
            if (nv.IsOwner())
                UseResLocal(c);
            else
            {
                var rz = nv.GetZDO();
                // The base is captured only when nothing is pending, so it marks the ZDO count
                // from before this run of sends.
                if (!s_pending.TryGetValue(rz.m_uid, out int cur) || cur <= 0)
                    s_pendingBase[rz.m_uid] = rz.GetInt(ZResDay, -1) == Day() ? rz.GetInt(ZResUsed, 0) : 0;
                s_pending[nv.GetZDO().m_uid] = s_pending.TryGetValue(nv.GetZDO().m_uid, out int p) ? p + 1 : 1;
                // The owner performs the actual write in OnRpcUseRes.
                ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), RpcUseRes, nv.GetZDO().m_uid);
            }
            // The burst and banner play on the calling peer whether or not it owns the creature.
            FefVisuals.Burst(c.GetCenterPoint(), Dmg5.Radiant, 3f, true);
            FefLegendaryHud.Flash((FefCreatures.Of(c)?.Name ?? c.GetHoverName()) + " uses Legendary Resistance!");
            return true;
        }

        private static void UseResLocal(Character c)
        {
            var z = c.m_nview.GetZDO();
            int used = z.GetInt(ZResDay, -1) == Day() ? z.GetInt(ZResUsed, 0) : 0;
            // Stamps today's day along with the new count, so the count reads as zero again on a
            // later day.
            z.Set(ZResDay, Day());
            z.Set(ZResUsed, used + 1);
        }

        // Only the boss's owner writes the charge.
        private static void OnRpcUseRes(long sender, ZDOID id)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            // Ignored if the creature is not loaded on this peer or this peer does not own it.
            if (c != null && c.m_nview != null && c.m_nview.IsOwner()) UseResLocal(c);
        }

        public static void ClearPending() { s_pending.Clear(); s_pendingBase.Clear(); }

        // A discrete attack on a player: the target saves and takes the damage; a failed
        // save may add a condition. The hit is sent to whoever owns the player.
        public static void HitPlayer(Character boss, Player target, float damage, Dmg5 type,
            Abil save, int dc, string label, int cond = -1, float condSeconds = 0f,
            bool halfOnSave = true)
        {
            if (target == null || boss == null) return;
            var pkg = new ZPackage();
            pkg.Write(boss.GetZDOID());
            // DamageScale is applied here on the sender, so the receiver gets damage that is
            // already scaled.
            pkg.Write(damage * (DamageScale != null ? DamageScale.Value : 1f));
            pkg.Write((int)type);
            pkg.Write((int)save);
            pkg.Write(dc);
            pkg.Write(label ?? "");
            pkg.Write(cond);
            pkg.Write(condSeconds);
            pkg.Write(halfOnSave);
            // A local target skips the network. SetPos(0) rewinds the package so ApplyHit reads it
            // from the start.
            if (target == Player.m_localPlayer) { pkg.SetPos(0); ApplyHit(pkg); return; }
            var nv = target.m_nview;
            if (nv == null || !nv.IsValid() || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), RpcHit, pkg);
        }

        private static void OnRpcHit(long sender, ZPackage pkg) => ApplyHit(pkg);

        /// <summary>
        /// Reads fields in exactly the order HitPlayer wrote them. The hit always applies to
        /// whichever player is local on the receiving peer.
        /// </summary>
        private static void ApplyHit(ZPackage pkg)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            ZDOID bossId = pkg.ReadZDOID();
            float dmg = pkg.ReadSingle();
            var type = (Dmg5)pkg.ReadInt();
            var save = (Abil)pkg.ReadInt();
            int dc = pkg.ReadInt();
            string label = pkg.ReadString();
            int cond = pkg.ReadInt();
            float condT = pkg.ReadSingle();
            bool half = pkg.ReadBool();
            bool saved;
            float factor;
            // With halfOnSave, the save returns a damage factor and any factor below 1 counts as
            // saved. Otherwise a passed save cancels all damage.
            if (half)
            {
                factor = FefSaves.PlayerSaveForHalf(p, save, dc, label);
                saved = factor < 1f;
            }
            else
            {
                saved = FefSaves.PlayerSave(p, save, dc, true, label, out string mod,
                    cond < 0 ? (Cond?)null : (Cond)cond);
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L((saved ? "Resisted " : "") + label + ": " + mod));
                factor = saved ? 0f : 1f;
            }
            if (dmg > 0f && factor > 0f)
            {
                var hit = new HitData { m_point = p.GetCenterPoint(), m_hitType = HitData.HitType.Impact };
                FefDamage.Add(ref hit.m_damage, type, dmg * factor);
                hit.m_attacker = bossId;
                hit.m_staggerMultiplier = 1.5f;
                // Set immediately before p.Damage so that it applies to this hit.
                FefSkipRoll.Next = true;
                p.Damage(hit);
            }
            // A cond of -1 means no condition. Otherwise the condition is applied only when the
            // save failed.
            if (cond >= 0 && !saved) FefCond.Apply(p, (Cond)cond, condT);
        }

        public static void EnsureManager()
        {
            // The null check keeps a single manager. DontDestroyOnLoad keeps it alive across scene
            // loads.
            if (s_manager != null) return;
            s_manager = new GameObject("FefLegendaryManager");
            Object.DontDestroyOnLoad(s_manager);
            s_manager.AddComponent<Manager>();
            s_manager.AddComponent<FefLegendaryHud>();
        }

        // Once a second, attaches the legendary behaviour to every living legendary creature.
        public class Manager : MonoBehaviour
        {
            private float _next;

            private void Update()
            {
                // Throttles the scan to at most once per second.
                if (!On || Time.time < _next || ZNetScene.instance == null) return;
                _next = Time.time + 1f;
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || !IsLegendary(c)) continue;
                    // The component is added only when missing, so this loop never gives a
                    // creature a second FefLegendaryBoss.
                    if (c.GetComponent<FefLegendaryBoss>() == null) c.gameObject.AddComponent<FefLegendaryBoss>();
                }
            }
        }
    }
}

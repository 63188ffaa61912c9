using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using static FairyRace.FefRealm;
using static FairyRace.FefRealmBuild;

namespace FairyRace
{
    /// <summary>
    /// Enforces a realm's environment and time-of-day while the local player is inside it,
    /// and cleans up after leaving.
    /// </summary>
    public class FefRealmRunner : MonoBehaviour
    {
        private static FefRealmRunner s_inst;

        public static string ForcedEnv;
        /// <summary>
        /// Whether time-of-day is currently being overridden by this runner
        /// </summary>
        public static bool TimeOverride;

        private FefRealmBuild.Instance m_in;
        private float m_tick;
        private float m_waitForList;

        public static void Ensure()
        {
            // Unity's boolean test also treats a destroyed runner as absent, so a new one is made.
            if (s_inst) return;
            var go = new GameObject("FEF_RealmRunner");
            // The runner must survive scene loads, since it outlives any single scene.
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefRealmRunner>();
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            var env = EnvMan.instance;
            // With no player or no environment manager, anything forced is released. Clear does
            // nothing when env is missing.
            if (!p || !env) { Clear(env); return; }
            // A trip the game refused (still teleporting, say) is tried again each frame.
            FefRealm.RetryTeleport(p);

            m_tick -= Time.deltaTime;
            if (m_tick <= 0f)
            {
                // The proximity and realm lookup run twice a second. Environment and time below
                // are applied every frame from the cached m_in.
                m_tick = 0.5f;

                // Details are built and shown only while the player is near a realm.
                var pos = p.transform.position;
                foreach (var ins in FefRealm.Instances.Values)
                {
                    var o = pos - ins.Anchor;
                    // Near means horizontally within the radius plus 150 and vertically within
                    // 400. With radius 100 and anchor height 2000, a player 240 away at height
                    // 2300 counts as near.
                    var near = new Vector2(o.x, o.z).magnitude < ins.Radius + 150f && Mathf.Abs(o.y) < 400f;
                    if (near && !ins.Details) FefRealmBuild.BuildDetails(ins);
                    // SetActive is called only when the state changes, so the check every half
                    // second does no needless toggling.
                    if (ins.Details && ins.Details.activeSelf != near) ins.Details.SetActive(near);
                }

                m_in = FefRealm.InstanceAt(pos);
                var waiting = false;
                if (m_in == null && pos.y > 1500f)
                {
                    // The list arrives with the first RPC after world load. Until then no realm is known.
                    // Ride that out and ask for it, and only send the player home if it never comes.
                    if (new Vector2(pos.x, pos.z).magnitude > 9800f && Instances.Count == 0)
                    {
                        waiting = true;
                        m_waitForList += 0.5f;
                        // This branch sees m_waitForList equal to 0.5 only on its first tick, so
                        // the list is requested once per wait, not every tick.
                        if (m_waitForList < 0.6f) FefRealm.RequestList();
                        // The wait grows by 0.5 per half-second tick, so the player is sent home
                        // after 41 ticks, about 20.5 seconds, with the list still empty. The
                        // counter resets first, so a missing profile starts a fresh wait.
                        if (m_waitForList > 20f) { m_waitForList = 0f; var pp = Game.instance?.GetPlayerProfile(); if (pp != null) p.TeleportTo(pp.GetHomePoint() + Vector3.up, p.transform.rotation, true); }
                    }
                }
                // Any tick that is not waiting resets the counter, so a later wait starts from
                // zero and asks for the list again.
                if (!waiting) m_waitForList = 0f;
            }

            if (m_in != null)
            {
                // The realm decides the environment.
                var climate = FefSeason.EnvOf(m_in.Realm);
                // The environment is forced only when it differs from the last forced one and
                // nobody else has set a debug environment, so a manual override is never replaced.
                if (ForcedEnv != climate && string.IsNullOrEmpty(env.m_debugEnv)) { ForcedEnv = climate; env.SetForceEnvironment(ForcedEnv); }

                // With the live clock on (and not a deep anchor) time runs freely;
                // otherwise the realm's own clock pins time-of-day.
                if (FefSchedule.LiveClock && m_in.Realm.AnchorMode != "deep")
                {
                    // Time is released only if this runner took it, so a debug time set elsewhere
                    // is left alone.
                    if (TimeOverride) { env.m_debugTimeOfDay = false; TimeOverride = false; }
                }
                else
                {
                    env.m_debugTimeOfDay = true;
                    env.m_debugTime = (float)m_in.Realm.Time.Frac;
                    TimeOverride = true;
                }

                // Falling below a land realm puts the player back at its entry.
                var local = p.transform.position - m_in.Anchor;
                if (!m_in.Sea && local.y < -40f)
                {
                    p.TeleportTo(m_in.Entry + Vector3.up, p.transform.rotation, false);
                }
                return;
            }

            Clear(env);
            foreach (var ins in FefRealm.Instances.Values)
            {
                if (ins.Sea) continue;
                var o = p.transform.position - ins.Anchor;
                // Outside any realm, this catches falls under a land realm: within 1.3 times its
                // radius horizontally, 40 to 1200 below the anchor, and dropping faster than 12
                // per second.
                if (new Vector2(o.x, o.z).magnitude < ins.Radius * 1.3f && o.y < -40f && o.y > -1200f && p.GetVelocity().y < -12f)
                {
                    p.TeleportTo(ins.Entry + Vector3.up, p.transform.rotation, false);
                    // One teleport per frame is enough; the next frame handles the new position.
                    return;
                }
            }
        }

        /// <summary>
        /// Give back only what we touched and only if the world hasn't moved on.
        /// </summary>
        private static void Clear(EnvMan env)
        {
            if (!env) return;
            if (ForcedEnv != null)
            {
                if (string.IsNullOrEmpty(env.m_debugEnv)) env.SetForceEnvironment("");
                ForcedEnv = null;
            }
            if (TimeOverride)
            {
                env.m_debugTimeOfDay = false;
                TimeOverride = false;
            }
        }
    }

    // Start the runner and ask for the realm list once the local player spawns
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefRealm_Spawned_Patch
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            FefRealmRunner.Ensure();
            FefRealm.RequestList();
        }
    }

    // Patch Awake, where every placed and every loaded piece passes through; tagged realm pieces take no wear from missing support
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    public static class FefRealm_WearNTear_Patch
    {
        private static readonly AccessTools.FieldRef<WearNTear, ZNetView> s_nview = AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");
        static void Postfix(WearNTear __instance)
        {
            var nv = s_nview(__instance);
            // Only pieces whose ZDO carries a non-empty realm tag are changed. Other pieces keep
            // their prefab setting.
            if (nv && nv.IsValid() && nv.GetZDO().GetString(FefRealm.ZKeyHash, "") != "") __instance.m_noSupportWear = false;
        }
    }

    // Tagged realm fires burn without fuel
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    public static class FefRealm_Fireplace_Patch
    {
        static void Postfix(Fireplace __instance)
        {
            var nv = __instance.GetComponent<ZNetView>();
            if (nv && nv.IsValid() && nv.GetZDO().GetString(FefRealm.ZKeyHash, "") != "")
                __instance.m_infiniteFuel = true;
        }
    }

    [HarmonyPatch(typeof(Game), "OnDestroy")]
    public static class FefRealm_Logout_Patch
    {
        /// <summary>
        /// This runs before the game object is destroyed, so realm roots and all static state are
        /// dropped before the next world loads.
        /// </summary>
        static void Prefix()
        {
            foreach (var inst in FefRealm.Instances.Values)
                if (inst.Root) UnityEngine.Object.Destroy(inst.Root);
            FefRealm.Instances.Clear();
            FefRealmWater.Invalidate();
            FefRealm.Records.Clear();
            FefRealm.s_serverLoaded = false;
            FefRealm.s_relocated = false;
            FefRealmBuild.ResetWorld();
            FefRealmRunner.ForcedEnv = null;
            FefRealmRunner.TimeOverride = false;
            FefRealmWander.Reset();
        }
    }

    /// <summary>A cached prefab with its bounds and name</summary>
    public class RealmTpl { public GameObject Go; public Bounds B; public string Name; public Bounds S; public bool Snap;
        /// <summary>The footprint actually used: B, with each axis that S spans taken from S when Snap is set</summary>
        public Bounds G
        {
            get
            {
                if (!Snap) return B;
                var mn = B.min; var mx = B.max;
                // An axis of S only replaces B when it spans more than 0.3. A flat snap set keeps
                // B on that axis.
                if (S.size.x > 0.3f) { mn.x = S.min.x; mx.x = S.max.x; }
                if (S.size.y > 0.3f) { mn.y = S.min.y; mx.y = S.max.y; }
                if (S.size.z > 0.3f) { mn.z = S.min.z; mx.z = S.max.z; }
                var c = new Bounds(); c.SetMinMax(mn, mx); return c;
            }
        }
    }
}

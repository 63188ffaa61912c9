/*
 * Runs a hired companion's work for whoever owns its network object: farming the area around its
 * chest, keeping a base stocked, fetching items, earthwork or guarding. Tick runs once a second
 * for rescues, day and night shift changes and guard watch, and Drive runs every frame, giving
 * priority to helping a downed ally up, then a repair trip, then an ammunition trip, then guard
 * fights. Only when none of those applies does it plan or carry out the current job. Planning
 * picks exactly one Task at a time from a cached scan of the area (m_found) that is refreshed at
 * most every 3 s. Run and its Run* helpers carry the task out, and clearing m_task hands control
 * back to the planner. Per-object skip timers and shared claims through FefJobClaims keep the
 * companion from retrying a failed target at once, and keep two companions off the same target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // What a companion does with the job they have been given: farming around
    // its chest, looking after the base, fetching, earthwork or guarding. Only
    // the owner of the companion's object runs any of it.
    public class FefCompanionWorker : MonoBehaviour
    {
        /// <summary>
        /// The hireling this worker belongs to, looked up once in Awake. Almost every method goes
        /// through it for the body (Hum), the job config, the owner, navigation and logging.
        /// </summary>
        private FefHireling h;
        /// <summary>
        /// Earliest time Drive may call Plan again: half a second after each attempt, or 5 s after
        /// a planning exception.
        /// </summary>
        private float m_planAt;
        /// <summary>
        /// Throttle for Tick, which does its work at most once per second.
        /// </summary>
        private float m_tickAt;
        /// <summary>
        /// Set during a planning pass when some work exists but is claimed by another companion or
        /// is on a first-time skip. The farm and earthwork planners check it so that the area is
        /// not declared clear while work is only postponed. Plan resets it before each non-guard
        /// pass.
        /// </summary>
        private bool m_heldBack;
        /// <summary>
        /// Set by RunDeposit when the chest could not take the whole load. While this and Waiting
        /// are both true, the planners only recheck the chest for room.
        /// </summary>
        private bool m_waitFull;
        /// <summary>
        /// Next time a chest-full wait checks for room again, every 5 s.
        /// </summary>
        private float m_fullCheckAt;
        /// <summary>
        /// Pickup walks that ended stuck since the last successful pickup. At 2, pickups of loose
        /// items away from recent work spots pause for 90 s.
        /// </summary>
        private int m_pickupFails;
        private float m_pickupPauseUntil;
        /// <summary>
        /// Diagnostic counters follow. They are only incremented here and never drive decisions.
        /// </summary>
        public int PickupPauses;
        public int HeldBack;
        public int Resumed;
        /// <summary>
        /// The one task in progress, or null. While it is null, Drive plans. Each Run* method ends
        /// the task by setting this back to null.
        /// </summary>
        private Task m_task;
        /// <summary>
        /// True while the companion stands by its chest because the area is clear or the chest is
        /// full. Set clears it.
        /// </summary>
        public bool Waiting;
        public int Swings;
        public int Picked;
        public int Deposited;
        public int Fed;
        public int Rescues;

        // ---- scanning -------------------------------------------------------
        // Everything of interest in the area, grouped once. Rescanning is the
        // expensive part, so it happens on a slow timer and the rest of the job
        // runs off the cache.
        private readonly Dictionary<FefJobs.Kind, List<ZNetView>> m_found = FefJobs.NewBuckets();
        /// <summary>
        /// Starting far in the past makes the first Rescan run at once. Run helpers pull it earlier
        /// with Mathf.Min after they change something, so the cache catches up sooner.
        /// </summary>
        private float m_scanAt = -100f;

        // A task we gave up on for a while, per object, so a boulder that is in
        // the way does not become the companion's life's work.
        private readonly Dictionary<ZDOID, float> m_skip = new Dictionary<ZDOID, float>();
        /// <summary>
        /// How many times each object has been skipped. Skip uses this count to lengthen the pause,
        /// and SkippedForNow uses it to tell a first-time skip from a repeated one.
        /// </summary>
        private readonly Dictionary<ZDOID, int> m_skipN = new Dictionary<ZDOID, int>();

        // Whether a stock rule is currently filling up (hysteresis between its
        // lower and upper bound).
        private readonly Dictionary<string, bool> m_active = new Dictionary<string, bool>();

        // Reported at most once per condition, so a missing chest does not flood
        // the log.
        private readonly HashSet<string> m_reported = new HashSet<string>();
        /// <summary>
        /// Text describing what the companion is doing. Set copies the task label here, and the
        /// planners write their waiting reasons here.
        /// </summary>
        public string Status = "";

        // For one walk: the nearest this companion got, and when that last
        // improved. No improvement for a while means it is stuck, not slow.
        private Vector3 m_goal;
        /// <summary>
        /// Where the companion stood when it last covered 3 m on the current walk. Used to count
        /// walking around an obstacle as progress.
        /// </summary>
        private Vector3 m_walkedFrom;
        /// <summary>
        /// Nearest XZ distance reached toward m_goal. MaxValue means no distance has been recorded
        /// yet, so the next one counts as progress.
        /// </summary>
        private float m_best = float.MaxValue;
        /// <summary>
        /// Last time the walk got closer, or was credited as progress. Go gives up 20 s after this.
        /// </summary>
        private float m_progressAt;
        private float m_jumpAt;
        /// <summary>
        /// When the current goal was set. Navmesh detours count as progress only within 75 s of
        /// this.
        /// </summary>
        private float m_goalAt;
        public int Jumps;
        public int Hops;

        /// <summary>
        /// The downed player or companion being helped up. It is cleared when that one is no longer
        /// a downed ally, is more than 45 m away, or has been helped.
        /// </summary>
        private Character m_rescue;
        /// <summary>
        /// Zero while the companion is still walking to the downed ally. Otherwise it is the time
        /// the 2-second help ends.
        /// </summary>
        private float m_rescueUntil;
        private float m_rescueScanAt;
        /// <summary>
        /// Set by FinishedWork for jobs that have a night shift. It makes Working false until
        /// CheckShift sees the job change or Restart runs.
        /// </summary>
        private bool m_doneThisShift;
        public int FinishedCount;
        /// <summary>
        /// CheckShift compares the current job with this one. m_jobKnown false means no job has
        /// been recorded yet, so the first check only records it.
        /// </summary>
        private HireJob m_lastJob;
        private bool m_jobKnown;

        // ---- guarding -------------------------------------------------------
        private Character m_threat;
        /// <summary>
        /// The last combat target counted in Engaged, so one fight is counted once however many
        /// ticks it lasts.
        /// </summary>
        private Character m_engagedWith;
        /// <summary>
        /// Earliest time another base alarm may be sent. Each alarm pushes it 60 s ahead.
        /// </summary>
        private float m_alarmAt;
        public int ShiftChanges;
        public int Engaged;
        public int Alerts;
        public int PatrolLegs;
        /// <summary>
        /// Starts at -1 so the first patrol leg PlanGuard picks is index 0.
        /// </summary>
        private int m_patrolIx = -1;

        public int Delivered;
        public int Crafted;
        public int Unreachable;

        // Whether a pickable or item was found to be underground. Checking is a
        // physics raycast, so the answer is kept for a minute.
        private readonly Dictionary<ZNetView, (bool, float)> m_buried = new Dictionary<ZNetView, (bool, float)>();
        public int BuriedSeen;
        public int Armed;

        // Marks an item the companion picked up or hauled, as opposed to its own gear.
        public const string FoundTag = "fef_found";

        /// <summary>
        /// The farm phase of the last task PlanFarm chose, or "haul" when it fell through to
        /// depositing. PhaseAt is when that phase was chosen.
        /// </summary>
        public string Phase = "";
        public float PhaseAt;
        public int SharedPhase;
        public int ClaimSkips;
        /// <summary>
        /// While the companion waits with KeepGoing on, the planner looks for work again every 30
        /// s.
        /// </summary>
        private float m_waitCheckAt;

        // Places the companion worked at recently; loose items near them are
        // picked up even when ground pickup is off.
        private readonly List<(Vector3 pos, float until)> m_spots = new List<(Vector3, float)>();

        // The stores' contents, counted once rather than per item asked about.
        private Dictionary<string, int> m_stockCache;
        /// <summary>
        /// Setting this to -10 forces Stored to recount on its next call. Every method that moves
        /// items in or out of the stores does this.
        /// </summary>
        private float m_stockAt = -10f;

        // The hirer's pack was full during a delivery; wait a bit before trying again.
        private float m_bagFullUntil = -100f;

        /// <summary>
        /// Rebuilt by Storage. Source, DepositChest, FetchSource, Purse, AmmoPurse and PlanAssigned
        /// read it as it stands, so Storage must have run earlier in the same planning pass.
        /// </summary>
        private List<Container> m_storage = new List<Container>();

        // ---- repairs --------------------------------------------------------
        // Gear below this share of its durability is taken to a station by the
        // base job.
        public const float BaseRepairStart = 0.9f;

        // A trip the companion is on to repair something.
        private CraftingStation m_errand;
        /// <summary>
        /// Earliest time NeedsRepair runs again: 3 s after each check, 20 s when no station can
        /// repair the worn gear, and 5 s after a repair trip.
        /// </summary>
        private float m_errandCheckAt;
        /// <summary>
        /// A repair trip is abandoned 75 s after this.
        /// </summary>
        private float m_errandStarted;

        public int Repairs;
        /// <summary>
        /// How many times the companion has visited a station to repair, by station name.
        /// </summary>
        public readonly Dictionary<string, int> RepairVisits = new Dictionary<string, int>();
        public string LastRepairLine = "";
        /// <summary>
        /// Items taken out of chests for a repairfetch task, each paired with the inventory it came
        /// from. They go back after the repair, or at the start of the next PlanRepair if any are
        /// still carried.
        /// </summary>
        private readonly List<KeyValuePair<ItemDrop.ItemData, Inventory>> m_repairBatch = new List<KeyValuePair<ItemDrop.ItemData, Inventory>>();
        /// <summary>
        /// Cooldown per station for repair trips: 10 s after a visit that repaired something, 300 s
        /// after one that did not, or after the companion could not reach it or gave up on it.
        /// </summary>
        private readonly Dictionary<CraftingStation, float> m_errandSkip = new Dictionary<CraftingStation, float>();

        // ---- arrows / bolts ------------------------------------------------
        private CraftingStation m_ammoAt;
        private float m_ammoCheckAt;
        private float m_ammoStarted;

        public int AmmoCrafted;
        public int AmmoReports;
        public int AmmoTrips;
        /// <summary>
        /// Problem keys already reported by SayAmmo. Cleared once ammunition is back above the low
        /// mark or after a craft.
        /// </summary>
        private readonly HashSet<string> m_ammoSaid = new HashSet<string>();
        public string LastAmmoReport = "";

        // Below this share of a full stack the companion goes to make more.
        public const float AmmoLow = 0.3f;

        // ---- crafting for the fetch list ------------------------------------
        private Container m_craftFor;
        private Inventory m_repairHome;

        public int Replanted;
        /// <summary>
        /// Harvested crops waiting to be replanted, each with the time it becomes due. LateTick
        /// works through them.
        /// </summary>
        private readonly List<(string grown, Vector3 at, Quaternion rot, float when)> m_replant = new List<(string, Vector3, Quaternion, float)>();

        // ---- earthwork ------------------------------------------------------
        private string m_earthKey;
        public int EarthSwings;
        public int EarthBlocked;
        private FefEarthPlan m_earthPlan;
        /// <summary>
        /// Either "pick" or "hoe". It decides the step size in SwingHeight, whether cells may be
        /// raised, and the fallback swing animation.
        /// </summary>
        private string m_earthTool;
        /// <summary>
        /// Plans near the chest are re-checked at most every 3 s while earthwork is being planned.
        /// </summary>
        private float m_earthCheckAt;
        /// <summary>
        /// Set when a plan this companion worked on turns out finished. PlanEarthwork then reports
        /// it, and may send the companion back through FinishedWork.
        /// </summary>
        private bool m_earthFinished;
        /// <summary>
        /// Ground positions of the cells in the claimed patch. SwingHeight clears it once the patch
        /// is done, and SwingPaint clears it after its single swing.
        /// </summary>
        private readonly List<Vector3> m_earthCells = new List<Vector3>();
        /// <summary>
        /// Earthwork patch keys given up on for 60 s after a stalled earth task.
        /// </summary>
        private readonly Dictionary<string, float> m_skipKeys = new Dictionary<string, float>();

        /// <summary>
        /// Layer masks are resolved the first time IsBuried runs. -1 means they have not been
        /// resolved yet.
        /// </summary>
        private static int s_terrainMask = -1;
        private static int s_rockMask = -1;

        /// <summary>
        /// The order here is the order of preference in PlanFarm. For example, loose items are
        /// tried before pickables, and trees before hunting.
        /// </summary>
        public static readonly string[] FarmPhases = { "pickup", "pick", "chop", "mine", "bush", "hunt" };

        public Character RescueTarget { get { return m_rescue; } }

        private void Awake()
        {
            // Assumes the FefHireling sits on the same object. Almost everything else dereferences
            // h.
            h = GetComponent<FefHireling>();
        }

        public JobConfig Cfg { get { return h.Job; } }
        /// <summary>
        /// The job for the present time of day, chosen by the job config from whether it is night.
        /// </summary>
        public HireJob Current { get { return Cfg.Current(FefJobs.IsNight()); } }

        // A job that is ON: the mod's jobs are allowed, it has a job, it has a
        // chest, it is not waiting by you, and it is on its feet. Everything
        // else in here checks this same predicate, so flipping the switch stops
        // every job at once.
        public bool Working
        {
            get
            {
                return FefJobs.Enabled != null && FefJobs.Enabled.Value
                       && Current != HireJob.Follow && Cfg.HasChest
                       && !h.Waiting && !h.Downed
                       && !m_doneThisShift;
            }
        }

        public bool DoneThisShift { get { return m_doneThisShift; } }

        // The job is done and it comes back to you. A job without a night shift
        // is switched to following; one with a night shift just stops for the
        // rest of this shift.
        private bool FinishedWork(string why)
        {
            // FollowWhenDone off returns false with nothing changed, so the caller falls through
            // to its own waiting branch.
            var cfg = Cfg;
            if (!cfg.FollowWhenDone) return false;
            m_task = null;
            FinishedCount++;
            if (!cfg.HasNight)
            {
                // A job without a night shift becomes Follow and is saved, so Current, and with it
                // Working, change for good.
                cfg.Job = HireJob.Follow;
                h.SaveJob(cfg);
            }
            // Restart clears m_doneThisShift, so the flag is set only after it. Setting it first
            // would be undone straight away.
            Restart();
            if (cfg.HasNight) m_doneThisShift = true;
            ArmForCombat();
            Tell("All done (" + why + ") - coming back to you.");
            return true;
        }

        public bool OnDuty
        {
            // A guard with GuardDay off is only on duty at night. By day PlanGuard just rests it
            // by the chest.
            get { return Current == HireJob.Guard && (Cfg.GuardDay || FefJobs.IsNight()); }
        }

        public bool OnPatrol
        {
            get { return m_task != null && m_task.Kind == "patrol"; }
        }

        public string TaskKind
        {
            get { return m_task == null ? "" : m_task.Kind; }
        }

        public Vector3? TaskPos
        {
            get { return m_task == null ? (Vector3?)null : m_task.Pos; }
        }

        public Character Threat { get { return m_threat; } }

        /// <summary>
        /// Clears per-job state so the next Plan starts fresh: the task, waiting, reports, skips
        /// and the full-chest wait. Setting m_lastJob to the current job keeps CheckShift from
        /// treating the restart as a shift change.
        /// </summary>
        public void Restart()
        {
            m_doneThisShift = false;
            m_task = null;
            Waiting = false;
            m_reported.Clear();
            m_skip.Clear();
            m_skipN.Clear();
            m_waitFull = false;
            // Forces the next Rescan to run regardless of the 3-second timer.
            m_scanAt = -100f;
            Status = "";
            m_lastJob = Current;
            m_jobKnown = true;
        }

        /// <summary>
        /// Finds the companion's chest by its stored id. The result is null when the chest is not
        /// loaded or the scene does not exist yet.
        /// </summary>
        private Container ChestComp()
        {
            var cfg = Cfg;
            if (!cfg.HasChest) return null;
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(cfg.Chest) : null;
            return go != null ? go.GetComponent<Container>() : null;
        }

        private Vector3 Home { get { return Cfg.ChestPos; } }

        /// <summary>
        /// Says a problem once per key until the key is removed from m_reported or Restart clears
        /// it. With reports switched off it neither shows nor logs. Tell, by contrast, always logs.
        /// </summary>
        private void Report(string key, string text)
        {
            if (!Cfg.Reports || m_reported.Contains(key)) return;
            m_reported.Add(key);
            var hirer = h.Hirer;
            if (hirer != null && hirer == Player.m_localPlayer)
                hirer.Message(MessageHud.MessageType.TopLeft, FefLoc.L(h.Name + ": " + text));
            h.Log(h.Name + ": " + text);
        }

        public void Tick()
        {
            // Only the owner of the network object acts, so two machines never drive the same
            // companion.
            if (!h.IsOwner) return;
            if (Time.time < m_tickAt) return;
            m_tickAt = Time.time + 1f;
            // The order matters. A rescue target found here makes Drive's next call go straight to
            // DriveRescue, and CheckShift may restart the job before the guard check reads it.
            FindRescue();
            CheckShift();
            if (Working && Current == HireJob.Guard)
            {
                try { GuardWatch(); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Companion guard: " + e.Message); }
                // Counts a fight the AI picked on its own, as well as ones Drive hands it from
                // m_threat.
                var target = h.Ai != null ? h.Ai.m_targetCreature : null;
                if (target != null && target != m_engagedWith && !target.IsDead())
                {
                    m_engagedWith = target;
                    Engaged++;
                }
            }
            else m_threat = null;
        }

        private void Tell(string text)
        {
            h.Log(h.Name + ": " + text);
            if (!Cfg.Reports) return;
            var hirer = h.Hirer;
            if (hirer != null && hirer == Player.m_localPlayer)
                hirer.Message(MessageHud.MessageType.TopLeft, FefLoc.L(h.Name + ": " + text));
        }

        /// <summary>
        /// Notices when Current changes, whether from day and night or from a new setting. A
        /// changed job always clears the done-for-this-shift flag. Only jobs with a night shift get
        /// the restart, the count and the announcement.
        /// </summary>
        private void CheckShift()
        {
            var job = Current;
            if (!m_jobKnown)
            {
                m_jobKnown = true;
                m_lastJob = job;
                return;
            }
            if (job == m_lastJob) return;
            m_lastJob = job;
            m_doneThisShift = false;
            if (!Cfg.HasNight) return;
            ShiftChanges++;
            bool night = FefJobs.IsNight();
            // Ends the old task first so the combat weapon is put back in hand before Restart
            // wipes the rest.
            if (m_task != null) EndTask();
            Restart();
            if (job == HireJob.Follow)
            {
                Tell((night ? "Night" : "Morning") + " - my shift is over, I'm coming to you.");
                return;
            }
            Tell((night ? "Dusk - starting the night shift: " : "Dawn - starting the day shift: ") + FefJobs.JobName(job).ToLowerInvariant() + ".");
        }

        // Looks for enemies inside the guarded area. The nearest one becomes the
        // threat; one that is going for a building or for one of ours raises the
        // alarm, at most once a minute.
        private void GuardWatch()
        {
            m_threat = null;
            if (!OnDuty) return;
            var cfg = Cfg;
            Vector3 home = cfg.ChestPos;
            float range = cfg.Range;
            Character raider = null;
            float best = float.MaxValue;
            foreach (var c in Character.GetAllCharacters())
            {
                // Ignores the companion itself, the dead, players, tamed creatures, and anything
                // that is not driven by a MonsterAI or is another companion.
                if (c == null || c == h.Hum || c.IsDead() || c is Player || c.IsTamed()) continue;
                var ai = c.GetBaseAI() as MonsterAI;
                if (ai == null || c.GetComponent<FefHireling>() != null) continue;
                Vector3 p = c.transform.position;
                // Counts only creatures within range of the chest horizontally, no more than 30 m
                // above or below it, and hostile to the companion.
                if (Utils.DistanceXZ(p, home) > range || Mathf.Abs(p.y - home.y) > 30f || !BaseAI.IsEnemy(h.Hum, c)) continue;
                // Nearness is measured from the companion, not from the chest, so the threat is
                // the one it can reach soonest.
                float d = (p - transform.position).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    m_threat = c;
                }
                var target = ai.m_targetCreature;
                bool attacking;
                // A creature with a static target counts as attacking outright. One targeting a
                // player, a tamed creature or a companion counts only when that target is within 5
                // m beyond the guarded range.
                if (ai.m_targetStatic != null) attacking = true;
                else if (target != null && (target is Player || target.IsTamed() || target.GetComponent<FefHireling>() != null))
                    attacking = Utils.DistanceXZ(target.transform.position, home) <= range + 5f;
                else attacking = false;
                // The first attacker in character order names the alarm, not the nearest one.
                if (attacking && raider == null) raider = c;
            }
            if (raider != null && Time.time >= m_alarmAt)
            {
                m_alarmAt = Time.time + 60f;
                Alerts++;
                string msg = h.Name + ": the base is under attack! (" + Loc(raider.m_name) + ")";
                h.Log(msg);
                FefJobs.SendAlarm(msg, home, h.OwnerId);
            }
        }

        /// <summary>
        /// Loads a turret first when a turret within 5 m beyond the range wants ammunition that the
        /// pack or the chest can supply. Otherwise it sets the next patrol leg. The patrol task is
        /// ended by RunPatrol, so each call moves one leg around.
        /// </summary>
        private void PlanGuard()
        {
            if (!OnDuty)
            {
                Status = "Resting by the chest (on guard at night)";
                return;
            }
            var cfg = Cfg;
            var stores = new List<Inventory> { Inv };
            var chest = ChestComp();
            if (chest != null && chest.GetInventory() != null) stores.Add(chest.GetInventory());
            foreach (var turret in UnityEngine.Object.FindObjectsOfType<Turret>())
            {
                if (turret == null || Vector3.Distance(turret.transform.position, cfg.ChestPos) > cfg.Range + 5f) continue;
                if (FefTurretAmmo.Wants(turret) && FefTurretAmmo.Find(turret, stores) != null)
                {
                    Set("loadturret", "Loading the ballista", turret.GetComponent<ZNetView>(), turret, turret.transform.position, 2.5f);
                    return;
                }
            }

            // The rounds: points on a circle just inside the guarded range.
            int legs = Mathf.Clamp(Mathf.RoundToInt(cfg.Range / 5f), 4, 8);
            m_patrolIx = (m_patrolIx + 1) % legs;
            float ang = m_patrolIx * Mathf.PI * 2f / legs;
            // The circle sits at 90% of the range, and never under 3 m. For example, a range of 20
            // puts each point 18 m from the chest.
            float radius = Mathf.Max(3f, cfg.Range * 0.9f);
            Vector3 p = cfg.ChestPos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius;
            RaycastHit hit;
            // Casts down from 2.5 m above chest height, so a point under a roof or an overhang
            // near the chest's level is found. When that misses, the zone ground height is used,
            // then the chest's own height.
            if (Physics.Raycast(new Vector3(p.x, cfg.ChestPos.y + 2.5f, p.z), Vector3.down, out hit, 40f, LayerMask.GetMask("terrain", "static_solid", "Default", "piece")))
                p.y = hit.point.y;
            else
            {
                float ground;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out ground)) p.y = ground;
                else p.y = cfg.ChestPos.y;
            }
            Set("patrol", "On guard - walking the rounds", null, null, p, 2f);
        }

        private void RunPatrol(MonsterAI ai, float dt, Task t)
        {
            // Ends the patrol the moment the guard goes off duty.
            if (!OnDuty) { m_task = null; return; }
            if (!t.Hit)
            {
                bool there = Utils.DistanceXZ(transform.position, t.Pos) <= 2.2f && Mathf.Abs(t.Pos.y - transform.position.y) < 4f;
                // A leg that is not reached within 25 s is dropped, and the next Plan picks the
                // following point.
                if (!there && Time.time - t.Started > 25f) { m_task = null; return; }
                if (!there)
                {
                    Go(ai, dt, t.Pos, t.Reach, false);
                    return;
                }
                ai.StopMoving();
                t.Hit = true;
                // Reaching the point starts a pause of 2 to 4 s. Hit marks that the walking stage
                // is over.
                t.HitAt = Time.time + UnityEngine.Random.Range(2f, 4f);
                PatrolLegs++;
            }
            // Stand at the point for a moment and look around.
            ai.StopMoving();
            // Turns the view 40 degrees per second since the task started, sweeping the
            // surroundings while it stands there.
            ai.LookAt(transform.position + Quaternion.Euler(0f, (Time.time - t.Started) * 40f, 0f) * Vector3.forward * 5f + Vector3.up);
            if (Time.time >= t.HitAt) m_task = null;
        }

        private void FindRescue()
        {
            // Drops the current rescue target when it is no longer a downed ally or has moved more
            // than 45 m away.
            if (m_rescue != null && (!FefJobs.IsDownedAlly(m_rescue, h) || Vector3.Distance(m_rescue.transform.position, transform.position) > 45f))
                m_rescue = null;
            // Rescuing needs the HelpDowned option on, and never comes from a downed companion or
            // a brawler.
            if (m_rescue != null || FefJobs.HelpDowned == null || !FefJobs.HelpDowned.Value || h.Downed || h.IsBrawler) return;
            if (Time.time < m_rescueScanAt) return;
            m_rescueScanAt = Time.time + 1f;
            // A companion in a fight does not go looking for someone to help.
            if (FefCombat.Active && FefCombat.InFight(transform.position)) return;

            Character who = null;
            // Starting at 30 means nobody further than 30 m away is chosen. A candidate counts
            // only if FefJobs.Claim accepts it for this companion.
            float best = 30f;
            foreach (var p in Player.GetAllPlayers())
            {
                if (!FefJobs.IsDownedAlly(p, h)) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < best && FefJobs.Claim(p, h))
                {
                    best = d;
                    who = p;
                }
            }
            // Companions are searched only when no downed player qualifies. So a player 25 m away
            // wins over a companion 5 m away.
            if (who == null)
            {
                foreach (var other in FefHireling.All)
                {
                    if (other == null || !FefJobs.IsDownedAlly(other.Hum, h)) continue;
                    float d = Vector3.Distance(other.transform.position, transform.position);
                    if (d < best && FefJobs.Claim(other.Hum, h))
                    {
                        best = d;
                        who = other.Hum;
                    }
                }
            }
            if (who != null)
            {
                m_rescue = who;
                m_rescueUntil = 0f;
                Status = "Helping " + NameOf(who) + " up";
            }
        }

        /// <summary>
        /// Player name for players, the companion's own name for companions, otherwise the
        /// creature's name token.
        /// </summary>
        private static string NameOf(Character c)
        {
            var p = c as Player;
            if (p != null) return p.GetPlayerName();
            return c.GetComponent<FefHireling>()?.Name ?? c.m_name;
        }

        // Returns false when the companion should keep the manual following/idle
        // behaviour; returns true when a job owns this frame (and has already
        // done the move, so the caller must not).
        public bool Drive(MonsterAI ai, float dt)
        {
            // Not the owner or downed: the caller keeps its default behaviour.
            if (!h.IsOwner || h.Downed) return false;
            if (m_rescue != null) return DriveRescue(ai, dt);

            // A repair trip starts only when the AI has no combat target, and NeedsRepair runs at
            // most once per m_errandCheckAt period. These trips run whether or not the companion
            // is working.
            if (ai.m_targetCreature == null && (m_errand != null || (Time.time >= m_errandCheckAt && NeedsRepair())))
            {
                if (DriveErrand(ai, dt)) return true;
            }
            // Ammunition trips wait until no repair trip is under way.
            if (ai.m_targetCreature == null && m_errand == null && (m_ammoAt != null || (Time.time >= m_ammoCheckAt && NeedsAmmo())))
            {
                if (DriveAmmo(ai, dt)) return true;
            }

            // With the job off, any leftover task is ended so the weapon comes back in hand.
            if (!Working)
            {
                if (m_task != null) EndTask();
                return false;
            }

            // On guard with nothing targeted yet, the threat that GuardWatch found is handed to
            // the AI as its target.
            if (ai.m_targetCreature == null && m_threat != null && Current == HireJob.Guard)
            {
                // The threat is dropped if it is dead, if the companion's aggression setting is 0,
                // or if it has left the guarded range by more than 5 m.
                if (m_threat.IsDead() || h.Settings.Aggro == 0 || Utils.DistanceXZ(m_threat.transform.position, Cfg.ChestPos) > Cfg.Range + 5f)
                {
                    m_threat = null;
                }
                else
                {
                    m_task = null;
                    ai.m_targetCreature = m_threat;
                    try { ai.SetAlerted(true); } catch { }
                    ArmForCombat();
                    if (m_engagedWith != m_threat)
                    {
                        m_engagedWith = m_threat;
                        Engaged++;
                    }
                    Status = "On guard - fighting " + Loc(m_threat.m_name);
                    // Returns false so the AI's own combat code runs the fight.
                    return false;
                }
            }

            // Any combat target outside a hunt stops the work and arms the companion. During a
            // hunt, RunHunt handles the target itself.
            if (ai.m_targetCreature != null && (m_task == null || m_task.Kind != "hunt"))
            {
                m_task = null;
                ArmForCombat();
                return false;
            }

            if (m_task == null)
            {
                if (Time.time >= m_planAt)
                {
                    // Planning runs at most twice a second while there is no task, since it reads
                    // the whole scan cache.
                    m_planAt = Time.time + 0.5f;
                    try { Plan(); }
                    catch (Exception e)
                    {
                        Jotunn.Logger.LogWarning("Companion jobs: " + e.Message);
                        m_planAt = Time.time + 5f;
                    }
                }
                if (m_task == null)
                {
                    // No task after planning: the companion keeps near the chest, and Drive still
                    // owns the frame.
                    IdleAtChest(ai, dt);
                    return true;
                }
            }

            try { Run(ai, dt); }
            catch (Exception e)
            {
                var inner = e.InnerException ?? e;
                // Logs the first stack line of the real exception. The failed target is then
                // skipped for 30 s (longer on repeats), so one broken object does not throw every
                // frame.
                Jotunn.Logger.LogWarning("Companion jobs (" + m_task?.Kind + "): " + inner.Message + " @ " + inner.StackTrace?.Split('\n').FirstOrDefault());
                Skip(m_task, 30f);
                m_task = null;
            }
            return true;
        }

        /// <summary>
        /// Walks to the ally at a run until within 1.6 m, then helps for 2 s. Stepping further than
        /// 3 m away during the help restarts the approach.
        /// </summary>
        private bool DriveRescue(MonsterAI ai, float dt)
        {
            var who = m_rescue;
            if (who == null || !FefJobs.IsDownedAlly(who, h))
            {
                m_rescue = null;
                return false;
            }
            // Claims the ally again on every frame while helping.
            FefJobs.Claim(who, h);
            float dist = Vector3.Distance(who.transform.position, transform.position);
            if (m_rescueUntil <= 0f)
            {
                if (dist > 1.6f)
                {
                    Go(ai, dt, who.transform.position, 1.3f, true);
                    return true;
                }
                ai.StopMoving();
                m_rescueUntil = Time.time + 2f;
                // The trigger is wrapped in try because the animator may be missing; the rescue
                // goes on without the animation.
                try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }
                var local = Player.m_localPlayer;
                if (who == local) local.Message(MessageHud.MessageType.Center, FefLoc.L(h.Name + " is helping you up..."));
            }
            ai.LookAt(who.GetCenterPoint());
            if (dist > 3f)
            {
                m_rescueUntil = 0f;
                return true;
            }
            if (Time.time < m_rescueUntil)
            {
                ai.StopMoving();
                return true;
            }
            var player = who as Player;
            if (player != null)
            {
                // Players are healed by a quarter of their maximum health, but at least 5. For
                // example, 100 maximum heals 25, and 12 maximum heals 5. Companions are handed to
                // HelpedUp instead.
                who.Heal(Mathf.Max(5f, who.GetMaxHealth() * 0.25f), true);
                if (player == Player.m_localPlayer) player.Message(MessageHud.MessageType.Center, FefLoc.L(h.Name + " helped you back up"));
                h.Log(h.Name + " helped " + NameOf(who) + " back up.");
            }
            else
            {
                var other = who.GetComponent<FefHireling>();
                if (other != null) other.HelpedUp(h.Name);
            }
            Rescues++;
            m_rescue = null;
            Status = "";
            return true;
        }

        // Walks toward pos. Returns true when there. A walk that makes no
        // progress for 20 s, or that the navigation gives up on, ends the
        // current errand or task.
        private bool Go(MonsterAI ai, float dt, Vector3 pos, float reach, bool run)
        {
            Vector3 me = transform.position;
            float dist = Utils.DistanceXZ(me, pos);
            float dy = pos.y - me.y;
            // Being there needs the XZ distance within reach and less than 2.4 m of height
            // difference, so a target on a ledge above is not counted as reached.
            if (dist <= reach && Mathf.Abs(dy) < 2.4f)
            {
                ai.StopMoving();
                // Resetting the best distance makes the next walk start its progress tracking
                // fresh.
                m_best = float.MaxValue;
                return true;
            }
            // A goal that moved more than 1 m counts as a new walk. A creature or point that
            // creeps less than that keeps the same stall timer.
            if ((pos - m_goal).sqrMagnitude > 1f)
            {
                m_goal = pos;
                m_best = float.MaxValue;
                m_progressAt = Time.time;
                m_goalAt = Time.time;
                m_walkedFrom = me;
            }
            // Only an improvement of more than 0.4 m counts as progress. Each improvement also
            // refreshes this companion's claim on the task's target.
            if (dist < m_best - 0.4f)
            {
                m_best = dist;
                m_progressAt = Time.time;
                if (m_task != null && m_task.Nv != null) FefJobClaims.Touch(m_task.Nv, this);
            }
            // Walking around an obstacle on the navmesh counts as progress for a while.
            if ((me - m_walkedFrom).sqrMagnitude > 9f)
            {
                m_walkedFrom = me;
                if (h.Nav.Mode == "navmesh" && Time.time - m_goalAt < 75f) m_progressAt = Time.time;
            }

            var hirer = h.Hirer;
            // The navigation is anchored to the chest while working, else to the hirer, else to
            // the companion's own position.
            Vector3 anchor = Working ? Cfg.ChestPos : hirer != null ? hirer.transform.position : me;
            // Runs when asked to, or whenever the target is more than 10 m away.
            bool stuck = FefCompanionNav.JobMove(h, dt, pos, reach, run || dist > 10f, anchor);
            // No 0.4 m improvement for 20 s is treated the same as the navigation reporting it
            // stuck.
            if (!stuck && Time.time - m_progressAt > 20f)
            {
                stuck = true;
                m_progressAt = Time.time;
                m_best = float.MaxValue;
                h.Nav.Note("no nearer to it in 20 s - giving it up");
            }
            // A stuck walk ends whatever it was for, in this order: a repair trip, an ammunition
            // trip, then the task. Pickups also count toward the 90-second pickup pause.
            if (stuck)
            {
                Unreachable++;
                if (m_errand != null)
                {
                    ErrandUnreachable();
                    return false;
                }
                if (m_ammoAt != null)
                {
                    Tell("I can't find a way to the " + Loc(m_ammoAt.m_name) + ".");
                    m_ammoAt = null;
                    m_ammoCheckAt = Time.time + 300f;
                    return false;
                }
                if (m_task != null && m_task.Kind == "pickup" && ++m_pickupFails >= 2)
                {
                    m_pickupFails = 0;
                    m_pickupPauseUntil = Time.time + 90f;
                    PickupPauses++;
                    h.Nav.Note("loose items keep being out of reach - other work first for 90 s");
                }
                bool enclosed = h.Nav.Enclosed;
                h.Nav.Enclosed = false;
                if (m_task != null)
                {
                    Report("cantreach_" + m_task.Kind, "I can't find a safe way to some of the work - skipping it.");
                    // A target the navigation found walled in is skipped for 1800 s, otherwise 240
                    // s. Skip multiplies this on repeats, so a third enclosed failure means 7200
                    // s.
                    Skip(m_task, enclosed ? 1800f : 240f);
                    m_task = null;
                }
                Status = "Can't reach that - skipping it";
            }
            return false;
        }

        /// <summary>
        /// Two tests. Terrain more than 0.8 m above the point, found by a ray cast from 50 m up
        /// over 100 m, means buried. Failing that, a 0.1 m sphere just above the point touching
        /// static_solid means it is inside rock.
        /// </summary>
        public static bool IsBuried(Vector3 p)
        {
            if (s_terrainMask < 0)
            {
                s_terrainMask = LayerMask.GetMask("terrain");
                s_rockMask = LayerMask.GetMask("static_solid");
            }
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(p.x, p.y + 50f, p.z), Vector3.down, out hit, 100f, s_terrainMask, QueryTriggerInteraction.Ignore) && hit.point.y > p.y + 0.8f)
                return true;
            return Physics.CheckSphere(p + Vector3.up * 0.2f, 0.1f, s_rockMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The answer is cached for 60 s per object. BuriedSeen and the note count only a change to
        /// buried, not every check that repeats it.
        /// </summary>
        private bool Buried(ZNetView nv)
        {
            float now = Time.time;
            (bool, float) known;
            if (m_buried.TryGetValue(nv, out known) && now < known.Item2) return known.Item1;
            if (m_buried.Count > 512) m_buried.Clear();
            bool buried = IsBuried(nv.transform.position);
            if (buried)
            {
                (bool, float) before;
                if (!m_buried.TryGetValue(nv, out before) || !before.Item1)
                {
                    BuriedSeen++;
                    h.Nav.Note("passing over a buried " + Utils.GetPrefabName(nv.gameObject) + " (the ground is over it)");
                }
            }
            m_buried[nv] = (buried, now + 60f);
            return buried;
        }

        private void IdleAtChest(MonsterAI ai, float dt)
        {
            Vector3 home = Home;
            // The walk starts only beyond 3.5 m and stops at 2.5 m. The 1 m gap keeps small drift
            // from restarting the walk.
            if (Utils.DistanceXZ(transform.position, home) > 3.5f)
            {
                Go(ai, dt, home, 2.5f, false);
                return;
            }
            ai.StopMoving();
        }

        private Inventory Inv { get { return h.Hum.GetInventory(); } }

        /// <summary>
        /// Picks the axe (or, for pickaxe true, the pickaxe) with the highest tool tier. Ties are
        /// broken by higher chop or pickaxe damage, and anything with no such damage is ignored.
        /// For example, a tier 3 tool with 20 damage beats a tier 2 with 40, and between two tier 2
        /// tools the one with 40 beats the one with 30.
        /// </summary>
        private ItemDrop.ItemData BestTool(bool pickaxe)
        {
            ItemDrop.ItemData best = null;
            var inv = Inv;
            if (inv == null) return null;
            foreach (var it in inv.GetAllItems())
            {
                if (it == null || !(it.IsWeapon() || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)) continue;
                var dmg = it.m_shared.m_damages;
                float v = pickaxe ? dmg.m_pickaxe : dmg.m_chop;
                if (v <= 0f) continue;
                if (best != null && it.m_shared.m_toolTier <= best.m_shared.m_toolTier)
                {
                    if (it.m_shared.m_toolTier != best.m_shared.m_toolTier) continue;
                    if (v <= (pickaxe ? best.m_shared.m_damages.m_pickaxe : best.m_shared.m_damages.m_chop)) continue;
                }
                best = it;
            }
            return best;
        }

        private static int MinTier(Component c)
        {
            // Tool tier a target needs before it can be damaged; 0 for any other component type.
            if (c is TreeBase tree) return tree.m_minToolTier;
            if (c is TreeLog log) return log.m_minToolTier;
            if (c is MineRock5 rock5) return rock5.m_minToolTier;
            if (c is MineRock rock) return rock.m_minToolTier;
            if (c is Destructible des) return des.m_minToolTier;
            return 0;
        }

        private void Hold(ItemDrop.ItemData tool)
        {
            if (tool == null || h.Hum.IsItemEquiped(tool)) return;
            var right = h.Hum.RightItem;
            // Before switching to the tool, a real weapon in the right hand is remembered, so
            // ArmForCombat can pick it again later.
            if (right != null && right != tool && !IsTool(right) && right.IsWeapon()) FefHire.RememberWeapon(h, right);
            h.Hum.EquipItem(tool, false);
            h.Pack?.Save();
        }

        /// <summary>
        /// A tool is anything with pickaxe damage, anything of the Tool type, or a chop-only item.
        /// An axe that also does slash, blunt or pierce damage counts as a weapon.
        /// </summary>
        public static bool IsTool(ItemDrop.ItemData it)
        {
            if (it == null) return false;
            var d = it.m_shared.m_damages;
            return d.m_pickaxe > 0f
                   || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
                   || (d.m_chop > 0f && d.m_slash <= 0f && d.m_blunt <= 0f && d.m_pierce <= 0f);
        }

        /// <summary>
        /// True when a tool is in the right hand, or when the right hand is empty and no bow is
        /// held in the left.
        /// </summary>
        public bool NeedsArming
        {
            get
            {
                var right = h.Hum.RightItem;
                var left = h.Hum.LeftItem;
                if (right != null) return IsTool(right);
                return left == null || left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow;
            }
        }

        // The remembered weapon if it is still carried, else the hardest-hitting
        // melee weapon, else the hardest-hitting bow.
        public ItemDrop.ItemData CombatWeapon()
        {
            var inv = Inv;
            if (inv == null) return null;
            string remembered = FefHire.RememberedWeapon(h);
            ItemDrop.ItemData melee = null, bow = null;
            float meleeDmg = -1f, bowDmg = -1f;
            foreach (var it in inv.GetAllItems())
            {
                if (it == null || !it.IsWeapon() || IsTool(it) || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) continue;
                // The remembered weapon is matched by prefab name and quality written as
                // "name:quality". It wins at once, wherever it lies in the pack.
                if (remembered != null && it.m_dropPrefab != null && it.m_dropPrefab.name + ":" + it.m_quality == remembered) return it;
                float dmg = it.GetDamage().GetTotalDamage();
                if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    if (dmg > bowDmg) { bowDmg = dmg; bow = it; }
                }
                else if (dmg > meleeDmg) { meleeDmg = dmg; melee = it; }
            }
            return melee ?? bow;
        }

        private ItemDrop.ItemData BestShield()
        {
            ItemDrop.ItemData best = null;
            float block = -1f;
            foreach (var it in Inv.GetAllItems())
            {
                // The shield with the highest block power as given by GetBlockPower(1) wins.
                if (it != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && it.GetBlockPower(1f) > block)
                {
                    block = it.GetBlockPower(1f);
                    best = it;
                }
            }
            return best;
        }

        public void ArmForCombat()
        {
            // Does nothing when the companion already holds a proper weapon, or a bow in the left
            // hand.
            if (h == null || h.Hum == null || !NeedsArming) return;
            var wpn = CombatWeapon();
            if (wpn == null || h.Hum.IsItemEquiped(wpn)) return;
            // A tool in the right hand is unequipped before the weapon goes on.
            if (h.Hum.RightItem != null && IsTool(h.Hum.RightItem)) h.Hum.UnequipItem(h.Hum.RightItem, false);
            h.Hum.EquipItem(wpn, false);
            // A one-handed weapon also gets the best shield, but only when the left hand is free.
            if (wpn.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && h.Hum.LeftItem == null)
            {
                var shield = BestShield();
                if (shield != null) h.Hum.EquipItem(shield, false);
            }
            Armed++;
            h.Pack?.Save();
        }

        /// <summary>
        /// Ends the task and puts the weapon back in hand, so a companion leaving work is never
        /// left holding only an axe.
        /// </summary>
        private void EndTask()
        {
            m_task = null;
            ArmForCombat();
        }

        private bool Skipped(ZNetView nv)
        {
            // Invalid objects and ones claimed by another companion count as skipped too, so
            // planners can use this single test.
            if (nv == null || !nv.IsValid()) return true;
            if (FefJobClaims.ClaimedByOther(nv, this)) return true;
            float until;
            return m_skip.TryGetValue(nv.GetZDO().m_uid, out until) && Time.time < until;
        }

        // Each time the same object is skipped again the pause doubles, up to 8x.
        private void Skip(Task t, float seconds)
        {
            if (t == null || t.Nv == null || !t.Nv.IsValid()) return;
            var id = t.Nv.GetZDO().m_uid;
            int n;
            m_skipN.TryGetValue(id, out n);
            n++;
            m_skipN[id] = n;
            // The pause doubles per repeat, capped at 8 times. With 60 s: first skip 60, second
            // 120, third 240, fourth and later 480.
            m_skip[id] = Time.time + seconds * Mathf.Min(8, 1 << Mathf.Min(n - 1, 3));
        }

        public int SkipCount(ZNetView nv)
        {
            int n;
            if (nv == null || !nv.IsValid() || !m_skipN.TryGetValue(nv.GetZDO().m_uid, out n)) return 0;
            return n;
        }

        /// <summary>
        /// True only for an object skipped once (or never counted) whose pause has not run out.
        /// Nearest treats these as work held back, while objects skipped repeatedly are simply
        /// ignored. This lets a farm area be declared clear even when it holds a stubborn target.
        /// </summary>
        private bool SkippedForNow(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return false;
            var id = nv.GetZDO().m_uid;
            float until;
            int n;
            return m_skip.TryGetValue(id, out until) && Time.time < until && (!m_skipN.TryGetValue(id, out n) || n < 2);
        }

        // Whether the whole work area is loaded, so "nothing left to do" is true
        // and not just "nothing loaded".
        private bool AreaLoaded()
        {
            // With no scene the check passes.
            var scene = ZNetScene.instance;
            if (scene == null) return true;
            Vector3 home = Home;
            float range = Cfg.Range;
            if (scene.OutsideActiveArea(home)) return false;
            // Checks the chest point plus 8 points on the range circle, 45 degrees apart. Loose
            // work between those points is not checked.
            for (int i = 0; i < 8; i++)
            {
                float ang = i * Mathf.PI / 4f;
                if (scene.OutsideActiveArea(home + new Vector3(Mathf.Cos(ang) * range, 0f, Mathf.Sin(ang) * range))) return false;
            }
            return true;
        }

        private void Rescan()
        {
            if (Time.time < m_scanAt) return;
            // Scans at most every 3 s. The last argument is half the range held between 6 and 20.
            m_scanAt = Time.time + 3f;
            FefJobs.Scan(Home, Cfg.Range, m_found, Mathf.Clamp(Cfg.Range * 0.5f, 6f, 20f));
            // The skip tables are pruned only past 200 entries, and then only of pauses that ended
            // more than 10 minutes ago.
            if (m_skip.Count > 200)
            {
                float now = Time.time;
                foreach (var id in m_skip.Where(kv => kv.Value < now - 600f).Select(kv => kv.Key).ToList())
                {
                    m_skip.Remove(id);
                    m_skipN.Remove(id);
                }
            }
        }

        private ZNetView Nearest(FefJobs.Kind k, Func<ZNetView, bool> ok)
        {
            ZNetView best = null;
            float bestD = float.MaxValue;
            Vector3 me = transform.position;
            // Reads the cached scan, so the result can lag behind the world by up to the scan
            // interval.
            foreach (var nv in m_found[k])
            {
                if (nv == null || !nv.IsValid()) continue;
                if (FefJobClaims.ClaimedByOther(nv, this))
                {
                    ClaimSkips++;
                    // Claimed or briefly skipped objects mark work held back only if they would
                    // otherwise qualify, so unrelated objects do not keep the companion waiting.
                    if (ok == null || ok(nv)) m_heldBack = true;
                    continue;
                }
                if (Skipped(nv))
                {
                    if (!m_heldBack && SkippedForNow(nv) && (ok == null || ok(nv))) m_heldBack = true;
                    continue;
                }
                if (ok != null && !ok(nv)) continue;
                // Buried items and pickables are passed over without marking anything held back.
                if ((k == FefJobs.Kind.Item || k == FefJobs.Kind.Pickable) && Buried(nv)) continue;
                // Height counts double, so a target on a cliff above loses to one on level ground.
                Vector3 d = nv.transform.position - me;
                // Height counts double. For example, a target 2 m away on level ground (distance
                // squared 4) beats one 1 m over and 2 m up (1 + 16 = 17).
                d.y *= 2f;
                float sq = d.sqrMagnitude;
                if (sq < bestD)
                {
                    bestD = sq;
                    best = nv;
                }
            }
            return best;
        }

        // What the companion carries that is not its own gear.
        private List<ItemDrop.ItemData> Loot()
        {
            var inv = Inv;
            var list = new List<ItemDrop.ItemData>();
            if (inv == null) return list;
            foreach (var it in inv.GetAllItems())
            {
                // Equipped items are never loot.
                if (it == null || it.m_equipped) continue;
                bool gear = it.IsEquipable() || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
                // Anything that cannot be equipped and is not ammunition is loot, and so is gear
                // tagged as found or hauled.
                if (!gear || (it.m_customData != null && it.m_customData.ContainsKey(FoundTag))) list.Add(it);
            }
            return list;
        }

        private bool PackFull()
        {
            var inv = Inv;
            // No inventory counts as full. Fullness means no empty slot, even if some stacks still
            // have room.
            return inv == null || inv.GetEmptySlots() == 0;
        }

        private void Plan()
        {
            // Nothing is planned without a chest.
            if (!Cfg.HasChest) return;
            var job = Current;
            if (job == HireJob.Guard)
            {
                // Guarding skips the rescan and the held-back reset that the other jobs use.
                PlanGuard();
                return;
            }
            Rescan();
            m_heldBack = false;
            switch (job)
            {
                case HireJob.Farm: PlanFarm(); return;
                case HireJob.Fetch: PlanFetch(); return;
                case HireJob.Earthwork: PlanEarthwork(); return;
                default: PlanBase(); return;
            }
        }

        private void Set(string kind, string label, ZNetView nv, Component comp, Vector3 pos, float reach)
        {
            // Replaces any task. The label also becomes the status and ends any waiting. Claimable
            // kinds are claimed at once, so other companions see the target as taken from this
            // point.
            m_task = new Task { Kind = kind, Label = label, Nv = nv, Comp = comp, Pos = pos, Reach = reach, Started = Time.time };
            Status = label;
            Waiting = false;
            if (nv != null && FefJobClaims.Claimable(kind)) FefJobClaims.Claim(nv, this);
        }

        public ZDOID ClaimTarget
        {
            get
            {
                // None unless the task has a valid object of a claimable kind.
                if (m_task == null || m_task.Nv == null || !m_task.Nv.IsValid() || !FefJobClaims.Claimable(m_task.Kind)) return ZDOID.None;
                return m_task.Nv.GetZDO().m_uid;
            }
        }

        public FefHireling Hireling { get { return h; } }

        private void PlanFarm()
        {
            var cfg = Cfg;
            // The waiting state is handled first. A full-chest wait checks for room every 5 s, and
            // an area-clear wait ends after 30 s when KeepGoing is on.
            if (Waiting)
            {
                if (m_waitFull)
                {
                    if (Time.time < m_fullCheckAt) return;
                    m_fullCheckAt = Time.time + 5f;
                    var chest = ChestComp();
                    var cinv = chest != null ? chest.GetInventory() : null;
                    // Room means any loot item fits in the chest, even if only part of the load
                    // does.
                    if (cinv == null || !Loot().Any(it => FefJobs.Fit(cinv, it) > 0))
                    {
                        Status = "Chest full - waiting by it";
                        return;
                    }
                    Waiting = false;
                    m_waitFull = false;
                    // Removing the report keys lets the same problems be said again later.
                    m_reported.Remove("chestfull");
                    Resumed++;
                    Tell("There's room in the chest again - back to work.");
                }
                else
                {
                    if (!cfg.KeepGoing || Time.time < m_waitCheckAt)
                    {
                        // Without KeepGoing the companion stays waiting until Restart clears
                        // Waiting.
                        if (!cfg.KeepGoing) Status = "Waiting by the chest for orders";
                        return;
                    }
                    m_waitCheckAt = Time.time + 30f;
                    Waiting = false;
                    m_reported.Remove("clear");
                    m_reported.Remove("chestfull");
                }
            }

            // A full pack skips the work phases and goes straight to hauling.
            bool full = PackFull();
            if (!full)
            {
                // First the phases no other companion is on, then the shared ones.
                var busy = FefJobClaims.BusyPhases(this, HireJob.Farm);
                bool found = false;
                // Pass 0 tries phases no other companion is working; pass 1 tries the busy ones.
                // Within each pass the order of FarmPhases decides.
                for (int pass = 0; pass < 2 && !found; pass++)
                {
                    foreach (var ph in FarmPhases)
                    {
                        // The test flips with the pass: in pass 0 it keeps phases that are not
                        // busy, in pass 1 those that are.
                        if ((pass == 0) != busy.Contains(ph) && TryFarmPhase(ph, cfg))
                        {
                            found = true;
                            if (pass == 1) SharedPhase++;
                            break;
                        }
                    }
                }
                if (found)
                {
                    Phase = PhaseOf(m_task);
                    PhaseAt = Time.time;
                    return;
                }
            }

            Phase = "haul";
            if (Loot().Count > 0)
            {
                var chest = ChestComp();
                if (chest != null)
                {
                    // Any loot goes to the companion's own chest, not to the tagged-chest logic of
                    // the base job.
                    Set("deposit", full ? "Pack full - emptying it into the chest" : "Taking everything to the chest", chest.m_nview, chest, chest.transform.position, 2.2f);
                    return;
                }
                Status = "Can't find my chest";
                return;
            }
            // Work was only postponed, so the companion neither waits nor finishes.
            if (m_heldBack)
            {
                HeldBack++;
                Status = "Some work is out of reach for now - trying it again shortly";
                return;
            }
            // An area partly unloaded might still hold work, so the companion neither finishes nor
            // reports the area clear.
            if (!AreaLoaded())
            {
                Status = "Part of my area is too far from you to see - I'll look again when you're closer";
                return;
            }
            // Without KeepGoing a clear area finishes the job if FollowWhenDone allows it.
            // Otherwise the companion waits, as below.
            if (!cfg.KeepGoing && FinishedWork("the area is clear")) return;
            if (!Waiting)
            {
                Waiting = true;
                m_waitFull = false;
                Report("clear", "The area around my chest is clear. I'll wait there.");
            }
            Status = "Area clear - waiting by the chest";
        }

        private static string PhaseOf(Task t)
        {
            if (t == null) return "";
            // Chop tasks are split by prefab kind into chop, bush and mine, matching the phase
            // names other companions read.
            if (t.Kind != "chop") return t.Kind;
            if (t.Nv != null && t.Nv.IsValid())
            {
                switch (FefJobs.KindOf(t.Nv.GetZDO().GetPrefab()))
                {
                    case FefJobs.Kind.Bush: return "bush";
                    case FefJobs.Kind.Rock: return "mine";
                }
            }
            return "chop";
        }

        public string CurrentPhase { get { return PhaseOf(m_task); } }

        private bool TryFarmPhase(string ph, JobConfig cfg)
        {
            switch (ph)
            {
                case "pickup":
                {
                    // Expired work spots are dropped first.
                    m_spots.RemoveAll(x => Time.time > x.until);
                    // With ground pickup off, only items near recent work spots are collected, and
                    // with no spots this phase has nothing to do.
                    if (!cfg.Ground && m_spots.Count == 0) return false;
                    bool paused = Time.time < m_pickupPauseUntil;
                    var nv = Nearest(FefJobs.Kind.Item, n =>
                    {
                        var drop = n.GetComponent<ItemDrop>();
                        // Only items set to auto-pickup that fit in the pack.
                        return drop != null && drop.m_autoPickup && Fit(drop.m_itemData) && (cfg.Ground || NearSpot(n.transform.position));
                    });
                    // During a pickup pause only items near work spots are taken. Others are
                    // marked held back, not abandoned.
                    if (nv != null && paused && !NearSpot(nv.transform.position))
                    {
                        m_heldBack = true;
                        nv = null;
                    }
                    if (nv == null) return false;
                    var item = nv.GetComponent<ItemDrop>();
                    Set("pickup", "Picking up " + Loc(item.m_itemData.m_shared.m_name), nv, item, nv.transform.position, 2f);
                    return true;
                }
                case "pick":
                {
                    if (!cfg.Pickables) return false;
                    var nv = Nearest(FefJobs.Kind.Pickable, n =>
                    {
                        var p = n.GetComponent<Pickable>();
                        // Skips picked pickables and ones whose enabled state is 0.
                        return p != null && !p.m_picked && p.GetEnabled != 0;
                    });
                    if (nv == null) return false;
                    var pick = nv.GetComponent<Pickable>();
                    Set("pick", "Picking " + Loc(pick.GetHoverName()), nv, pick, nv.transform.position, 2.2f);
                    return true;
                }
                case "chop":
                {
                    if (!cfg.Trees) return false;
                    var axe = BestTool(false);
                    // Logs first, then trees, then stumps. Each kind names its own report message
                    // for a weak or missing axe.
                    foreach (var k in new[] { FefJobs.Kind.Log, FefJobs.Kind.Tree, FefJobs.Kind.Stump })
                    {
                        var nv = Nearest(k, n => Breakable(n, axe, k == FefJobs.Kind.Tree ? "trees" : k == FefJobs.Kind.Log ? "logs" : "stumps"));
                        if (nv != null)
                        {
                            SetChop(nv, axe, k);
                            return true;
                        }
                    }
                    return false;
                }
                case "mine":
                {
                    if (!cfg.Rocks) return false;
                    var pickaxe = BestTool(true);
                    var nv = Nearest(FefJobs.Kind.Rock, n => Breakable(n, pickaxe, "rocks and ore"));
                    if (nv == null) return false;
                    SetChop(nv, pickaxe, FefJobs.Kind.Rock);
                    return true;
                }
                case "bush":
                {
                    if (!cfg.Bushes) return false;
                    var nv = Nearest(FefJobs.Kind.Bush, _ => true);
                    if (nv == null) return false;
                    // Bushes fall back to the current weapon when there is no axe.
                    SetChop(nv, BestTool(false) ?? h.Hum.GetCurrentWeapon(), FefJobs.Kind.Bush);
                    return true;
                }
                case "hunt":
                {
                    if (!cfg.Hunt) return false;
                    var nv = Nearest(FefJobs.Kind.Game, n =>
                    {
                        var c = n.GetComponent<Character>();
                        // Only live, untamed game.
                        return c != null && !c.IsDead() && !c.IsTamed();
                    });
                    if (nv == null) return false;
                    var prey = nv.GetComponent<Character>();
                    Set("hunt", "Hunting " + Loc(prey.m_name), nv, prey, nv.transform.position, 2f);
                    return true;
                }
                default:
                    return false;
            }
        }

        private void Spot(Vector3 at)
        {
            // Each spot lasts 60 s.
            m_spots.Add((at, Time.time + 60f));
        }

        private bool NearSpot(Vector3 p)
        {
            foreach (var s in m_spots)
                if ((s.pos - p).sqrMagnitude < 81f) return true;
            return false;
        }

        private bool Fit(ItemDrop.ItemData it)
        {
            // Needs room for at least one, so part of a stack is picked up.
            return FefJobs.Fit(Inv, it) >= Mathf.Min(it.m_stack, 1);
        }

        private bool Breakable(ZNetView nv, ItemDrop.ItemData tool, string what)
        {
            var comp = nv.GetComponent<IDestructible>() as Component;
            if (comp == null) return false;
            int tier = MinTier(comp);
            // A missing or weak tool is reported once per kind and tier, and the target is passed
            // over.
            if (tool == null || tool.m_shared.m_toolTier < tier)
            {
                Report("tool_" + what + "_" + tier,
                       tool == null
                           ? "I need " + (what == "rocks and ore" ? "a pickaxe" : "an axe") + " for the " + what + " here."
                           : "My " + Loc(tool.m_shared.m_name) + " is too weak for some " + what + " here (needs tool tier " + tier + ").");
                return false;
            }
            return true;
        }

        private void SetChop(ZNetView nv, ItemDrop.ItemData tool, FefJobs.Kind k)
        {
            var comp = nv.GetComponent<IDestructible>() as Component;
            string label = k == FefJobs.Kind.Bush ? "Clearing a bush" : k == FefJobs.Kind.Rock ? "Mining" : "Chopping";
            Set("chop", label, nv, comp, nv.transform.position, 1.6f);
            m_task.Tool = tool;
            // The walk goal is the nearest point on the target's colliders rather than its pivot,
            // which can sit inside a trunk or rock.
            m_task.Pos = Closest(nv.gameObject, transform.position, out _);
            // Rocks allow a little more reach, 1.9 m against 1.7 m.
            m_task.Reach = k == FefJobs.Kind.Rock ? 1.9f : 1.7f;
        }

        // The nearest point on any solid collider of go.
        private static Vector3 Closest(GameObject go, Vector3 from, out Collider col)
        {
            col = null;
            Vector3 best = go.transform.position;
            float bestD = float.MaxValue;
            foreach (var c in go.GetComponentsInChildren<Collider>())
            {
                // Disabled and trigger colliders are ignored.
                if (c == null || !c.enabled || c.isTrigger) continue;
                Vector3 p;
                try
                {
                    var mesh = c as MeshCollider;
                    // Collider.ClosestPoint does not support non-convex mesh colliders, so those
                    // use their bounding box. Any exception falls back to the bounds centre. With
                    // no colliders the object's own position is returned.
                    p = mesh != null && !mesh.convex ? c.bounds.ClosestPoint(from) : c.ClosestPoint(from);
                }
                catch { p = c.bounds.center; }
                float d = (p - from).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = p;
                    col = c;
                }
            }
            return best;
        }

        private static string Loc(string token)
        {
            // Returns the token unchanged until localization exists.
            if (Localization.instance == null) return token;
            return Localization.instance.Localize(token ?? "");
        }

        // The chests in the area the owner may use.
        private List<Container> Storage()
        {
            m_storage.Clear();
            long owner = h.OwnerId;
            foreach (var nv in m_found[FefJobs.Kind.Chest])
            {
                var c = nv != null ? nv.GetComponent<Container>() : null;
                if (c == null) continue;
                // An owner id of 0 takes every chest. Otherwise only chests the owner may open are
                // kept.
                if (owner == 0L || c.CheckAccess(owner)) m_storage.Add(c);
            }
            return m_storage;
        }

        /// <summary>
        /// How many of a prefab the area's chests plus the companion's loot hold. Items are keyed
        /// by drop prefab name, or by shared name for items without one. The count is cached for 2
        /// s or until something sets m_stockAt to -10.
        /// </summary>
        public int Stored(string prefab)
        {
            void Add(ItemDrop.ItemData it)
            {
                string key = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
                int n;
                m_stockCache.TryGetValue(key, out n);
                m_stockCache[key] = n + it.m_stack;
            }

            if (m_stockCache == null || Time.time - m_stockAt > 2f)
            {
                m_stockCache = new Dictionary<string, int>();
                m_stockAt = Time.time;
                foreach (var c in Storage())
                    foreach (var it in c.GetInventory().GetAllItems()) Add(it);
                foreach (var it in Loot()) Add(it);
            }
            int have;
            return m_stockCache.TryGetValue(prefab, out have) ? have : 0;
        }

        private Vector2Int Rule(string prefab, FefJobs.Kind station)
        {
            Vector2Int rule;
            // A rule stored in the job config wins. Otherwise FefJobs supplies the default for
            // that station kind.
            return Cfg.Stock.TryGetValue(prefab, out rule) ? rule : FefJobs.DefaultRule(prefab, station);
        }

        // Start filling when below the lower bound, stop at the upper one.
        private bool Want(string prefab, FefJobs.Kind station)
        {
            var rule = Rule(prefab, station);
            int have = Stored(prefab);
            bool on;
            m_active.TryGetValue(prefab, out on);
            // An upper bound of 9999 or more keeps the rule always on until that bound is reached.
            // For example, with (10, 50): 5 turns it on, 30 leaves it as it was, and 50 turns it
            // off.
            if (have < rule.x || rule.y >= 9999) on = true;
            if (have >= rule.y) on = false;
            m_active[prefab] = on;
            return on;
        }

        private Container Source(string prefab, int reserve, out int available)
        {
            // Available counts loot carried as well as chests, minus the reserve kept back. With
            // nothing left over there is no source.
            available = Stored(prefab) - reserve;
            if (available <= 0) return null;
            Container best = null;
            float bestD = float.MaxValue;
            string shared = FefJobs.SharedName(prefab);
            foreach (var c in m_storage)
            {
                // The nearest chest not in use that holds any of the item, whatever the amount.
                if (c.GetInventory().CountItems(shared) <= 0 || c.IsInUse()) continue;
                float d = (c.transform.position - transform.position).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = c;
                }
            }
            return best;
        }

        private int InPack(string prefab)
        {
            string shared = FefJobs.SharedName(prefab);
            // Counts by shared name, so equipped items with that name count too.
            return shared != null ? Inv.CountItems(shared) : 0;
        }

        // Sets up a task that brings count of item to a station, from the pack
        // if it has some, else from the nearest chest holding it.
        private bool Feed(string kind, string label, ZNetView nv, Component comp, string item, int count, int reserve)
        {
            // Prefers the pack. For example, a fire needing 7 with 3 carried and 10 stored gives 3
            // from the pack. With none carried and 5 available it walks for 5 from the nearest
            // chest, and From sends Run there first.
            if (count <= 0) return false;
            int carried = InPack(item);
            Container from = null;
            if (carried <= 0)
            {
                int available;
                from = Source(item, reserve, out available);
                if (from == null) return false;
                count = Mathf.Min(count, available);
                if (count <= 0) return false;
            }
            else
            {
                count = Mathf.Min(count, carried, Stored(item) - reserve);
                if (count <= 0) return false;
            }
            Set(kind, label, nv, comp, nv.transform.position, 2.2f);
            m_task.Item = item;
            m_task.Count = count;
            m_task.From = from;
            // The walk goal is the nearest point on the station, set after Set.
            m_task.Pos = Closest(nv.gameObject, transform.position, out _);
            return true;
        }

        /// <summary>
        /// One task per call, in fixed priority: make room when the pack is full, take cooked food
        /// off, fuel fires, harvest crops, collect from fermenters, hives and sap, cook, fill kilns
        /// and smelters, start fermenters, pick up loose items, store loot, and finally move items
        /// to tagged chests, repair and sort.
        /// </summary>
        private void PlanBase()
        {
            var cfg = Cfg;
            // The chest list is rebuilt first, because the helpers below read m_storage.
            Storage();
            Waiting = false;

            if (PackFull())
            {
                var loot = Loot();
                if (loot.Count > 0)
                {
                    // The destination is chosen for the first loot item only. The store task then
                    // takes whatever belongs in that same chest.
                    var box = DepositChest(loot[0]);
                    if (box != null)
                    {
                        Set("store", "Pack full - putting things away", box.m_nview, box, box.transform.position, 2.2f);
                        return;
                    }
                }
                else
                {
                    Report("packfull", "My pack is full of my own gear - I can't carry anything for the base.");
                    Status = "Pack full of gear";
                    return;
                }
            }

            if (cfg.Cooking)
            {
                foreach (var nv in m_found[FefJobs.Kind.Cook])
                {
                    var cs = nv != null ? nv.GetComponent<CookingStation>() : null;
                    // Finished food comes off before anything else so it does not burn.
                    if (cs == null || Skipped(nv) || !cs.HaveDoneItem()) continue;
                    Set("takefood", "Taking cooked food off the " + Loc(cs.m_name), nv, cs, Closest(nv.gameObject, transform.position, out _), 2.2f);
                    return;
                }
            }

            if (cfg.Fires)
            {
                // Nearest fires first, each fed only at or below 40% fuel. For example, a maximum
                // of 10 with 3 left asks for 7.
                foreach (var nv in m_found[FefJobs.Kind.Fire].OrderBy(n => n != null ? (n.transform.position - transform.position).sqrMagnitude : 0f))
                {
                    var fire = nv != null ? nv.GetComponent<Fireplace>() : null;
                    if (fire == null || fire.m_infiniteFuel || fire.m_fuelItem == null || Skipped(nv)) continue;
                    float fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                    if (fuel > fire.m_maxFuel * 0.4f) continue;
                    // Fuel for fires keeps no reserve.
                    if (Feed("fuel", "Fuelling the " + Loc(fire.m_name), nv, fire, fire.m_fuelItem.name, Mathf.FloorToInt(fire.m_maxFuel - fuel), 0)) return;
                }
            }

            // Harvesting and collecting need a free slot, so they are skipped with a full pack.
            if (cfg.Crops && !PackFull())
            {
                var nv = Nearest(FefJobs.Kind.Crop, n =>
                {
                    var p = n.GetComponent<Pickable>();
                    return p != null && !p.m_picked && p.GetEnabled != 0;
                });
                if (nv != null)
                {
                    var crop = nv.GetComponent<Pickable>();
                    Set("crop", "Harvesting " + Loc(crop.GetHoverName()), nv, crop, nv.transform.position, 2.2f);
                    return;
                }
            }

            if (cfg.Collect && !PackFull())
            {
                foreach (var nv in m_found[FefJobs.Kind.Ferment])
                {
                    var f = nv != null ? nv.GetComponent<Fermenter>() : null;
                    if (f == null || Skipped(nv) || f.GetStatus() != Fermenter.Status.Ready) continue;
                    Set("tap", "Tapping the fermenter", nv, f, Closest(nv.gameObject, transform.position, out _), 2.2f);
                    return;
                }
                foreach (var nv in m_found[FefJobs.Kind.Hive])
                {
                    var hive = nv != null ? nv.GetComponent<Beehive>() : null;
                    if (hive == null || Skipped(nv) || hive.GetHoneyLevel() <= 0) continue;
                    Set("extract", "Collecting honey", nv, hive, Closest(nv.gameObject, transform.position, out _), 2.2f);
                    return;
                }
                foreach (var nv in m_found[FefJobs.Kind.Sap])
                {
                    var sap = nv != null ? nv.GetComponent<SapCollector>() : null;
                    if (sap == null || Skipped(nv) || sap.GetLevel() <= 0) continue;
                    Set("extract", "Collecting sap", nv, sap, Closest(nv.gameObject, transform.position, out _), 2.2f);
                    return;
                }
            }

            if (cfg.Cooking)
            {
                foreach (var nv in m_found[FefJobs.Kind.Cook])
                {
                    var cs = nv != null ? nv.GetComponent<CookingStation>() : null;
                    if (cs == null || Skipped(nv) || cs.GetFreeSlot() < 0) continue;
                    if (cs.m_requireFire && !cs.IsFireLit()) continue;
                    // A cooking station low on fuel gets fuel first. When that cannot be paid, the
                    // station is passed over, not cooked on.
                    if (cs.m_useFuel && cs.m_fuelItem != null && cs.GetFuel() < cs.m_maxFuel * 0.4f)
                    {
                        if (Feed("cookfuel", "Fuelling the " + Loc(cs.m_name), nv, cs, cs.m_fuelItem.name, Mathf.FloorToInt(cs.m_maxFuel - cs.GetFuel()), 0)) return;
                        continue;
                    }
                    if (cs.m_useFuel && cs.GetFuel() <= 0f) continue;
                    foreach (var conv in cs.m_conversion)
                    {
                        if (conv == null || conv.m_from == null || conv.m_to == null) continue;
                        // Cooks one raw item per task while the product's stock rule wants more,
                        // keeping the configured raw reserve untouched.
                        if (Want(conv.m_to.name, FefJobs.Kind.Cook)
                            && Feed("cook", "Cooking " + FefJobs.NiceName(conv.m_from.name), nv, cs, conv.m_from.name, 1, cfg.RawKeep(conv.m_from.name)))
                            return;
                    }
                }
            }

            if (cfg.Kilns)
            {
                foreach (var nv in m_found[FefJobs.Kind.Kiln])
                {
                    var sm = nv != null ? nv.GetComponent<Smelter>() : null;
                    if (sm == null || Skipped(nv)) continue;
                    // Finished output waiting in a stack is taken first.
                    if (TakeStacked(sm, nv)) return;
                    int room = sm.m_maxOre - sm.GetQueueSize();
                    // Kilns get at most 10 wood per trip, and only while coal is wanted and the
                    // kiln converts wood.
                    if (room > 0 && Want("Coal", FefJobs.Kind.Kiln)
                        && sm.m_conversion.Any(c => c != null && c.m_from != null && c.m_from.name == "Wood")
                        && Feed("ore", "Filling the " + Loc(sm.m_name) + " with wood", nv, sm, "Wood", Mathf.Min(room, 10), cfg.RawKeep("Wood")))
                        return;
                }
            }

            if (cfg.Smelters)
            {
                foreach (var nv in m_found[FefJobs.Kind.Smelter])
                {
                    var sm = nv != null ? nv.GetComponent<Smelter>() : null;
                    if (sm == null || Skipped(nv)) continue;
                    if (TakeStacked(sm, nv)) return;
                    // Fuel only a smelter that has ore in it, or ore waiting for it.
                    bool busy = sm.m_maxOre <= 0 || sm.GetQueueSize() > 0;
                    // Fuel goes in only up to one below the maximum, and only when the smelter has
                    // ore or ore waits for it. For example, a maximum of 20 with 12.3 left asks
                    // for min(20 - 13, 10) = 7.
                    if (sm.m_maxFuel > 0 && sm.m_fuelItem != null && sm.GetFuel() < sm.m_maxFuel - 1 && (busy || AnyOreFor(sm)))
                    {
                        if (Feed("smeltfuel", "Fuelling the " + Loc(sm.m_name), nv, sm, sm.m_fuelItem.name, Mathf.Min(sm.m_maxFuel - Mathf.CeilToInt(sm.GetFuel()), 10), 0)) return;
                    }
                    int room = sm.m_maxOre - sm.GetQueueSize();
                    if (room <= 0) continue;
                    foreach (var conv in sm.m_conversion)
                    {
                        if (conv == null || conv.m_from == null || conv.m_to == null) continue;
                        string from = conv.m_from.name;
                        // Ore keeps back the larger of the seed reserve and the raw reserve.
                        if (Want(conv.m_to.name, FefJobs.Kind.Smelter)
                            && Feed("ore", "Filling the " + Loc(sm.m_name) + " with " + FefJobs.NiceName(from), nv, sm, from, Mathf.Min(room, 10), Mathf.Max(SeedReserve(from), cfg.RawKeep(from))))
                            return;
                    }
                }
            }

            if (cfg.Collect)
            {
                foreach (var nv in m_found[FefJobs.Kind.Ferment])
                {
                    var f = nv != null ? nv.GetComponent<Fermenter>() : null;
                    if (f == null || Skipped(nv) || f.GetStatus() != Fermenter.Status.Empty) continue;
                    foreach (var conv in f.m_conversion)
                    {
                        if (conv == null || conv.m_from == null || conv.m_to == null) continue;
                        if (Want(conv.m_to.name, FefJobs.Kind.Ferment)
                            && Feed("ferment", "Starting the fermenter (" + FefJobs.NiceName(conv.m_from.name) + ")", nv, f, conv.m_from.name, 1, cfg.RawKeep(conv.m_from.name)))
                            return;
                    }
                }
            }

            // Loose items are skipped during the pickup pause.
            if (!PackFull() && Time.time >= m_pickupPauseUntil)
            {
                var nv = Nearest(FefJobs.Kind.Item, n =>
                {
                    var drop = n.GetComponent<ItemDrop>();
                    return drop != null && drop.m_autoPickup && Fit(drop.m_itemData);
                });
                if (nv != null)
                {
                    var drop = nv.GetComponent<ItemDrop>();
                    Set("pickup", "Picking up " + Loc(drop.m_itemData.m_shared.m_name), nv, drop, nv.transform.position, 2f);
                    return;
                }
            }

            if (Loot().Count > 0)
            {
                var box = DepositChest(Loot()[0]);
                if (box != null)
                {
                    Set("store", "Putting things away", box.m_nview, box, box.transform.position, 2.2f);
                    return;
                }
            }

            // Stock-keeping chores come last, only when nothing above needed doing.
            if (PlanAssigned()) return;
            if (cfg.Repair && PlanRepair()) return;
            if (cfg.Sort && PlanSort()) return;
            Status = "Keeping an eye on the base";
        }

        private bool AnyOreFor(Smelter sm)
        {
            // True when some conversion's input has more stored than the larger of its seed and
            // raw reserves.
            return sm.m_conversion.Any(c => c != null && c.m_from != null && c.m_to != null
                && Stored(c.m_from.name) - Mathf.Max(SeedReserve(c.m_from.name), Cfg.RawKeep(c.m_from.name)) > 0);
        }

        // Keeps 10 of anything a crop in the area is replanted from.
        private int SeedReserve(string prefab)
        {
            // With crop work off nothing is held back.
            if (!Cfg.Crops) return 0;
            foreach (var nv in m_found[FefJobs.Kind.Crop])
            {
                var sapling = nv != null ? FefJobs.SaplingFor(FefJobs.PrefabName(nv.gameObject)) : null;
                if (sapling != null && sapling.m_resources.Any(r => r != null && r.m_resItem != null && r.m_resItem.name == prefab))
                    return 10;
            }
            return 0;
        }

        private bool TakeStacked(Smelter sm, ZNetView nv)
        {
            // Only smelters that pile their output in a stack, and only while something is waiting
            // in it.
            if (!sm.m_spawnStack || sm.GetProcessedQueueSize() <= 0) return false;
            Set("empty", "Emptying the " + Loc(sm.m_name), nv, sm, Closest(nv.gameObject, transform.position, out _), 2.2f);
            return true;
        }

        // Where an item goes: a chest tagged for it, else one that already holds
        // some, else the companion's own chest, else any with room.
        private Container DepositChest(ItemDrop.ItemData it)
        {
            Container best = null;
            float bestD = float.MaxValue;
            string prefab = FefChestTags.PrefabOf(it);
            foreach (var c in m_storage)
            {
                // A chest tagged for the item's prefab wins, the nearest one first, but only if it
                // has room and is not in use.
                if (c.IsInUse() || prefab == null || !FefChestTags.ItemsOf(c).Contains(prefab) || FefJobs.Fit(c.GetInventory(), it) <= 0) continue;
                float d = (c.transform.position - transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            if (best != null) return best;

            bestD = float.MaxValue;
            foreach (var c in m_storage)
            {
                var inv = c.GetInventory();
                if (c.IsInUse() || inv.CountItems(it.m_shared.m_name) <= 0 || FefJobs.Fit(inv, it) <= 0) continue;
                float d = (c.transform.position - transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            if (best != null) return best;

            var chest = ChestComp();
            // The companion's own chest is tried before any other chest with room.
            if (chest != null && FefJobs.Fit(chest.GetInventory(), it) > 0) return chest;
            foreach (var c in m_storage)
                if (!c.IsInUse() && FefJobs.Fit(c.GetInventory(), it) > 0) return c;
            // Reported once per condition, and the caller gets null.
            Report("basefull", "Every chest in the base is full.");
            return null;
        }

        private static bool Damaged(ItemDrop.ItemData it)
        {
            // A 0.01 margin keeps a nearly full item from counting as damaged.
            return it != null && it.m_shared.m_useDurability && it.m_durability < it.GetMaxDurability() - 0.01f;
        }

        private static float Frac(ItemDrop.ItemData it)
        {
            // The divisor is floored at 0.01, so an item with no durability does not divide by
            // zero.
            return it.m_durability / Mathf.Max(0.01f, it.GetMaxDurability());
        }

        /// <summary>
        /// Returns the first station in scan order that can repair the item, not the nearest.
        /// </summary>
        private CraftingStation RepairStationFor(ItemDrop.ItemData it)
        {
            if (!Damaged(it) || !it.m_shared.m_canBeReparied) return null;
            foreach (var nv in m_found[FefJobs.Kind.Station])
            {
                var st = nv != null ? nv.GetComponent<CraftingStation>() : null;
                if (CanRepairAt(st, it)) return st;
            }
            return null;
        }

        private bool PlanRepair()
        {
            // Anything left over from an earlier batch goes back where it came from.
            if (m_repairBatch.Count > 0)
            {
                foreach (var kv in m_repairBatch)
                    if (kv.Key != null && kv.Value != null && Inv.ContainsItem(kv.Key)) FefJobs.Move(Inv, kv.Value, kv.Key, kv.Key.m_stack);
                m_repairBatch.Clear();
            }

            CraftingStation st = null;
            foreach (var it in Inv.GetAllItems())
            {
                // Items picked up or hauled are not the companion's own and are left out here.
                if (it.m_customData != null && it.m_customData.ContainsKey(FoundTag)) continue;
                // Only gear below 90% durability starts a trip, first from the pack, then from
                // chests not in use.
                if (!Damaged(it) || Frac(it) >= BaseRepairStart) continue;
                st = RepairStationFor(it);
                if (st != null) break;
            }
            if (st == null)
            {
                foreach (var c in m_storage)
                {
                    if (c.IsInUse()) continue;
                    foreach (var it in c.GetInventory().GetAllItems())
                    {
                        if (!Damaged(it) || Frac(it) >= BaseRepairStart) continue;
                        st = RepairStationFor(it);
                        if (st != null) break;
                    }
                    if (st != null) break;
                }
            }
            if (st == null) return false;

            Container from = null;
            foreach (var c in m_storage)
            {
                if (c.IsInUse()) continue;
                // Once a station is chosen, any chest holding anything that station can repair,
                // however little it is worn, makes this a fetching trip.
                if (c.GetInventory().GetAllItems().Any(i => Damaged(i) && CanRepairAt(st, i)))
                {
                    from = c;
                    break;
                }
            }
            if (from != null)
            {
                Set("repairfetch", "Taking stored gear to the " + Loc(st.m_name), st.GetComponent<ZNetView>(), st, Closest(st.gameObject, transform.position, out _), 2.4f);
                // From makes Run collect the batch first, through FetchFrom's repairfetch branch.
                m_task.From = from;
                m_task.Item = "";
                m_task.Count = 0;
            }
            else
            {
                Set("repair", "Repairing gear at the " + Loc(st.m_name), st.GetComponent<ZNetView>(), st, Closest(st.gameObject, transform.position, out _), 2.4f);
            }
            return true;
        }

        // Repairs everything carried that this station can repair, then puts any
        // fetched batch back in its chest.
        private int RepairAllHere(CraftingStation st)
        {
            if (st == null) return 0;
            int mine = 0;
            foreach (var it in Inv.GetAllItems())
            {
                // Durability is set straight to the maximum. No materials are taken.
                if (Damaged(it) && CanRepairAt(st, it))
                {
                    it.m_durability = it.GetMaxDurability();
                    mine++;
                }
            }
            if (mine > 0)
            {
                h.Pack?.Save();
                Repairs += mine;
                try { st.m_repairItemDoneEffects.Create(st.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID)); } catch { }
            }
            int visits;
            // A visit counts even when nothing could be repaired.
            RepairVisits[st.m_name] = RepairVisits.TryGetValue(st.m_name, out visits) ? visits + 1 : 1;
            // The fetched batch goes back to its chests straight after the repair.
            foreach (var kv in m_repairBatch)
                if (kv.Key != null && kv.Value != null && Inv.ContainsItem(kv.Key)) FefJobs.Move(Inv, kv.Value, kv.Key, kv.Key.m_stack);
            m_repairBatch.Clear();
            LastRepairLine = mine > 0
                ? "Repaired " + mine + " item" + (mine == 1 ? "" : "s") + " at the " + Loc(st.m_name) + "."
                : "Nothing here I can repair after all.";
            return mine;
        }

        public bool OnErrand { get { return m_errand != null; } }

        /// <summary>One line on the repair errand and the worst-worn gear, for logs.</summary>
        public string RepairDiag()
        {
            // Used for diagnostics only.
            float worstFrac = WorstGear(h, out ItemDrop.ItemData worst);
            return "repair: " + (m_errand != null
                    ? "to the " + Loc(m_errand.m_name) + " " + Vector3.Distance(transform.position, m_errand.transform.position).ToString("0.0") + " m away, "
                      + (Time.time - m_errandStarted).ToString("0") + " s on it"
                    : "no errand")
                + ", worst " + (worst != null ? Loc(worst.m_shared.m_name) + " " + Mathf.RoundToInt(worstFrac * 100f) + "%" : "none")
                + " (trips below " + Mathf.RoundToInt(RepairBelowFrac * 100f) + "%), next check in " + Mathf.Max(0f, m_errandCheckAt - Time.time).ToString("0") + " s"
                + ", repairs " + Repairs + (LastRepairLine.Length > 0 ? ", last: " + LastRepairLine : "");
        }

        public static float WorstGear(FefHireling h, out ItemDrop.ItemData worst)
        {
            worst = null;
            float low = 1f;
            var inv = h != null && h.Hum != null ? h.Hum.GetInventory() : null;
            // Without an inventory the result is 1 with nothing chosen, the same as "no worn
            // gear".
            if (inv == null) return 1f;
            foreach (var it in inv.GetAllItems())
            {
                if (!OwnGear(it)) continue;
                float max = it.GetMaxDurability();
                // Items with no maximum durability are skipped, so they cannot divide by zero.
                if (max <= 0f) continue;
                float f = it.m_durability / max;
                if (f < low)
                {
                    low = f;
                    worst = it;
                }
            }
            return low;
        }

        // The companion's own gear below the given share of its durability, most worn first.
        private static List<ItemDrop.ItemData> WornGear(FefHireling h, float below)
        {
            var list = new List<ItemDrop.ItemData>();
            var inv = h != null && h.Hum != null ? h.Hum.GetInventory() : null;
            if (inv == null) return list;
            foreach (var it in inv.GetAllItems())
            {
                if (!OwnGear(it)) continue;
                float max = it.GetMaxDurability();
                if (max > 0f && it.m_durability / max < below) list.Add(it);
            }
            // Sorted most worn first, so the neediest item picks the station.
            list.Sort((a, b) => (a.m_durability / a.GetMaxDurability()).CompareTo(b.m_durability / b.GetMaxDurability()));
            return list;
        }

        private static bool OwnGear(ItemDrop.ItemData it)
        {
            // Own gear is repairable, durable, equipable or a tool, and not tagged as found.
            if (it == null || !it.m_shared.m_useDurability || !it.m_shared.m_canBeReparied) return false;
            if (!it.IsEquipable() && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool) return false;
            return it.m_customData == null || !it.m_customData.ContainsKey(FoundTag);
        }

        private static float RepairBelowFrac
        {
            // Uses the config value clamped to 0..1, or 0.4 when there is no config entry. 0 turns
            // repair trips off.
            get { return FefJobs.RepairAt == null ? 0.4f : Mathf.Clamp01(FefJobs.RepairAt.Value); }
        }

        public static bool CanRepairAt(CraftingStation st, ItemDrop.ItemData it)
        {
            if (st == null || it == null || !it.m_shared.m_canBeReparied || ObjectDB.instance == null) return false;
            var r = ObjectDB.instance.GetRecipe(it);
            if (r == null || (r.m_craftingStation == null && r.m_repairStation == null)) return false;
            // A station fits when its name matches the recipe's repair or crafting station. It
            // also fits when the item was made at a lower world level than the current one,
            // whatever the station.
            bool right = (r.m_repairStation != null && r.m_repairStation.m_name == st.m_name)
                         || (r.m_craftingStation != null && r.m_craftingStation.m_name == st.m_name)
                         || it.m_worldLevel < Game.m_worldLevel;
            // Station levels above 4 count as 4 against the recipe's minimum.
            return right && Mathf.Min(st.GetLevel(true), 4) >= r.m_minStationLevel;
        }

        private bool NeedsRepair()
        {
            // Each call delays the next check by 3 s, whatever the answer.
            m_errandCheckAt = Time.time + 3f;
            if (h.Downed || h.IsBrawler || m_rescue != null) return false;
            float below = RepairBelowFrac;
            if (below <= 0f) return false;
            // No trips while fighting or while FefHirelingWindow.Holding reports the companion
            // held.
            if (FefCombat.Active && FefCombat.InFight(transform.position)) return false;
            if (FefHirelingWindow.Holding(h)) return false;
            ItemDrop.ItemData worst;
            if (WorstGear(h, out worst) >= below || worst == null) return false;

            CraftingStation st = null;
            // Tries the worn items most worn first. Each one with no reachable station is reported
            // once, until one gets a station.
            foreach (var it in WornGear(h, below))
            {
                st = ErrandStation(it);
                if (st != null)
                {
                    worst = it;
                    break;
                }
                Report("norepair_" + it.m_shared.m_name, "My " + Loc(it.m_shared.m_name) + " is worn ("
                    + Mathf.RoundToInt(it.m_durability / Mathf.Max(1f, it.GetMaxDurability()) * 100f) + "%) and there's no station nearby that can repair it.");
            }
            if (st == null)
            {
                m_errandCheckAt = Time.time + 20f;
                return false;
            }
            m_errand = st;
            m_errandStarted = Time.time;
            // A running task is dropped, and the weapon put back in hand, for the trip.
            if (m_task != null)
            {
                m_task = null;
                ArmForCombat();
            }
            Tell("My " + Loc(worst.m_shared.m_name) + " is wearing out - off to the " + Loc(st.m_name) + " to repair it.");
            return true;
        }

        // The nearest station that can repair it: within the work area while
        // working, otherwise close to the companion and (unless told to stay) to
        // the hirer.
        private CraftingStation ErrandStation(ItemDrop.ItemData it)
        {
            Vector3 me = transform.position;
            bool working = Working;
            var hirer = h.Hirer;
            CraftingStation best = null;
            float bestD = float.MaxValue;
            // Searches every crafting station, not just the scanned ones. Stations on cooldown or
            // more than 25 m above or below are skipped.
            foreach (var st in CraftingStation.m_allStations)
            {
                if (st == null || !CanRepairAt(st, it)) continue;
                float until;
                if (m_errandSkip.TryGetValue(st, out until) && Time.time < until) continue;
                Vector3 p = st.transform.position;
                if (Mathf.Abs(p.y - me.y) > 25f) continue;
                if (working)
                {
                    // While working, the station must lie within the work range plus 10 m of the
                    // chest.
                    if (Utils.DistanceXZ(p, Cfg.ChestPos) > Cfg.Range + 10f) continue;
                }
                else if (Utils.DistanceXZ(p, me) > 40f || (!h.Settings.Stay && hirer != null && Utils.DistanceXZ(p, hirer.transform.position) > 40f))
                {
                    continue;
                }
                float d = (p - me).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = st;
                }
            }
            return best;
        }

        private bool DriveErrand(MonsterAI ai, float dt)
        {
            CraftingStation st = m_errand;
            if (st == null) return false;

            // Off the job it still looks for fights on the way.
            if (!Working)
            {
                // Off the job, UpdateTarget lets the AI spot enemies during the trip. A target
                // aborts the trip for this frame without clearing it.
                try { ai.UpdateTarget(h.Hum, dt, out _, out _); } catch { }
                if (ai.m_targetCreature != null) return false;
            }

            // A downed companion, a fight or a trip longer than 75 s ends the errand. Only the
            // timeout puts the station on a 300-second cooldown.
            if (h.Downed || (FefCombat.Active && FefCombat.InFight(transform.position)) || Time.time - m_errandStarted > 75f)
            {
                if (st != null && Time.time - m_errandStarted > 75f)
                {
                    m_errandSkip[st] = Time.time + 300f;
                    Tell("I couldn't get to the " + Loc(st.m_name) + ".");
                }
                m_errand = null;
                return false;
            }

            Collider col;
            Vector3 at = Closest(st.gameObject, transform.position, out col);
            Status = "Going to repair gear at the " + Loc(st.m_name);
            var arrived = Go(ai, dt, at, 2.4f, true);
            // Go clears m_errand when the station is unreachable.
            if (m_errand == null) return false;   // can't reach it
            if (!arrived) return true;

            ai.LookAt(st.transform.position);
            try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }
            int mine = RepairAllHere(st);
            Tell(LastRepairLine);

            // A visit that repaired something allows the same station again after 10 s; a wasted
            // one blocks it for 300 s.
            m_errandSkip[st] = Time.time + (mine > 0 ? 10f : 300f);
            m_errand = null;
            Status = "";
            m_errandCheckAt = Time.time + 5f;
            // Still carrying worn gear? Off to the next one now, rather than
            // waiting out the cooldown for no reason.
            foreach (var it in WornGear(h, 0.999f))
            {
                var next = ErrandStation(it);
                if (next != null && next != st)
                {
                    m_errand = next;
                    m_errandStarted = Time.time;
                    Tell("Now my " + Loc(it.m_shared.m_name) + " - off to the " + Loc(next.m_name) + ".");
                    break;
                }
            }
            return true;
        }

        // ---- arrows / bolts -------------------------------------------------
        // The ammunition this companion uses: the remembered kind, else what it
        // has loaded.
        public string AmmoPrefab()
        {
            // Ammunition remembered for the companion wins over what is loaded, and the result is
            // null when it has neither.
            string prefab = FefHire.RememberedAmmo(h);
            if (prefab == null)
            {
                var ammo = h.Hum.m_ammoItem;
                if (ammo != null && ammo.m_dropPrefab != null) prefab = ammo.m_dropPrefab.name;
            }
            return prefab;
        }

        public int AmmoHave(string prefab)
        {
            int n = 0;
            // Counts every stack of the prefab in the pack, including any that is equipped.
            foreach (var it in Inv.GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) n += it.m_stack;
            return n;
        }

        public static int AmmoFull(string prefab)
        {
            var drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            // One full stack, at least 1. 0 means the prefab is unknown, and NeedsAmmo then stops.
            return drop != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 0;
        }

        // What ammunition is paid from: the pack, the companion's own store, and
        // while working the chests of the area.
        private List<Inventory> AmmoPurse(bool claim)
        {
            // The pack first, then the companion's own store when it is a separate inventory.
            // Chests in the area are added only while working. For paying, FefJobs.Writable
            // supplies each chest's inventory, and a chest it returns null for is left out.
            var list = new List<Inventory> { Inv };
            var store = FefCompanionChest.FacadeOf(h);
            if (store != null && store != Inv) list.Add(store);
            if (Working)
            {
                foreach (var c in m_storage)
                {
                    if (c == null || c.IsInUse()) continue;
                    var inv = claim ? FefJobs.Writable(c, h.OwnerId) : c.GetInventory();
                    if (inv != null && !list.Contains(inv)) list.Add(inv);
                }
            }
            return list;
        }

        // Says each problem once, until the ammunition is topped up again.
        private void SayAmmo(string key, string text)
        {
            // HashSet.Add returns false for a key already said, which keeps it quiet.
            if (!m_ammoSaid.Add(key)) return;
            AmmoReports++;
            LastAmmoReport = text;
            Tell(text);
        }

        // What is missing for one craft of the recipe.
        private static string Short(Recipe r, List<Inventory> purse)
        {
            var missing = new List<string>();
            foreach (var req in r.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                // Needed for one craft. For example, 8 wood needed with 5 held gives "3 Wood".
                int per = req.GetAmount(1);
                string shared = req.m_resItem.m_itemData.m_shared.m_name;
                int have = 0;
                foreach (var inv in purse) have += inv.CountItems(shared);
                if (have < per) missing.Add((per - have) + " " + Loc(shared));
            }
            return string.Join(", ", missing);
        }

        private bool NeedsAmmo()
        {
            // Each call delays the next check by 5 s. The failure branches lengthen this.
            m_ammoCheckAt = Time.time + 5f;
            if (h.Downed || h.IsBrawler || m_rescue != null || FefHirelingWindow.Holding(h)) return false;
            if (FefCombat.Active && FefCombat.InFight(transform.position)) return false;
            string prefab = AmmoPrefab();
            if (prefab == null) return false;
            int full = AmmoFull(prefab);
            int have = AmmoHave(prefab);
            // Low means under 30% of a full stack. For example, with stacks of 100 that is fewer
            // than 30. Being back above this mark clears the reported problems so they can be said
            // again.
            if (full <= 0 || have >= full * AmmoLow)
            {
                if (have >= full * AmmoLow) m_ammoSaid.Clear();
                return false;
            }

            var r = FefJobs.RecipeFor(prefab);
            string name = FefJobs.NiceName(prefab);
            if (r == null)
            {
                SayAmmo("norecipe_" + prefab, "Nobody can make " + name + ".");
                m_ammoCheckAt = Time.time + 120f;
                return false;
            }
            var hirer = h.Hirer;
            // Only a hirer on this machine can have its known recipes checked, so otherwise
            // nothing happens.
            if (hirer == null || hirer != Player.m_localPlayer) return false;
            if (!hirer.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name))
            {
                SayAmmo("unknown_" + prefab, "You don't know how to make " + name + " yet, so I can't make more.");
                m_ammoCheckAt = Time.time + 60f;
                return false;
            }
            var purse = AmmoPurse(false);
            // Materials are counted without claiming chests.
            if (Afford(r, purse) <= 0)
            {
                SayAmmo("mats_" + prefab, "I can't make " + name + ": need " + Short(r, purse) + ".");
                m_ammoCheckAt = Time.time + 30f;
                return false;
            }

            // A recipe with no station is crafted where the companion stands. The return is still
            // false, because no trip is needed.
            if (r.m_craftingStation == null)
            {
                // No station needed: made on the spot.
                CraftAmmo(null, prefab);
                return false;
            }

            int lvl = r.GetRequiredStationLevel(1);
            Vector3 me = transform.position;
            Vector3 hirerPos = hirer.transform.position;
            bool working = Working;
            CraftingStation bench = null;
            float bestD = float.MaxValue;
            // Station search rules match ErrandStation: same name, required level, at most 25 m
            // height difference, and the work area or the 40-metre limits.
            foreach (var st in CraftingStation.m_allStations)
            {
                if (st == null || st.m_name != r.m_craftingStation.m_name || st.GetLevel(true) < lvl) continue;
                Vector3 p = st.transform.position;
                if (Mathf.Abs(p.y - me.y) > 25f) continue;
                if (working)
                {
                    if (Utils.DistanceXZ(p, Cfg.ChestPos) > Cfg.Range + 10f) continue;
                }
                else if (Utils.DistanceXZ(p, me) > 40f || (!h.Settings.Stay && Utils.DistanceXZ(p, hirerPos) > 40f))
                {
                    continue;
                }
                float d = (p - me).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    bench = st;
                }
            }
            if (bench == null)
            {
                SayAmmo("station_" + prefab, "I'm low on " + name + " - I need a " + Loc(r.m_craftingStation.m_name) + " (level " + lvl + ") nearby to make more.");
                m_ammoCheckAt = Time.time + 30f;
                return false;
            }

            m_ammoAt = bench;
            m_ammoStarted = Time.time;
            AmmoTrips++;
            // A running task is dropped for the trip, as for repairs.
            if (m_task != null)
            {
                m_task = null;
                ArmForCombat();
            }
            Tell("I'm low on " + name + " - off to the " + Loc(bench.m_name) + " to make more.");
            return true;
        }

        private bool DriveAmmo(MonsterAI ai, float dt)
        {
            var st = m_ammoAt;
            if (st == null) return false;
            // Off the job it looks for enemies during the trip, as DriveErrand does.
            if (!Working)
            {
                try { ai.UpdateTarget(h.Hum, dt, out _, out _); } catch { }
                if (ai.m_targetCreature != null) return false;
            }
            // A downed companion, a fight or 75 s on the way ends the trip and waits 60 s before
            // checking again.
            if (h.Downed || (FefCombat.Active && FefCombat.InFight(transform.position)) || Time.time - m_ammoStarted > 75f)
            {
                if (Time.time - m_ammoStarted > 75f) Tell("I couldn't get to the " + Loc(st.m_name) + ".");
                m_ammoAt = null;
                m_ammoCheckAt = Time.time + 60f;
                return false;
            }
            Status = "Going to make arrows at the " + Loc(st.m_name);
            bool arrived = Go(ai, dt, Closest(st.gameObject, transform.position, out _), 2.4f, true);
            // Go clears m_ammoAt when the bench cannot be reached.
            if (m_ammoAt == null) return false;
            if (!arrived) return true;

            ai.LookAt(st.transform.position);
            try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }
            string prefab = AmmoPrefab();
            if (prefab != null) CraftAmmo(st, prefab);
            m_ammoAt = null;
            Status = "";
            m_ammoCheckAt = Time.time + 5f;
            return true;
        }

        // Makes enough to fill a stack, as far as the materials go, and loads it.
        public int CraftAmmo(CraftingStation st, string prefab)
        {
            var r = FefJobs.RecipeFor(prefab);
            if (r == null) return 0;
            int full = AmmoFull(prefab);
            int have = AmmoHave(prefab);
            int per = Mathf.Max(1, r.m_amount);
            var purse = AmmoPurse(true);
            // Enough crafts to refill one stack, limited by what the purse pays for. For example,
            // with 100 per stack, 20 held and 20 made per craft, it does ceil(80 / 20) = 4 crafts.
            int craft = Mathf.Min(Mathf.CeilToInt(Mathf.Max(0, full - have) / (float)per), Afford(r, purse));
            if (craft <= 0) return 0;

            foreach (var req in r.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                int left = req.GetAmount(1) * craft;
                string shared = req.m_resItem.m_itemData.m_shared.m_name;
                // Materials come out in purse order: the pack, the companion's store, then the
                // chests.
                foreach (var inv in purse)
                {
                    if (left <= 0) break;
                    int n = Mathf.Min(left, inv.CountItems(shared));
                    if (n > 0) { inv.RemoveItem(shared, n); left -= n; }
                }
            }

            var hirer = h.Hirer;
            // Made in the hirer's name when the hirer is present, else the owner's.
            Inv.AddItem(prefab, craft * per, 1, 0, hirer != null ? hirer.GetPlayerID() : h.OwnerId,
                hirer != null ? hirer.GetPlayerName() : h.OwnerName, new Vector2i(-1, -1), false, false, false);
            AmmoCrafted += craft * per;

            var loaded = h.Hum.m_ammoItem;
            // The loaded ammunition is replaced by the largest stack of this kind when nothing,
            // another kind, or an item no longer carried is loaded.
            if (loaded == null || loaded.m_dropPrefab == null || loaded.m_dropPrefab.name != prefab || !Inv.ContainsItem(loaded))
            {
                var stack = Inv.GetAllItems()
                    .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                    .OrderByDescending(i => i.m_stack)
                    .FirstOrDefault();
                if (stack != null) h.Hum.EquipItem(stack, false);
            }
            h.Pack?.Save();
            if (st != null)
            {
                try { st.m_craftItemEffects.Create(st.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID)); } catch { }
            }
            Tell("Made " + craft * per + " " + FefJobs.NiceName(prefab) + ".");
            m_ammoSaid.Clear();
            return craft * per;
        }

        private void ErrandUnreachable()
        {
            if (m_errand == null) return;
            // The station gets a 300-second cooldown and the trip ends.
            m_errandSkip[m_errand] = Time.time + 300f;
            Tell("I can't find a way to the " + Loc(m_errand.m_name) + ".");
            m_errand = null;
        }

        // Moves items that have a tagged chest of their own out of other chests.
        private bool PlanAssigned()
        {
            // Needs at least two chests and one with tags.
            if (m_storage.Count < 2) return false;
            var tagged = new List<(Container box, List<string> items)>();
            foreach (var c in m_storage)
            {
                var items = FefChestTags.ItemsOf(c);
                if (items.Count > 0) tagged.Add((c, items));
            }
            if (tagged.Count == 0) return false;

            foreach (var from in m_storage)
            {
                // Every item in an untagged position, that is in a chest whose tags do not list
                // it, goes to the nearest tagged chest for it with room, measured from the source
                // chest.
                if (from.IsInUse() || Skipped(from.m_nview)) continue;
                var mine = FefChestTags.ItemsOf(from);
                foreach (var it in from.GetInventory().GetAllItems())
                {
                    string prefab = FefChestTags.PrefabOf(it);
                    if (prefab == null || mine.Contains(prefab)) continue;
                    Container to = null;
                    float bestD = float.MaxValue;
                    foreach (var t in tagged)
                    {
                        if (t.box == from || t.box.IsInUse() || !t.items.Contains(prefab) || FefJobs.Fit(t.box.GetInventory(), it) <= 0) continue;
                        float d = (t.box.transform.position - from.transform.position).sqrMagnitude;
                        if (d < bestD)
                        {
                            bestD = d;
                            to = t.box;
                        }
                    }
                    if (to == null) continue;
                    // Moves all of that item in the source chest, limited by room in the target
                    // and in the pack.
                    int total = from.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == it.m_shared.m_name).Sum(i => i.m_stack);
                    Set("haul", "Taking " + Loc(it.m_shared.m_name) + " to " + FefChestTags.Shown(to), to.m_nview, to, to.transform.position, 2.2f);
                    m_task.From = from;
                    m_task.Item = it.m_shared.m_name;
                    m_task.Count = Mathf.Min(total, FefJobs.Fit(to.GetInventory(), it), FefJobs.Fit(Inv, it));
                    // Nothing movable: the task is dropped and the search goes on.
                    if (m_task.Count <= 0) m_task = null;
                    else return true;
                }
            }
            return false;
        }

        // Brings an item spread over several chests together into the one that
        // holds most of it, smallest pile first. Items with a tagged chest are
        // left to PlanAssigned.
        private bool PlanSort()
        {
            if (m_storage.Count < 2) return false;
            var where = new Dictionary<string, List<(Container box, int count)>>();
            foreach (var c in m_storage)
            {
                // Chests in use are left out of the counts.
                if (c.IsInUse()) continue;
                foreach (var g in c.GetInventory().GetAllItems().GroupBy(i => i.m_shared.m_name))
                {
                    List<(Container box, int count)> list;
                    if (!where.TryGetValue(g.Key, out list)) where[g.Key] = list = new List<(Container box, int count)>();
                    list.Add((c, g.Sum(i => i.m_stack)));
                }
            }
            foreach (var kv in where)
            {
                if (kv.Value.Count < 2) continue;
                // The item's prefab is read from the first listed chest holding it.
                var sample = kv.Value[0].box.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == kv.Key);
                string prefab = FefChestTags.PrefabOf(sample);
                if (prefab != null && m_storage.Any(c => FefChestTags.ItemsOf(c).Contains(prefab))) continue;
                // The largest pile gathers the rest, smallest first. For example, piles of 40, 15
                // and 5 move the 5 into the chest with 40.
                var home = kv.Value.OrderByDescending(x => x.count).First().box;
                var from = kv.Value.Where(x => x.box != home).OrderBy(x => x.count).First();
                var it = from.box.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == kv.Key);
                if (it != null && FefJobs.Fit(home.GetInventory(), it) > 0)
                {
                    Set("haul", "Sorting " + Loc(kv.Key) + " into one chest", home.m_nview, home, home.transform.position, 2.2f);
                    m_task.From = from.box;
                    m_task.Item = kv.Key;
                    m_task.Count = Mathf.Min(from.count, FefJobs.Fit(home.GetInventory(), it));
                    return true;
                }
            }
            return false;
        }

        private Container FetchChestComp()
        {
            var cfg = Cfg;
            if (!cfg.HasFetchChest) return null;
            // Found by its stored id, so it is null when that chest is not loaded.
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(cfg.FetchChest) : null;
            return go != null ? go.GetComponent<Container>() : null;
        }

        private int Carried(string shared)
        {
            int n = 0;
            var inv = Inv;
            if (inv == null || shared == null) return 0;
            foreach (var it in inv.GetAllItems())
                if (it != null && !it.m_equipped && it.m_shared.m_name == shared) n += it.m_stack;
            return n;
        }

        /// <summary>
        /// The nearest chest not in use, other than the one being filled, that holds any of the
        /// item. avail is how many that chest holds.
        /// </summary>
        private Container FetchSource(string shared, Container exclude, out int avail)
        {
            avail = 0;
            Container best = null;
            float bestD = float.MaxValue;
            foreach (var c in m_storage)
            {
                if (c == null || c == exclude || c.IsInUse()) continue;
                int n = c.GetInventory().CountItems(shared);
                if (n <= 0) continue;
                float d = (c.transform.position - transform.position).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = c;
                    avail = n;
                }
            }
            return best;
        }

        public string FetchTargetText()
        {
            var cfg = Cfg;
            // Text for the window: who or where the fetch list delivers to.
            if (!cfg.FetchToChest) return "you";
            if (!cfg.HasFetchChest) return "a chest (not picked yet)";
            var local = Player.m_localPlayer;
            return "a chest" + (local != null ? ", " + Mathf.RoundToInt(Vector3.Distance(local.transform.position, cfg.FetchPos)) + " m from you" : "");
        }

        // Keeps each line of the fetch list topped up, in the chosen chest or in
        // the hirer's pack, from the area's chests or by crafting.
        private void PlanFetch()
        {
            var cfg = Cfg;
            Storage();
            if (cfg.Fetch.Count == 0)
            {
                Status = "Nothing on the fetch list yet";
                return;
            }

            Container box = null;
            Player hirer = null;
            Inventory target;
            if (cfg.FetchToChest)
            {
                box = FetchChestComp();
                if (box == null)
                {
                    Status = cfg.HasFetchChest ? "Can't find the chest to fill (too far from here?)" : "Pick the chest to fill";
                    return;
                }
                target = box.GetInventory();
            }
            else
            {
                hirer = h.Hirer;
                // Delivery to a person needs the hirer on this machine.
                if (hirer == null || hirer != Player.m_localPlayer)
                {
                    Status = "Waiting for " + h.OwnerName + " to come back";
                    return;
                }
                // A hirer more than 100 m beyond the work range is waited for at the chest.
                if (Utils.DistanceXZ(hirer.transform.position, cfg.ChestPos) > cfg.Range + 100f)
                {
                    Status = "You're too far away - I'll wait at the chest";
                    return;
                }
                target = hirer.GetInventory();
                // After items had to be dropped at the hirer's feet, deliveries wait 60 s.
                if (Time.time < m_bagFullUntil)
                {
                    Status = "Your pack is full - I'll try again in a moment";
                    return;
                }
            }
            if (target == null) return;

            bool packFull = false;
            foreach (var line in cfg.Fetch)
            {
                if (line == null) continue;
                string shared = FefJobs.SharedName(line.Prefab);
                if (shared == null) continue;
                int have = target.CountItems(shared);
                string key = "fetch:" + line.Prefab;
                bool on;
                m_active.TryGetValue(key, out on);
                // Each line refills once it drops below three quarters of its count, and stops
                // when full. For example, with 20 it starts below 15, since 20 - 20/4 = 15, and
                // stops at 20.
                if (have < line.Count - line.Count / 4) on = true;
                if (have >= line.Count) on = false;
                m_active[key] = on;
                if (!on) continue;

                int need = line.Count - have;
                int carried = Carried(shared);
                string name = FefJobs.NiceName(line.Prefab);
                string to = box != null ? "the chest" : hirer.GetPlayerName();
                // Carried items are delivered before anything is fetched.
                if (carried > 0)
                {
                    SetGive(box, hirer, line.Prefab, Mathf.Min(need, carried), "Bringing " + Mathf.Min(need, carried) + " " + name + " to " + to);
                    return;
                }
                int avail;
                var from = FetchSource(shared, box, out avail);
                if (from != null)
                {
                    var sample = from.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == shared);
                    // Limited by what fits in the companion's pack. When nothing fits, the next
                    // line is tried and the pack problem is reported only if no line gets a task.
                    int n = Mathf.Min(need, avail, sample != null ? FefJobs.Fit(Inv, sample) : 0);
                    if (n <= 0)
                    {
                        packFull = true;
                        continue;
                    }
                    SetGive(box, hirer, line.Prefab, n, "Fetching " + n + " " + name + " for " + to);
                    m_task.From = from;
                    return;
                }
                // Crafting is tried only when no chest holds the item. The report follows only if
                // crafting did not set a task.
                if (cfg.Craft && PlanCraft(line.Prefab, need, box)) return;
                Report("nofetch_" + line.Prefab, "There's no " + name + " in the chests around my chest" + (cfg.Craft ? " and I can't make any" : "") + ".");
            }

            // Anything on the list still carried goes back to a chest.
            foreach (var line in cfg.Fetch)
            {
                string shared = line != null ? FefJobs.SharedName(line.Prefab) : null;
                if (shared == null || Carried(shared) <= 0) continue;
                Container back = null;
                foreach (var c in m_storage)
                {
                    if (c != null && c != box && !c.IsInUse() && c.GetInventory().CountItems(shared) > 0)
                    {
                        back = c;
                        break;
                    }
                }
                if (back == null)
                {
                    var chest = ChestComp();
                    if (chest != null && chest != box) back = chest;
                }
                if (back == null) continue;
                Set("haul", "Putting spare " + FefJobs.NiceName(line.Prefab) + " back", back.m_nview, back, back.transform.position, 2.2f);
                // For this haul task Item is a shared name, which RunStation's haul case matches.
                m_task.Item = shared;
                return;
            }

            if (packFull)
            {
                Report("fetchpack", "My pack is full - I can't carry anything for the fetch list.");
                Status = "Pack full";
                return;
            }
            Status = "Everything on the fetch list is topped up";
        }

        private void SetGive(Container target, Player hirer, string prefab, int count, string label)
        {
            if (target != null) Set("give", label, target.m_nview, target, target.transform.position, 2.2f);
            else Set("give", label, hirer.m_nview, hirer, hirer.transform.position, 2.2f);
            m_task.Item = prefab;
            // At least one, so a zero count still makes a delivery attempt.
            m_task.Count = Mathf.Max(1, count);
        }

        private void RunGive(MonsterAI ai, float dt, Task t)
        {
            string shared = FefJobs.SharedName(t.Item);
            // Nothing of it carried any more: the task ends.
            if (shared == null || Carried(shared) <= 0) { m_task = null; return; }
            int left = Mathf.Min(t.Count, Carried(shared));

            int done = 0, bounced = 0;
            if (t.Comp is Player p)
            {
                // A dead or remote hirer ends the delivery.
                if (p.IsDead() || p != Player.m_localPlayer) { m_task = null; return; }
                bool arrived = Go(ai, dt, p.transform.position, 2.4f, true);
                if (!arrived) return;          // still on the way
                ai.LookAt(p.GetCenterPoint());
                try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }
                var target = p.GetInventory();
                foreach (var it in Inv.GetAllItems().Where(i => i != null && !i.m_equipped && i.m_shared.m_name == shared).ToList())
                {
                    if (left <= 0) break;
                    int n = Mathf.Min(left, it.m_stack);
                    // Whatever does not fit in the hirer's pack is dropped in front of them and
                    // removed from the companion's pack.
                    int ok = FefJobs.Move(Inv, target, it, n);
                    done += ok; left -= ok; n -= ok;
                    // No room: drop it at their feet rather than carrying it back.
                    if (n > 0 && it.m_dropPrefab != null && Inv.ContainsItem(it))
                    {
                        // Dropped in front of them rather than on top.
                        ItemDrop.DropItem(it, n, p.transform.position + p.transform.forward * 0.6f + Vector3.up * 0.4f, Quaternion.identity);
                        if (n >= it.m_stack) Inv.RemoveItem(it); else Inv.RemoveItem(it, n);
                        bounced += n; left -= n;
                    }
                }
                // Dropping anything pauses deliveries to the hirer for 60 s.
                if (bounced > 0) m_bagFullUntil = Time.time + 60f;
                if (done + bounced > 0)
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(h.Name + " brought you " + (done + bounced) + " " + Loc(shared) + (bounced > 0 ? " (" + bounced + " at your feet - your pack is full)" : "")));
            }
            else
            {
                var box = t.Comp as Container;
                if (box == null) { m_task = null; return; }
                bool arrived = Go(ai, dt, Closest(box.gameObject, transform.position, out _), t.Reach, false);
                if (!arrived) return;
                var target = FefJobs.Writable(box, h.OwnerId);
                // A chest that cannot be written to yet is waited on for up to 20 s from the
                // task's start, then skipped.
                if (target == null)
                {
                    if (Time.time - t.Started > 20f) { Skip(t, 30f); m_task = null; }
                    return;
                }
                try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }
                foreach (var it in Inv.GetAllItems().Where(i => i != null && !i.m_equipped && i.m_shared.m_name == shared).ToList())
                {
                    if (left <= 0) break;
                    int n = FefJobs.Move(Inv, target, it, Mathf.Min(left, it.m_stack));
                    done += n; left -= n;
                }
                if (done == 0) Report("fetchfull_" + t.Item, "The chest I'm filling is full.");
            }
            Delivered += done + bounced;
            if (done + bounced > 0) h.Pack?.Save();
            // Forces a stock recount after items left the pack.
            m_stockAt = -10f;
            m_task = null;
        }

        // The pack plus every usable storage chest, for paying a recipe.
        private List<Inventory> Purse(Container exclude, bool claim)
        {
            // The pack first, then chests not in use and not excluded. With claim set,
            // FefJobs.Writable supplies each chest's inventory, and a chest it returns null for is
            // left out.
            var list = new List<Inventory>();

            list.Add(Inv);
            foreach (var c in m_storage)
            {
                if (c == null || c == exclude || c.IsInUse()) continue;
                var inv = claim ? FefJobs.Writable(c, h.OwnerId) : c.GetInventory();
                if (inv != null) list.Add(inv);
            }
            return list;
        }

        // How many crafts of the recipe the purse pays for.
        private static int Afford(Recipe r, List<Inventory> purse)
        {
            // The scarcest material decides. For example, 2 wood and 1 resin per craft with 9 wood
            // and 3 resin gives min(4, 3) = 3. Requirements of 0 are ignored, and a recipe with no
            // counted requirement gives 0.
            int can = int.MaxValue;
            foreach (var req in r.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                int per = req.GetAmount(1);
                if (per <= 0) continue;
                string shared = req.m_resItem.m_itemData.m_shared.m_name;
                int have = 0;
                foreach (var inv in purse) have += inv.CountItems(shared);
                can = Mathf.Min(can, have / per);
            }
            return can == int.MaxValue ? 0 : can;
        }

        private bool PlanCraft(string prefab, int need, Container target)
        {
            var hirer = h.Hirer;
            // Known recipes can only be checked for a hirer on this machine.
            if (hirer == null || hirer != Player.m_localPlayer) return false;
            var r = FefJobs.RecipeFor(prefab);
            if (r == null) return false;
            string name = FefJobs.NiceName(prefab);
            if (!hirer.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name))
            {
                Report("craftunknown_" + prefab,
                       "You don't know how to make " + name + " yet, so I can't make it.");
                return false;
            }

            Component bench = null;
            if (r.m_craftingStation != null)
            {
                int lvl = r.GetRequiredStationLevel(1);
                // The first scanned station with the right name and level is used, not the
                // nearest.
                foreach (var nv in m_found[FefJobs.Kind.Station])
                {
                    var st = nv != null ? nv.GetComponent<CraftingStation>() : null;
                    if (st != null && st.m_name == r.m_craftingStation.m_name && st.GetLevel(true) >= lvl)
                    { bench = st; break; }
                }
                if (bench == null)
                {
                    Report("craftstation_" + prefab, "I need a " + Loc(r.m_craftingStation.m_name) + " (level " + lvl + ") near my chest to make " + name + ".");
                    return false;
                }
            }
            else bench = ChestComp();
            if (bench == null) return false;

            int per = Mathf.Max(1, r.m_amount);
            // At most ten crafts at a time, and only as many as the materials pay for.
            int craft = Mathf.Min(Mathf.Clamp(Mathf.CeilToInt(need / (float)per), 1, 10), Afford(r, Purse(target, false)));
            if (craft <= 0)
            {
                Report("craftmats_" + prefab, "There aren't enough materials around my chest to make " + name + ".");
                return false;
            }

            var nvb = bench.GetComponent<ZNetView>();
            if (nvb == null) return false;
            Collider bcol;
            Set("craft", "Making " + name + (bench is CraftingStation bst ? " at the " + Loc(bst.m_name) : ""), nvb, bench, Closest(bench.gameObject, transform.position, out bcol), 2.4f);
            m_task.Item = prefab;
            m_task.Count = craft;
            m_task.From = null;
            m_craftFor = target;  // materials are not taken from the chest being filled
            return true;
        }

        private void RunCraft(MonsterAI ai, float dt, Task t)
        {
            // RunCraft recomputes the batch on arrival, since materials may have changed on the
            // way.
            bool arrived = Go(ai, dt, t.Pos, t.Reach, false);
            if (!arrived) return;
            ai.LookAt(t.Comp.transform.position);
            try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }

            m_task = null;                    // done either way - it makes one batch
            var r = FefJobs.RecipeFor(t.Item); if (r == null) return;
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(t.Item) : null;
            var itemDrop = item != null ? item.GetComponent<ItemDrop>() : null; if (itemDrop == null) return;

            int per = Mathf.Max(1, r.m_amount);
            var purse = Purse(m_craftFor, true);
            // Also limited by pack room in whole crafts. For example, room for 30 at 10 per craft
            // allows 3.
            int craft = Mathf.Min(t.Count, Afford(r, purse), FefJobs.Fit(Inv, itemDrop.m_itemData) / per);
            // Nothing craftable: the bench target is skipped for 20 s.
            if (craft <= 0) { Skip(t, 20f); return; }

            foreach (var req in r.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                int left = req.GetAmount(1) * craft;
                string shared = req.m_resItem.m_itemData.m_shared.m_name;
                foreach (var inv in purse)
                {
                    if (left <= 0) break;
                    int n = Mathf.Min(left, inv.CountItems(shared));
                    if (n > 0) { inv.RemoveItem(shared, n); left -= n; }
                }
            }

            // Crafted in the hirer's name.
            var hirer = h.Hirer;
            Inv.AddItem(t.Item, craft * per, 1, 0, hirer != null ? hirer.GetPlayerID() : h.OwnerId,
                hirer != null ? hirer.GetPlayerName() : h.OwnerName, new Vector2i(-1, -1), false, false, false);
            Crafted += craft * per;
            h.Pack?.Save();
            if (t.Comp is CraftingStation st2)
            {
                try { st2.m_craftItemEffects.Create(st2.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID)); } catch { }
            }
            Status = "Made " + craft * per + " " + FefJobs.NiceName(t.Item);
            m_stockAt = -10f;
        }

        // ====================================================================
        //   CONVERSIONS  (kilns, smelters, cookhouses, fermenters)
        // ====================================================================

        // Every product the stations in the area make, for the stock window.
        public List<(string, FefJobs.Kind)> Outputs()
        {
            // An empty list without a chest.
            if (!Cfg.HasChest) return new List<(string, FefJobs.Kind)>();
            // Rescans now if a scan is due, since the window can be open while no job runs.
            if (Time.time >= m_scanAt)
            {
                m_scanAt = 0f;
                Rescan();
            }
            Storage();
            var seen = new Dictionary<string, FefJobs.Kind>();
            void Add(ItemDrop to, FefJobs.Kind k)
            {
                // The first station kind seen for a product is kept.
                if (to != null && !seen.ContainsKey(to.name)) seen[to.name] = k;
            }

            foreach (var nv in m_found[FefJobs.Kind.Kiln])
            {
                var sm = nv != null ? nv.GetComponent<Smelter>() : null;
                if (sm == null) continue;
                foreach (var conv in sm.m_conversion)
                    if (conv != null && conv.m_to != null && conv.m_from != null && conv.m_from.name == "Wood") Add(conv.m_to, FefJobs.Kind.Kiln);
            }
            foreach (var nv in m_found[FefJobs.Kind.Smelter])
            {
                var sm = nv != null ? nv.GetComponent<Smelter>() : null;
                if (sm == null) continue;
                foreach (var conv in sm.m_conversion) Add(conv?.m_to, FefJobs.Kind.Smelter);
            }
            foreach (var nv in m_found[FefJobs.Kind.Cook])
            {
                var cs = nv != null ? nv.GetComponent<CookingStation>() : null;
                if (cs == null) continue;
                foreach (var conv in cs.m_conversion) Add(conv?.m_to, FefJobs.Kind.Cook);
            }
            foreach (var nv in m_found[FefJobs.Kind.Ferment])
            {
                var f = nv != null ? nv.GetComponent<Fermenter>() : null;
                if (f == null) continue;
                foreach (var conv in f.m_conversion) Add(conv?.m_to, FefJobs.Kind.Ferment);
            }
            // Sorted by station kind, then by display name.
            return seen.Select(kv => (kv.Key, kv.Value))
                       .OrderBy(x => x.Value)
                       .ThenBy(x => FefJobs.NiceName(x.Key))
                       .ToList();
        }

        // Every from -> to pair the stations in the area know, once each.
        public List<(string, string, FefJobs.Kind)> Conversions()
        {
            var list = new List<(string, string, FefJobs.Kind)>();
            if (!Cfg.HasChest) return list;
            if (Time.time >= m_scanAt)
            {
                m_scanAt = 0f;
                Rescan();
            }
            Storage();
            var seen = new HashSet<string>();
            void Add(ItemDrop from, ItemDrop to, FefJobs.Kind k)
            {
                // Each from and to pair is kept once across all stations.
                if (from != null && to != null && seen.Add(from.name + ">" + to.name)) list.Add((from.name, to.name, k));
            }

            foreach (var nv in m_found[FefJobs.Kind.Kiln])
            {
                var sm = nv != null ? nv.GetComponent<Smelter>() : null;
                if (sm == null) continue;
                foreach (var conv in sm.m_conversion)
                    if (conv != null && conv.m_from != null && conv.m_from.name == "Wood") Add(conv.m_from, conv.m_to, FefJobs.Kind.Kiln);
            }
            foreach (var nv in m_found[FefJobs.Kind.Smelter])
            {
                var sm = nv != null ? nv.GetComponent<Smelter>() : null;
                if (sm == null) continue;
                foreach (var conv in sm.m_conversion) Add(conv?.m_from, conv?.m_to, FefJobs.Kind.Smelter);
            }
            foreach (var nv in m_found[FefJobs.Kind.Cook])
            {
                var cs = nv != null ? nv.GetComponent<CookingStation>() : null;
                if (cs == null) continue;
                foreach (var conv in cs.m_conversion) Add(conv?.m_from, conv?.m_to, FefJobs.Kind.Cook);
            }
            foreach (var nv in m_found[FefJobs.Kind.Ferment])
            {
                var f = nv != null ? nv.GetComponent<Fermenter>() : null;
                if (f == null) continue;
                foreach (var conv in f.m_conversion) Add(conv?.m_from, conv?.m_to, FefJobs.Kind.Ferment);
            }
            return list.OrderBy(x => x.Item3).ThenBy(x => FefJobs.NiceName(x.Item1)).ToList();
        }

        public Vector2Int RuleFor(string prefab, FefJobs.Kind k)
        {
            return Rule(prefab, k);
        }

        public int StationCount(FefJobs.Kind k)
        {
            List<ZNetView> list;
            return m_found.TryGetValue(k, out list) ? list.Count : 0;
        }

        public string ToolsText()
        {
            string T(ItemDrop.ItemData it, string none)
            {
                return it != null ? Loc(it.m_shared.m_name) + " (tier " + it.m_shared.m_toolTier + ")" : none;
            }

            var axe = BestTool(false);
            var pick = BestTool(true);
            return "Axe: " + T(axe, "none - put one in their pack for trees") + "     Pickaxe: " + T(pick, "none - needed for rocks and ore");
        }

        // ====================================================================
        //   RUNNING A TASK
        // ====================================================================

        private void Run(MonsterAI ai, float dt)
        {
            // Patrol and earthwork tasks have no object or component to check, so they are
            // dispatched before those checks.
            var t = m_task;
            if (t.Kind == "patrol") { RunPatrol(ai, dt, t); return; }
            if (t.Kind == "earth") { RunEarth(ai, dt, t); return; }
            if (t.Nv == null || !t.Nv.IsValid() || t.Comp == null) { m_task = null; return; }
            // Any other task running longer than 90 s is skipped for 120 s or more.
            if (Time.time - t.Started > 90f)
            {
                Skip(t, 120f);
                m_task = null;
                return;
            }
            // First collect what the task needs from its source chest.
            if (t.From != null)
            {
                if (!Go(ai, dt, Closest(t.From.gameObject, transform.position, out _), 2.2f, false)) return;
                if (!FetchFrom(t))
                {
                    Skip(t, 20f);
                    m_task = null;
                    return;
                }
                t.From = null;
                // Resetting the best distance makes the new walk count its first distance as
                // progress.
                m_best = float.MaxValue;
                return;
            }
            switch (t.Kind)
            {
                case "pickup": RunPickup(ai, dt, t); return;
                case "pick":
                case "crop": RunPick(ai, dt, t); return;
                case "chop": RunChop(ai, dt, t); return;
                case "hunt": RunHunt(ai, dt, t); return;
                case "deposit":
                case "store": RunDeposit(ai, dt, t); return;
                case "give": RunGive(ai, dt, t); return;
                case "craft": RunCraft(ai, dt, t); return;
                // Station tasks such as fuel, ore, cook, ferment, takefood, tap, extract, empty,
                // repair, loadturret and haul go to RunStation.
                default: RunStation(ai, dt, t); return;
            }
        }

        private bool FetchFrom(Task t)
        {
            // A chest that cannot be written to fails the fetch, and Run skips the task.
            var src = FefJobs.Writable(t.From, h.OwnerId);
            if (src == null) return false;
            int got = 0;
            if (t.Kind == "haul")
            {
                // Moves up to Count of the item by shared name. Count is then cut to what was
                // actually moved.
                foreach (var it in src.GetAllItems().Where(i => i.m_shared.m_name == t.Item).ToList())
                {
                    if (got >= t.Count) break;
                    got += FefJobs.Move(src, Inv, it, t.Count - got);
                }
                // Hauled gear is cargo, not the companion's own.
                foreach (var it in Inv.GetAllItems())
                {
                    if (it.m_shared.m_name != t.Item || it.m_equipped) continue;
                    // Hauled gear and ammunition is tagged as found, so Loot treats it as cargo
                    // and RunStation's haul can put it away.
                    if (it.IsEquipable() || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) it.m_customData[FoundTag] = "1";
                }
                t.Count = got;
                return got > 0;
            }
            if (t.Kind == "repairfetch")
            {
                var cs = t.Comp as CraftingStation;
                foreach (var it in src.GetAllItems().Where(i => Damaged(i) && CanRepairAt(cs, i)).ToList())
                {
                    if (FefJobs.Fit(Inv, it) <= 0) break;
                    // Each damaged item is copied into the pack and taken out of the chest. If the
                    // pack refuses the copy, it goes back to the chest and the batch stops there.
                    var copy = it.Clone();
                    copy.m_equipped = false;
                    src.RemoveItem(it);
                    if (!Inv.AddItem(copy))
                    {
                        src.AddItem(copy);
                        break;
                    }
                    m_repairBatch.Add(new KeyValuePair<ItemDrop.ItemData, Inventory>(copy, src));
                }
                return m_repairBatch.Count > 0;
            }
            // Item here is a prefab name, translated to the shared name to find it in the chest.
            string shared = FefJobs.SharedName(t.Item);
            foreach (var it in src.GetAllItems().Where(i => i.m_shared.m_name == shared).ToList())
            {
                if (got >= t.Count) break;
                got += FefJobs.Move(src, Inv, it, t.Count - got);
            }
            m_stockAt = -10f;
            // Count becomes what the pack now holds, up to the planned count.
            t.Count = Mathf.Min(t.Count, InPack(t.Item));
            return t.Count > 0;
        }

        private void RunPickup(MonsterAI ai, float dt, Task t)
        {
            var drop = t.Comp as ItemDrop;
            if (drop == null) { m_task = null; return; }
            bool arrived = Go(ai, dt, drop.transform.position, t.Reach, false);
            if (!arrived) return;
            // The first frame on arrival starts a 2.5-second window.
            if (!t.Hit)
            {
                t.Hit = true; t.HitAt = Time.time + 2.5f;
                try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }
            }
            // Pickup is retried every 0.3 s. When the item cannot be picked up yet, ownership is
            // requested instead.
            if (Time.time >= t.Swing)
            {
                t.Swing = Time.time + 0.3f;
                // Gear and ammunition are tagged as found before pickup, so they count as loot and
                // not as the companion's own.
                if (drop.m_itemData != null && (drop.m_itemData.IsEquipable() || drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)) drop.m_itemData.m_customData[FoundTag] = "1";
                if (drop.CanPickup(false)) h.Hum.Pickup(drop.gameObject, false, false);
                else drop.RequestOwn();
            }
            // The item gone means it was picked up. Still there when the window closes means it is
            // skipped for 60 s.
            if (drop == null || !drop.m_nview.IsValid() || Time.time > t.HitAt)
            {
                if (drop != null && drop.m_nview.IsValid()) Skip(t, 60f);
                else { Picked++; m_pickupFails = 0; }
                m_stockAt = -10f;
                m_task = null;
            }
        }

        private void RunPick(MonsterAI ai, float dt, Task t)
        {
            var pick = t.Comp as Pickable;
            if (pick == null || pick.m_picked) { m_task = null; return; }
            bool arrived = Go(ai, dt, pick.transform.position, t.Reach, false);
            if (!arrived) return;
            ai.LookAt(pick.transform.position);
            try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }
            Vector3 at = pick.transform.position;
            Quaternion rot = pick.transform.rotation;
            string grown = FefJobs.PrefabName(pick.gameObject);
            // Interact is called as the companion.
            pick.Interact(h.Hum, false, false);
            Spot(at);
            Picked++;
            // A short skip keeps the next Plan from choosing it again before the scan notices it
            // is picked.
            Skip(t, 20f);
            // Pulls the next rescan to at most 1.2 s away.
            m_scanAt = Mathf.Min(m_scanAt, Time.time + 1.2f);
            // A harvested crop is replanted a moment later, once it is gone.
            if (t.Kind == "crop") m_replant.Add((grown, at, rot, Time.time + 1f));
            m_task = null;
        }

        public void LateTick()
        {
            if (m_replant.Count == 0 || !h.IsOwner) return;
            // Walks backwards so RemoveAt does not disturb the items still to visit.
            for (int i = m_replant.Count - 1; i >= 0; i--)
            {
                var r = m_replant[i];
                if (Time.time < r.when) continue;
                m_replant.RemoveAt(i);
                try { Replant(r.grown, r.at, r.rot); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Companion replant: " + e.Message); }
            }
        }

        private void Replant(string grown, Vector3 at, Quaternion rot)
        {
            var sapling = FefJobs.SaplingFor(grown);
            if (sapling == null) return;
            // Something already grows there.
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, 0.3f, pieces);
            if (pieces.Any(p => p != null && p.GetComponent<Plant>() != null)) return;
            foreach (var col in Physics.OverlapSphere(at, 0.3f))
                if (col != null && col.GetComponentInParent<Pickable>() != null) return;

            // Seeds come from the pack, topped up from the chests.
            foreach (var req in sapling.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                string shared = req.m_resItem.m_itemData.m_shared.m_name;
                int need = Mathf.Max(1, req.m_amount);
                // Missing seeds are topped up from writable chests until the pack holds enough for
                // this requirement.
                if (Inv.CountItems(shared) < need)
                {
                    foreach (var c in Storage())
                    {
                        var inv = FefJobs.Writable(c, h.OwnerId);
                        if (inv == null) continue;
                        foreach (var it in inv.GetAllItems().Where(i => i.m_shared.m_name == shared).ToList())
                        {
                            FefJobs.Move(inv, Inv, it, need - Inv.CountItems(shared));
                            if (Inv.CountItems(shared) >= need) break;
                        }
                        if (Inv.CountItems(shared) >= need) break;
                    }
                }
                if (Inv.CountItems(shared) < need)
                {
                    // One missing requirement stops the replanting before anything is spent.
                    Report("seed_" + req.m_resItem.name, "I'm out of " + Loc(shared) + " to replant.");
                    return;
                }
            }
            foreach (var req in sapling.m_resources)
            {
                if (req != null && req.m_resItem != null)
                    Inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, Mathf.Max(1, req.m_amount));
            }

            var hirer = h.Hirer;
            if (hirer != null && hirer == Player.m_localPlayer)
            {
                // A hirer on this machine places it the usual way. Otherwise the sapling is
                // instantiated and its creator set to the owner.
                hirer.PlacePiece(sapling, at, rot, false, false);
            }
            else
            {
                var nv = UnityEngine.Object.Instantiate(sapling.gameObject, at, rot).GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_creator, h.OwnerId);
            }
            Replanted++;
        }

        private void RunChop(MonsterAI ai, float dt, Task t)
        {
            var nv = t.Nv; var comp = t.Comp;
            // Once the target is gone, a rescan is pulled to within 1 s so the next target shows
            // up.
            if (comp == null || nv == null || !nv.IsValid()) { m_task = null; m_scanAt = Mathf.Min(m_scanAt, Time.time + 1f); return; }
            var tool = t.Tool;
            // The tool must still be in the pack.
            if (tool == null || !Inv.ContainsItem(tool)) { m_task = null; return; }

            Vector3 at; Collider col;
            HitData hit;
            if (!t.Hit)
            {
                var arrived = Go(ai, dt, t.Pos, t.Reach, false);
                if (!arrived)
                {
                    // Keep the spot fresh for the moving ones.
                    if (Time.time - t.Swing > 2f) { t.Swing = Time.time; t.Pos = Closest(comp.gameObject, transform.position, out _); }
                    return;
                }
            }
            ai.StopMoving();
            Hold(tool);
            at = Closest(comp.gameObject, transform.position, out col);
            ai.LookAt(at);
            // Too far from the nearest point, measured from 1 m above the feet, means a walk again
            // toward that point.
            if (Vector3.Distance(at, transform.position + Vector3.up) > t.Reach + 1.6f) { t.Hit = false; t.Pos = at; return; }

            if (!t.Hit)
            {
                // Each swing has two steps. The animation starts at least 1.5 s after the last
                // one, and the damage lands 0.45 s later.
                if (Time.time < t.Swing + 1.5f) return;
                t.Swing = Time.time;
                t.Hit = true; t.HitAt = Time.time + 0.45f;

                try
                {
                    // Play the tool's own attack if it has one, so what the user
                    // sees is the tool they have actually given it.
                    var anim = tool.m_shared.m_attack != null ? tool.m_shared.m_attack.m_attackAnimation : "";
                    if (!string.IsNullOrEmpty(anim)) h.Hum.m_zanim.SetTrigger(anim);
                }
                catch { }
                return;
            }
            if (Time.time < t.HitAt) return;
            t.Hit = false;

            // The hit carries the tool's damage, tier, skill and quality, as if a player had
            // struck it.
            hit = new HitData();
            hit.m_damage = tool.GetDamage();
            hit.m_toolTier = (short)tool.m_shared.m_toolTier;
            hit.m_point = at;
            hit.m_dir = (at - transform.position).normalized;
            hit.m_hitCollider = col;
            hit.m_skill = tool.m_shared.m_skillType;
            hit.m_itemLevel = (short)tool.m_quality;
            hit.SetAttacker(h.Hum);
            hit.m_hitType = HitData.HitType.PlayerHit;
            (comp as IDestructible)?.Damage(hit);
            Spot(at);
            Swings++;
            FefJobClaims.Touch(nv, this);

            // The companion's own tools wear out.
            if (tool.m_shared.m_useDurability) tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain);
            m_scanAt = Mathf.Min(m_scanAt, Time.time + 2f);
            // A target still standing after 60 s is skipped for at least 300 s.
            if (Time.time - t.Started > 60f) { Skip(t, 300f); m_task = null; }
        }

        private void RunHunt(MonsterAI ai, float dt, Task t)
        {
            var who = t.Comp as Character;
            if (who == null || who.IsDead()) { m_task = null; ai.m_targetCreature = null; m_scanAt = Mathf.Min(m_scanAt, Time.time + 1.5f); return; }
            // Prey leaving the range by more than 15 m, or a hunt longer than 40 s, is skipped for
            // 180 s.
            if (Vector3.Distance(who.transform.position, Home) > Cfg.Range + 15f || Time.time - t.Started > 40f)
            {
                Skip(t, 180f); m_task = null; ai.m_targetCreature = null; return;
            }

            ArmForCombat();
            var wpn = h.Hum.GetCurrentWeapon();
            // Melee reach comes from the weapon's AI attack range, and is never below 1.6 m.
            float reach = Mathf.Max(1.6f, wpn != null ? wpn.m_shared.m_aiAttackRange : 2f);
            bool caster = IsCaster(h.Class);
            // A caster shoots from a distance; melee has to get there.
            if (caster) reach = 18f;
            if (!Go(ai, dt, who.transform.position, reach, true)) return;
            ai.LookAt(who.GetCenterPoint());
            // Casters strike every 2.5 s, melee every 1.3 s.
            if (Time.time < t.Swing + (caster ? 2.5f : 1.3f)) return;
            t.Swing = Time.time;

            var hit = new HitData();
            if (caster)
            {
                // Caster damage is fire, 12 plus a quarter per tier. For example, tier 2 gives 12
                // * 1.5 = 18.
                hit.m_damage = FefDamage.Make(Dmg5.Fire, 12f * (1f + 0.25f * h.Tier));
                try { h.Hum.m_zanim.SetTrigger("staff_fireball"); } catch { }
                FefVisuals.Burst(who.GetCenterPoint(), Dmg5.Fire, 0.6f, false);
            }
            else
            {
                // Melee with no weapon does no damage.
                if (wpn == null) return;
                hit.m_damage = wpn.GetDamage();
                try
                {
                    var anim = wpn.m_shared.m_attack != null ? wpn.m_shared.m_attack.m_attackAnimation : "";
                    if (!string.IsNullOrEmpty(anim)) h.Hum.m_zanim.SetTrigger(anim);
                }
                catch { }
            }
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = (who.transform.position - transform.position).normalized;
            hit.SetAttacker(h.Hum);
            hit.m_hitType = HitData.HitType.PlayerHit;
            who.Damage(hit);
            Spot(who.transform.position);
            Swings++;
        }

        private static bool IsCaster(string cls)
        {
            // Class names that hunt at range with fire.
            return cls == "Wizard" || cls == "Sorcerer" || cls == "Warlock" || cls == "Druid" || cls == "Cleric";
        }

        private void RunDeposit(MonsterAI ai, float dt, Task t)
        {
            var box = t.Comp as Container;
            if (box == null) { m_task = null; return; }
            if (!Go(ai, dt, Closest(box.gameObject, transform.position, out _), t.Reach, false)) return;
            // A chest that cannot be written to is waited on for 20 s from the task start, then
            // skipped.
            var target = FefJobs.Writable(box, h.OwnerId);
            if (target == null)
            {
                if (Time.time - t.Started > 20f) { Skip(t, 30f); m_task = null; }
                return;
            }
            try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }
            int moved = 0, left = 0;
            foreach (var it in Loot())
            {
                // "store" puts each item only where it belongs.
                if (t.Kind == "store" && DepositChest(it) != box)
                {
                    left++;
                    continue;
                }
                moved += FefJobs.Move(Inv, target, it, it.m_stack);
                // Items that stay, in part or in full, are counted as left.
                if (it.m_stack > 0 && Inv.ContainsItem(it)) left++;
            }
            Deposited += moved;
            m_stockAt = -10f;
            m_task = null;
            // Loot still left after a deposit means the chest is full, and the companion waits by
            // it.
            if (t.Kind == "deposit" && Loot().Count > 0)
            {
                Waiting = true;
                m_waitFull = true;
                m_fullCheckAt = Time.time + 5f;
                Report("chestfull", "My chest is full. I'll wait by it.");
                Status = "Chest full - waiting by it";
            }
        }

        private void RunStation(MonsterAI ai, float dt, Task t)
        {
            // Every station task does its action once on arrival, then ends.
            if (!Go(ai, dt, t.Pos, t.Reach, false)) return;
            ai.LookAt(t.Comp.transform.position);
            try { h.Hum.m_zanim.SetTrigger("interact"); } catch { }

            var nv = t.Nv;
            switch (t.Kind)
            {
                case "fuel":
                case "cookfuel":
                case "smeltfuel":
                {
                    int n = Mathf.Min(t.Count, InPack(t.Item));
                    string shared = FefJobs.SharedName(t.Item);
                    // One RPC and one item per unit, limited by what is in the pack.
                    for (int i = 0; i < n; i++)
                    {
                        nv.InvokeRPC("RPC_AddFuel");
                        Inv.RemoveItem(shared, 1);
                        Fed++;
                    }
                    break;
                }
                case "ore":
                {
                    var sm = t.Comp as Smelter;
                    // Ore is also limited by the room left in the smelter queue.
                    int n = Mathf.Min(t.Count, InPack(t.Item), sm != null ? sm.m_maxOre - sm.GetQueueSize() : t.Count);
                    string shared = FefJobs.SharedName(t.Item);
                    for (int i = 0; i < n; i++)
                    {
                        nv.InvokeRPC("RPC_AddOre", t.Item, false);
                        Inv.RemoveItem(shared, 1);
                        Fed++;
                    }
                    break;
                }
                case "cook":
                {
                    var cs = t.Comp as CookingStation;
                    if (cs != null && cs.GetFreeSlot() >= 0 && InPack(t.Item) > 0)
                    {
                        nv.InvokeRPC("RPC_AddItem", t.Item, false);
                        Inv.RemoveItem(FefJobs.SharedName(t.Item), 1);
                        Fed++;
                    }
                    break;
                }
                case "ferment":
                    if (InPack(t.Item) > 0)
                    {
                        nv.InvokeRPC("RPC_AddItem", t.Item);
                        Inv.RemoveItem(FefJobs.SharedName(t.Item), 1);
                        Fed++;
                    }
                    break;
                case "takefood":
                {
                    var cs = t.Comp as CookingStation;
                    // Takes at most 4 finished items per visit.
                    for (int i = 0; i < 4 && cs != null && cs.HaveDoneItem(); i++)
                        nv.InvokeRPC("RPC_RemoveDoneItem", transform.position, 1);
                    m_scanAt = Mathf.Min(m_scanAt, Time.time + 1f);
                    break;
                }
                case "tap":
                    nv.InvokeRPC("RPC_Tap");
                    m_scanAt = Mathf.Min(m_scanAt, Time.time + 1f);
                    break;
                case "loadturret":
                {
                    var stores = new List<Inventory> { Inv };
                    var chest = ChestComp();
                    if (chest != null && chest.GetInventory() != null) stores.Add(chest.GetInventory());
                    // Turret ammunition comes from the pack or the companion's chest.
                    int n = FefTurretAmmo.Load(t.Comp as Turret, stores);
                    if (n > 0) Tell("Loaded " + n + " bolt" + (n == 1 ? "" : "s") + " into the ballista.");
                    break;
                }
                case "extract":
                    nv.InvokeRPC("RPC_Extract");
                    m_scanAt = Mathf.Min(m_scanAt, Time.time + 1f);
                    break;
                case "empty":
                    nv.InvokeRPC("RPC_EmptyProcessed");
                    m_scanAt = Mathf.Min(m_scanAt, Time.time + 1f);
                    break;
                case "repair":
                case "repairfetch":
                {
                    var cs = t.Comp as CraftingStation;
                    if (RepairAllHere(cs) > 0) Tell(LastRepairLine);
                    break;
                }
                case "haul":
                {
                    var writable = FefJobs.Writable(t.Comp as Container, h.OwnerId);
                    if (writable == null)
                    {
                        // Waits up to 20 s from the task start for write access, then ends the
                        // haul without moving anything.
                        if (Time.time - t.Started < 20f) return;
                        break;
                    }
                    // Only loot with the hauled shared name goes in, so the companion's own gear
                    // is never put away.
                    foreach (var it in Inv.GetAllItems().Where(i => i.m_shared.m_name == t.Item && !i.m_equipped && Loot().Contains(i)).ToList())
                        FefJobs.Move(Inv, writable, it, it.m_stack);
                    break;
                }
            }
            m_stockAt = -10f;
            // Fire fuel tasks keep the fire skipped 20 s; every other station 4 s, doubled on
            // repeats.
            Skip(t, t.Kind == "fuel" ? 20f : 4f);
            m_task = null;
        }

        // ====================================================================
        //   EARTHWORK
        // ====================================================================

        public string ClaimKey
        {
            // The claimed patch key, but only while an earth task runs.
            get { return m_task != null && m_task.Kind == "earth" ? m_earthKey : null; }
        }

        private void PlanEarthwork()
        {
            var cfg = Cfg;
            // A full-chest wait rechecks every 5 s, as in PlanFarm.
            if (Waiting && m_waitFull)
            {
                if (Time.time < m_fullCheckAt) return;
                m_fullCheckAt = Time.time + 5f;
                var chest = ChestComp();
                var cinv = chest != null ? chest.GetInventory() : null;
                if (cinv == null || !Loot().Any(it => FefJobs.Fit(cinv, it) > 0))
                {
                    Status = "Chest full - waiting by it";
                    return;
                }
                Waiting = false;
                m_waitFull = false;
                m_reported.Remove("chestfull");
                Resumed++;
            }
            Waiting = false;
            bool full = PackFull();
            // A full pack with loot empties into the chest before any earthwork.
            if (full && Loot().Count > 0)
            {
                var chest = ChestComp();
                if (chest != null)
                {
                    Set("deposit", "Pack full - emptying it into the chest", chest.m_nview, chest, chest.transform.position, 2.2f);
                    return;
                }
            }

            Vector3 me = transform.position;
            // Plans near the chest are re-checked at most every 3 s, so finished ones are marked
            // done.
            if (Time.time >= m_earthCheckAt)
            {
                m_earthCheckAt = Time.time + 3f;
                foreach (var pl in FefEarthPlan.All)
                {
                    if (pl != null && pl.Valid && pl.Ready && pl.Owner == h.OwnerId && Utils.DistanceXZ(pl.Center, cfg.ChestPos) <= cfg.Range)
                        pl.Check();
                }
            }
            // The owner's ready, unfinished plans within range of the chest, nearest first.
            var plans = FefEarthPlan.All
                .Where(p => p != null && p.Valid && p.Ready && p.Owner == h.OwnerId && !p.Done && Utils.DistanceXZ(p.Center, cfg.ChestPos) <= cfg.Range)
                .OrderBy(p => (p.Center - me).sqrMagnitude)
                .ToList();

            // Debris from a clearing job is carried on until the site is clear.
            if (Loot().Count > 0 && !plans.Any(p => p.Mode == EarthMode.Clear && FefEarthwork.InStation(p.Center) && p.Debris().Count > 0))
            {
                var chest = ChestComp();
                if (chest != null)
                {
                    Set("deposit", "Taking the debris to the chest", chest.m_nview, chest, chest.transform.position, 2.2f);
                    return;
                }
            }

            foreach (var pl in plans)
            {
                // Plans outside a workbench's range are blocked and skipped.
                if (!FefEarthwork.InStation(pl.Center))
                {
                    Block(pl, "outside a workbench's range");
                    continue;
                }
                string why = TryEarth(pl, full);
                if (why == null) return;
                // A null reason means a task was set. An empty one means the plan has nothing left
                // to do.
                if (why.Length > 0) Block(pl, why);
            }

            if (Loot().Count > 0)
            {
                var chest = ChestComp();
                if (chest != null)
                {
                    Set("deposit", "Taking the debris to the chest", chest.m_nview, chest, chest.transform.position, 2.2f);
                    return;
                }
            }
            // Patches held by other companions keep this one waiting rather than finishing.
            if (m_heldBack)
            {
                HeldBack++;
                Status = "Another companion is on the rest - waiting for a patch to free up";
                return;
            }
            // Finishes only after this companion finished a plan, with no plans left and nothing
            // carried.
            if (plans.Count == 0 && m_earthFinished && Loot().Count == 0 && FinishedWork("the earthwork is finished"))
            {
                m_earthFinished = false;
                return;
            }
            Status = plans.Count == 0
                ? (m_earthFinished ? "Earthwork finished - waiting by the chest" : "No earthwork plans in range - waiting by the chest")
                : "Waiting by the chest (" + plans.Count + " plan" + (plans.Count == 1 ? "" : "s") + " can't be worked yet)";
        }

        private void Block(FefEarthPlan pl, string why)
        {
            // The plan's status is updated, and the count raised, only when the reason changes.
            // The report says it once per reason.
            if (pl.Why != why)
            {
                pl.SetStatus(pl.Started, why);
                EarthBlocked++;
            }
            Report("earth_" + why, "I can't work an earthwork plan: " + why + ".");
        }

        // Returns null when a task was set, "" when there is nothing to do on
        // this plan, else why it cannot be worked.
        private string TryEarth(FefEarthPlan pl, bool packFull)
        {
            switch (pl.Mode)
            {
                case EarthMode.Paint: return TryPaint(pl);
                case EarthMode.Clear: return TryClear(pl, packFull);
                default: return TryHeight(pl);
            }
        }

        private string TryClear(FefEarthPlan pl, bool packFull)
        {
            var debris = pl.Debris();
            // No debris left: the plan is checked so it can be marked done.
            if (debris.Count == 0)
            {
                pl.Check();
                return "";
            }
            var axe = BestTool(false);
            var pick = BestTool(true);
            ZNetView best = null;
            float bestD = float.MaxValue;
            string why = null;
            foreach (var nv in debris)
            {
                // Skipped debris is ignored. Debris claimed by another companion marks work held
                // back.
                if (nv == null || !nv.IsValid() || Skipped(nv)) continue;
                if (FefJobClaims.ClaimedByOther(nv, this))
                {
                    m_heldBack = true;
                    continue;
                }
                var k = FefJobs.KindOf(nv.GetZDO().GetPrefab());
                if (k == FefJobs.Kind.Item)
                {
                    // Loose items are passed over while the pack is full.
                    if (packFull) continue;
                }
                else
                {
                    var tool = k == FefJobs.Kind.Rock ? pick : axe;
                    var comp = nv.GetComponent<IDestructible>() as Component;
                    if (tool == null)
                    {
                        // Only the last tool problem found is kept as the reason.
                        why = k == FefJobs.Kind.Rock ? "it needs a pickaxe" : "it needs an axe";
                        continue;
                    }
                    if (comp != null && tool.m_shared.m_toolTier < MinTierOf(comp))
                    {
                        why = "its tools are too weak for some of the debris";
                        continue;
                    }
                }
                float d = (nv.transform.position - transform.position).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = nv;
                }
            }
            // Nothing workable: the last tool problem is returned, or "" when there was none.
            if (best == null) return why ?? "";

            pl.SetStatus(true, "");
            var kind = FefJobs.KindOf(best.GetZDO().GetPrefab());
            if (kind == FefJobs.Kind.Item)
            {
                var drop = best.GetComponent<ItemDrop>();
                Set("pickup", "Clearing: picking up " + Loc(drop.m_itemData.m_shared.m_name), best, drop, best.transform.position, 2f);
            }
            else
            {
                // Rocks go to the pickaxe, bushes stay bushes, and everything else is chopped as a
                // tree.
                SetChop(best, kind == FefJobs.Kind.Rock ? pick : axe,
                        kind == FefJobs.Kind.Bush ? FefJobs.Kind.Bush : kind == FefJobs.Kind.Rock ? FefJobs.Kind.Rock : FefJobs.Kind.Tree);
            }
            // The label is overwritten, so the status says clearing whatever the target.
            m_task.Label = "Clearing debris";
            Status = m_task.Label;
            return null;
        }

        private static int MinTierOf(Component c)
        {
            return MinTier(c);
        }

        private string TryPaint(FefEarthPlan pl)
        {
            var paint = pl.PaintType;
            // Cultivated ground and grass need a cultivator; any other paint needs a hoe.
            bool cult = paint == EarthPaint.Cultivated || paint == EarthPaint.Grass;
            var tool = Inv.GetAllItems().FirstOrDefault(i => cult ? FefEarthwork.IsCultivator(i) : FefEarthwork.IsHoe(i));
            var cells = new List<Vector3>();
            foreach (var c in pl.Cells())
            {
                float ground;
                if (!FefGroundwright.Ground(c, out ground)) continue;
                var p = new Vector3(c.x, ground, c.z);
                // Only cells where ground is found and not yet painted with this type remain.
                if (!FefEarthPlan.Painted(p, paint)) cells.Add(p);
            }
            if (cells.Count == 0)
            {
                pl.Check();
                return "";
            }
            // The tool is checked after the cells, so a finished plan is never blocked for lack of
            // a tool.
            if (tool == null) return cult ? "it needs a cultivator" : "it needs a hoe";
            return PickPatch(pl, cells, tool, cult ? "cultivator" : "hoe", "Painting the ground");
        }

        private string TryHeight(FefEarthPlan pl)
        {
            var cells = new List<Vector3>();
            bool raise = false, lower = false, deep = false;
            foreach (var c in pl.Cells())
            {
                float target = pl.Target(c.x, c.z);
                float ground;
                // Cells within 0.1 m of their target, and cells with no target or no ground, count
                // as done.
                if (float.IsNaN(target) || !FefGroundwright.Ground(new Vector3(c.x, target, c.z), out ground) || Mathf.Abs(ground - target) <= 0.1f) continue;
                cells.Add(new Vector3(c.x, ground, c.z));
                if (target > ground) raise = true;
                else
                {
                    lower = true;
                    if (ground - target > 1f) deep = true;
                }
            }
            if (cells.Count == 0)
            {
                pl.Check();
                return "";
            }

            // The first hoe in the pack is used, not the best one.
            var hoe = Inv.GetAllItems().FirstOrDefault(FefEarthwork.IsHoe);
            var pickaxe = BestTool(true);
            ItemDrop.ItemData tool;
            string kind;
            if (pl.Mode == EarthMode.Dig)
            {
                tool = pickaxe;
                kind = "pick";
                if (tool == null) return "it needs a pickaxe";
            }
            else if (pl.Mode == EarthMode.Raise)
            {
                tool = hoe;
                kind = "hoe";
                if (tool == null) return "it needs a hoe";
            }
            else
            {
                // Deep cuts go faster with a pickaxe, unless the hoe is needed for raising too.
                if (lower && deep && pickaxe != null && (!raise || hoe == null))
                {
                    tool = pickaxe;
                    kind = "pick";
                }
                else
                {
                    tool = hoe;
                    kind = "hoe";
                }
                if (tool == null) return raise ? "it needs a hoe" : "it needs a hoe or a pickaxe";
            }

            // Only Raise plans pay stone. With none, cells to raise are dropped when there is also
            // ground to take away, and otherwise the plan is blocked.
            if (raise && kind == "hoe" && pl.Mode == EarthMode.Raise && StoneAvailable() <= 0)
            {
                if (!lower) return "it needs stone (in its chest or pack)";
                cells.RemoveAll(c => pl.Target(c.x, c.z) > c.y);
            }
            // A pickaxe only takes ground away.
            if (kind == "pick") cells.RemoveAll(c => pl.Target(c.x, c.z) > c.y);
            if (cells.Count == 0)
            {
                if (!raise) return "";
                return pl.Mode != EarthMode.Raise ? "it needs a hoe" : "it needs stone (in its chest or pack)";
            }
            string label = pl.Mode == EarthMode.Dig ? "Digging"
                : pl.Mode == EarthMode.Raise ? "Raising the ground"
                : pl.Mode == EarthMode.Level ? "Levelling the ground"
                : "Grading the slope";
            return PickPatch(pl, cells, tool, kind, label);
        }

        // Claims the nearest patch of cells no other companion has, and walks to
        // the edge of it facing the middle.
        private string PickPatch(FefEarthPlan pl, List<Vector3> cells, ItemDrop.ItemData tool, string kind, string label)
        {
            Vector3 me = transform.position;
            bool skipped = false;
            // Nearest cells first. The first cell whose patch is free and not skipped is claimed,
            // and every cell sharing that patch key forms the patch.
            foreach (var cell in cells.OrderBy(c => (c - me).sqrMagnitude))
            {
                string key = FefEarthwork.PatchKey(pl, cell.x, cell.z);
                if (FefJobClaims.KeyClaimedByOther(key, this))
                {
                    m_heldBack = true;
                    continue;
                }
                float until;
                if (m_skipKeys.TryGetValue(key, out until) && Time.time < until)
                {
                    skipped = true;
                    continue;
                }
                // A failed claim moves on to the next cell.
                if (!FefJobClaims.ClaimKey(key, this)) continue;

                m_earthKey = key;
                m_earthPlan = pl;
                m_earthTool = kind;
                m_earthCells.Clear();
                foreach (var c in cells)
                    if (FefEarthwork.PatchKey(pl, c.x, c.z) == key) m_earthCells.Add(c);
                Vector3 mid = Vector3.zero;
                foreach (var c in m_earthCells) mid += c;
                mid /= Mathf.Max(1, m_earthCells.Count);
                // Stands 1.6 m out from the patch middle on the companion's side, at ground height
                // when it is found.
                Vector3 stand = mid + (me - mid).normalized * 1.6f;
                float ground;
                if (FefGroundwright.Ground(stand, out ground)) stand.y = ground;
                Set("earth", label, pl.Nv, pl, stand, 1.2f);
                m_task.Tool = tool;
                m_task.Item = key;
                pl.SetStatus(true, "");
                m_earthFinished = false;
                return null;
            }
            // Skipped patches give a reason, so the plan shows why it waits. Claimed ones only
            // mark work held back.
            return skipped ? "it can't get to the rest of it right now (it tries again in a minute)" : "";
        }

        private int StoneAvailable()
        {
            int n = 0;
            var chest = ChestComp();
            // Counts only a writable chest, plus the pack.
            var inv = chest != null ? FefJobs.Writable(chest, h.OwnerId) : null;
            string shared = FefJobs.SharedName("Stone");
            if (shared == null) return 0;
            if (inv != null) n += inv.CountItems(shared);
            n += Inv.CountItems(shared);
            return n;
        }

        // Takes up to n stone, chest first, then the pack.
        private int TakeStone(int n)
        {
            string shared = FefJobs.SharedName("Stone");
            if (shared == null || n <= 0) return 0;
            int got = 0;
            var chest = ChestComp();
            var inv = chest != null ? FefJobs.Writable(chest, h.OwnerId) : null;
            if (inv != null)
            {
                int k = Mathf.Min(n, inv.CountItems(shared));
                if (k > 0)
                {
                    inv.RemoveItem(shared, k);
                    got += k;
                }
            }
            if (got < n)
            {
                int k = Mathf.Min(n - got, Inv.CountItems(shared));
                if (k > 0)
                {
                    Inv.RemoveItem(shared, k);
                    got += k;
                }
            }
            if (got > 0)
            {
                FefEarthwork.StoneUsed += got;
                m_stockAt = -10f;
            }
            return got;
        }

        private void RunEarth(MonsterAI ai, float dt, Task t)
        {
            var pl = m_earthPlan;
            // An invalid or finished plan, or a missing tool, ends the earth task.
            if (pl == null || !pl.Valid || pl.Done || t.Tool == null || !Inv.ContainsItem(t.Tool))
            {
                EndEarth(pl);
                return;
            }
            // After 90 s, or after 40 s without a single swing, the patch key is skipped for 60 s
            // and another patch is picked.
            if (Time.time - t.Started > 90f || (!t.Hit && t.Swing <= 0f && Time.time - t.Started > 40f))
            {
                m_skipKeys[m_earthKey ?? ""] = Time.time + 60f;
                Status = "Can't get to that patch - trying another";
                m_task = null;
                return;
            }

            Vector3 mid = Vector3.zero;
            foreach (var c in m_earthCells) mid += c;
            mid /= Mathf.Max(1, m_earthCells.Count);
            // Within 3.2 m horizontally and 2.6 m vertically of the patch middle counts as close
            // enough to work without walking.
            bool close = m_earthCells.Count > 0 && Utils.DistanceXZ(transform.position, mid) < 3.2f && Mathf.Abs(transform.position.y - mid.y) < 2.6f;
            if (!t.Hit && !close && !Go(ai, dt, t.Pos, t.Reach, false)) return;

            ai.StopMoving();
            Hold(t.Tool);
            ai.LookAt(mid);
            if (!t.Hit)
            {
                // Swings start at least 1.4 s apart, and the ground changes 0.5 s after the
                // animation.
                if (Time.time < t.Swing + 1.4f) return;
                t.Swing = Time.time;
                t.Hit = true;
                t.HitAt = Time.time + 0.5f;
                try
                {
                    var anim = t.Tool.m_shared.m_attack != null ? t.Tool.m_shared.m_attack.m_attackAnimation : "";
                    // Without a tool animation, a pickaxe swing or a hammer swing stands in, by
                    // tool kind.
                    if (string.IsNullOrEmpty(anim)) anim = m_earthTool == "pick" ? "swing_pickaxe" : "swing_hammer";
                    h.Hum.m_zanim.SetTrigger(anim);
                }
                catch { }
                return;
            }
            if (Time.time < t.HitAt) return;
            t.Hit = false;
            EarthSwings++;
            Swings++;
            // Each swing refreshes the claim on the patch key.
            FefJobClaims.TouchKey(m_earthKey, this);
            bool more = pl.Mode == EarthMode.Paint ? SwingPaint(pl) : SwingHeight(pl);
            if (t.Tool.m_shared.m_useDurability)
                t.Tool.m_durability = Mathf.Max(0f, t.Tool.m_durability - t.Tool.m_shared.m_useDurabilityDrain);
            // A finished patch ends the task and pulls the next rescan to within 0.5 s.
            if (!more)
            {
                EndEarth(pl);
                m_scanAt = Mathf.Min(m_scanAt, Time.time + 0.5f);
            }
        }

        private void EndEarth(FefEarthPlan pl)
        {
            m_task = null;
            // The plan is marked finished only when it is done or its check says so. Then the
            // weapon goes back in hand.
            if (pl != null && pl.Valid && (pl.Done || pl.Check()))
            {
                m_earthFinished = true;
                Status = FefGroundwright.ModeName(pl.Mode) + " finished";
                ArmForCombat();
            }
        }

        // One swing on the claimed patch: each cell moves toward its target by a
        // step. Raising costs stone, half a stone per metre raised. Returns
        // whether the patch needs more swings.
        private bool SwingHeight(FefEarthPlan pl)
        {
            // A pickaxe moves ground 1 m per swing, a hoe 0.5 m.
            float step = m_earthTool == "pick" ? 1f : 0.5f;
            float up = 0f;
            foreach (var c in m_earthCells)
            {
                float target = pl.Target(c.x, c.z);
                float ground;
                // First the total height to raise this swing, counted only for the hoe.
                if (FefGroundwright.Ground(new Vector3(c.x, target, c.z), out ground) && !float.IsNaN(target) && target > ground + 0.1f && m_earthTool == "hoe")
                    up += Mathf.Min(step, target - ground);
            }
            bool raising = pl.Mode == EarthMode.Raise;
            // For example, three cells each 1 m low with a hoe want 1.5 m, so ceil(0.75 - 0.001) =
            // 1 stone. A 3 m total would want 2.
            int stoneNeed = raising ? Mathf.CeilToInt(up * 0.5f - 0.001f) : 0;
            int stoneGot = stoneNeed > 0 ? TakeStone(stoneNeed) : 0;
            // Getting only part of the stone scales the raise budget down. For example, 1 stone of
            // 2 allows half of the raise. Plans that are not Raise plans pay nothing and get the
            // full amount plus 1.
            float budget = !raising ? up + 1f : stoneNeed > 0 ? up * stoneGot / stoneNeed : 0f;

            bool more = false;
            foreach (var c in m_earthCells)
            {
                float target = pl.Target(c.x, c.z);
                float ground;
                if (float.IsNaN(target) || !FefGroundwright.Ground(new Vector3(c.x, target, c.z), out ground)) continue;
                float diff = target - ground;
                if (Mathf.Abs(diff) <= 0.1f) continue;
                if (diff > 0f)
                {
                    if (m_earthTool != "hoe") continue;
                    float d = Mathf.Min(step, diff, budget);
                    // Cells left without budget still need more.
                    if (d <= 0.001f)
                    {
                        more = true;
                        continue;
                    }
                    budget -= d;
                    FefGroundwright.SetHeight(new Vector3(c.x, 0f, c.z), ground + d);
                    if (diff - d > 0.1f) more = true;
                }
                else
                {
                    // Lowering costs nothing and is never limited by the budget.
                    float d = Mathf.Min(step, -diff);
                    FefGroundwright.SetHeight(new Vector3(c.x, 0f, c.z), ground - d);
                    if (-diff - d > 0.1f) more = true;
                }
                FefEarthwork.Applied++;
            }
            // Short of stone, the plan is blocked and the patch ends.
            if (stoneNeed > 0 && stoneGot < stoneNeed)
            {
                Block(pl, "it needs stone (in its chest or pack)");
                return false;
            }
            if (!more)
            {
                m_earthCells.Clear();
                pl.Check();
            }
            return more;
        }

        private bool SwingPaint(FefEarthPlan pl)
        {
            // Paint needs one swing: every cell in the patch is painted at once, and the patch
            // ends.
            var paint = pl.PaintType;
            foreach (var c in m_earthCells)
            {
                FefGroundwright.Paint(c, paint);
                FefEarthwork.Painted++;
            }
            m_earthCells.Clear();
            pl.Check();
            return false;
        }

        /// <summary>
        /// One unit of work. Kind picks the Run* method. Pos and Reach define where to stand, and
        /// Started drives the time limits.
        /// </summary>
        private class Task
        {
            public string Kind;
            public string Label;
            /// <summary>
            /// A prefab name, a shared item name for haul tasks, or the patch key for earthwork,
            /// depending on Kind.
            /// </summary>
            public string Item;
            public ZNetView Nv;
            public Component Comp;
            public Vector3 Pos;
            /// <summary>
            /// How many items to bring, feed or craft, cut down to what was actually collected.
            /// </summary>
            public int Count;
            /// <summary>
            /// A chest to collect from before the task itself. Run clears it once collected.
            /// </summary>
            public Container From;
            public float Started;
            /// <summary>
            /// Time of the last swing, or of the last target refresh during a chop walk.
            /// </summary>
            public float Swing;
            public float HitAt;
            /// <summary>
            /// Marks the second stage of a two-stage action: a swing in flight, or the pause at a
            /// patrol point or pickup. HitAt is when that stage ends.
            /// </summary>
            public bool Hit;
            public ItemDrop.ItemData Tool;
            public float Reach = 1.8f;
        }
    }
}

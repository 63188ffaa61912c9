using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>One waypoint of a route, and how to reach it.</summary>
    public struct FefNavWp
    {
        public Vector3 P;
        /// <summary>
        /// The kind is a bit index into the names listed in Kinds, so it has to stay within 0 to 7.
        /// </summary>
        public byte Kind;
        public FefNavWp(Vector3 p, byte kind) { P = p; Kind = kind; }
    }

    /// <summary>Navigation state for a companion: the route being followed, movement
    ///  readings, counters and a trace of notes.</summary>
    public class FefNavState
    {
        /// <summary>The last note taken; a new one is also written to the trace.</summary>
        public string LastNote { get => m_note; set { if (!string.IsNullOrEmpty(value) && value != m_note) Note(value); m_note = value ?? ""; } }
        private string m_note = "";
        public string FirstRoute = "";
        public string Mode = "";
        /// <summary>Note what just happened and where, into a trace of the last 60 notes.</summary>
        public void Note(string what)
        {
            // The three trace lists are trimmed and added to together, so the same index gives a
            // note, its time and its place.
            if (Trace.Count >= 60) { Trace.RemoveAt(0); TraceAt.RemoveAt(0); TracePos.RemoveAt(0); }
            Trace.Add(what);
            TraceAt.Add(Time.time);
            // The place is whatever At held at the moment the note was taken, so At must be
            // updated before noting.
            TracePos.Add(At);
        }
        public readonly List<string> Trace = new List<string>();
        public readonly List<float> TraceAt = new List<float>();
        public readonly List<Vector3> TracePos = new List<Vector3>();
        /// <summary>Places a walk has been refused.</summary>
        public readonly List<FefNavBad> Bad = new List<FefNavBad>();
        /// <summary>Ground a route is to keep away from.</summary>
        public readonly List<Vector4> Avoid = new List<Vector4>();
        /// <summary>
        /// A value of -1 means no area time has been set; Clear puts it back to this.
        /// </summary>
        public float AreaAt = -1f;
        public Vector3 AreaPos;
        /// <summary>Doors a route has gone through, so they can be shut again behind it.</summary>
        public readonly List<Door> Opened = new List<Door>();
        public readonly List<float> OpenedAt = new List<float>();
        /// <summary>The route being followed: each point, and how to reach it.</summary>
        public readonly List<FefNavWp> Route = new List<FefNavWp>();
        /// <summary>
        /// Starting at -99 makes the first planning check treat the route as long out of date.
        /// </summary>
        public float PlannedAt = -99f;
        public int Wp;
        /// <summary>
        /// The best distance starts at the largest float, so the first reading always counts as
        /// progress.
        /// </summary>
        public float WpBest = float.MaxValue;
        /// <summary>
        /// A value of -1 means the route is not failing; GaveUp needs this to be above 0.
        /// </summary>
        public float FailSince = -1f;
        public bool Planning;
        public bool RouteReaches;
        public Vector3 PlanGoal;
        /// <summary>True once the route has been failing for more than six seconds.</summary>
        public bool GaveUp => FailSince > 0f && Time.time - FailSince > 6f;
        public float LandedAt = -1f;
        public float BrushAt = -1f;
        public float LineSince = -1f;
        /// <summary>Why the take-off leap is being aimed the way it is.</summary>
        public string LeapWhy = "";
        /// <summary>
        /// Starts at 99 so that any real lip reading comes in lower.
        /// </summary>
        public float LastLip = 99f;
        public float ProgressAt;
        public float JumpAt;
        public int StallReplans;
        public Vector3 ProgressPos;
        public bool WasAirborne;
        public Vector3 TakeoffAt;
        public Vector3 LeapAim;
        public bool Aiming;
        public bool WalkSet;
        public int AirSteers;
        public float AimAt;
        public Vector3 AimWp;
        public Vector3 AimPt;
        public int SpeedSets;
        public float AirVy0;
        public float AirFromY;
        public float AirTopY;
        public bool LiningUp;
        public int LipNotes;
        public float LostCost;
        public float WaitUntil;
        public readonly List<FefNavWp> Lost = new List<FefNavWp>();
        public float LostAt = -99f;
        public readonly List<Vector4> DeadEnds = new List<Vector4>();
        public int Explores;
        public int Replans;
        public int Jumps;
        public int Teleports;
        public int LastRouteCells;
        public int Plans;
        public int Fails;
        public int Falls;
        public int Recalls;
        public int Leaps;
        public int Climbs;
        public int Grapples;
        public int DoorsOpened;
        public int KindMask;
        public int NavRejects;
        public int EdgeStops;
        public Vector3 At;
        public int Circles;
        public float RouteFromY;
        public float EdgeAt;
        public float DoorAt;
        public float OpenedDoorAt;
        public float PlanBeganAt;
        public float PlanFirstAt;
        public bool Edgy;
        /// <summary>
        /// A value of -1 means no test jump has been scheduled.
        /// </summary>
        public float TestJumpAfter = -1f;
        /// <summary>The measured flight (-1 until one has been measured).</summary>
        public float MeasuredFlight = -1f;
        public float MeasuredApex;
        public float HopAt;
        public readonly FefFlyState Fly = new FefFlyState();

        /// <summary>Point a route at a new job.</summary>
        public void Clear()
        {
            Route.Clear();
            Wp = 0;
            PlannedAt = -99f;
            FailSince = -1f;
            StallReplans = 0;
            WpBest = float.MaxValue;
            LocalUntil = 0f;
            NavCheckAt = 0f;
            WasAirborne = false;
            // The progress and movement clocks restart now, so the time taken for the old job does
            // not count against the new route.
            ProgressAt = Time.time;
            MovedAt = Time.time;
            Bad.Clear();
            Avoid.Clear();
            Circles = 0;
            AreaAt = -1f;
            Opened.Clear();
            OpenedAt.Clear();
            Aiming = false;
            DeadEnds.Clear();
            Lost.Clear();
            WaitUntil = 0f;
            WideUntil = 0f;
            TallUntil = 0f;
            DropAgainUntil = 0f;
            // The planner and flight state held outside this record are cleared too, so nothing
            // from the old route carries over.
            FefCompanionNav.ForgetPlan(this);
            Fly.Flying = false;
            Fly.Vel = Vector3.zero;
            FefCompanionFlight.Forget(Fly);
            Fly.ResetRoute();
        }

        public float WideUntil;
        public float TallUntil;
        public int Widened;
        public int Talled;

        /// <summary>Clear the per-goal counters at the start of a new task.</summary>
        public void ResetCounters()
        {
            // Only counters are zeroed here; the route and its timers are left for Clear.
            Replans = Jumps = Teleports = LastRouteCells = Plans = Fails = Falls = Recalls = Leaps = Climbs = DoorsOpened = KindMask = NavRejects = EdgeStops = Grapples = 0;
            OneWayRoutes = ReturnChecks = ReturnFails = Unreachables = SafeParts = 0;
            AirSteers = SpeedSets = Explores = RouteChanged = Widened = Talled = LineUps = 0;
            // The last note and the trace are per goal.
            LastNote = "";
            Trace.Clear();
            TraceAt.Clear();
            TracePos.Clear();
            FirstRoute = "";
        }

        /// <summary>The kinds of leg used so far, by name, or "none".</summary>
        public string Kinds()
        {
            var names = new List<string>();
            // The order must follow the bit numbers in KindMask; bit 0 is walk and bit 7 is climb.
            string[] all = { "walk", "jump up", "swim", "drop", "leap", "door", "navmesh", "climb" };
            for (int i = 0; i < all.Length; i++)
                if ((KindMask & (1 << i)) != 0) names.Add(all[i]);
            return names.Count != 0 ? string.Join(", ", names) : "none";
        }

        public float RouteCheckAt;
        public float ChangedTrustUntil;
        public Vector3 ChangedWp;
        public float DirectBest, DirectProgressAt;
        public int OneWayRoutes, ReturnChecks, ReturnFails, Unreachables, SafeParts;
        public int RouteChanged, ChangedStrikes;
        public int LineUps;
        public float LocalUntil;
        public float NavCheckAt;
        public float MovedAt;
        public bool NavFull;
        public Vector3 MovedFrom;
        public bool HasTestGoal;
        public Vector3 TestGoal;
        public Vector3 TestStart;
        public Vector3 TestTakeoff;
        public bool RoundTrip;
        public bool LooseOk;
        public Vector3 JobGoal;
        public Vector3 ReturnTo;
        public Vector3 PendingEnd;
        public int Phase;
        public int GoalFails;
        public bool Enclosed;
        public int Enclosures;
        public bool PendingReaches;
        public int PendingCells;
        public readonly List<FefNavWp> Pending = new List<FefNavWp>();
        public float TestPhaseAt;
        public int TestPhase;
        public float LastSteerAt = -99f;
        public float LastFollowAt = -99f;
        /// <summary>
        /// The y of -9999 marks that no nav goal has been set yet, since no real goal sits that
        /// low.
        /// </summary>
        public Vector3 NavGoal = new Vector3(0f, -9999f, 0f);
        public float NavLen;
        public float CompareAt;
        public float CompareNavLen;
        public bool Comparing;
        public float NavGoalAt;
        public int Shortcuts, NavKept;
        public bool DirectBanned, DirectLast;
        public float DirectCheckAt;
        public int Directs;
        public Vector3 DirectGoal;

        public Vector3 DropWp;
        public Vector3 DropAt;
        public float DropAgainUntil;
    }
}

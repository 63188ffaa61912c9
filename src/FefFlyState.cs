using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Per-companion flight state. The route is followed by waypoint index Wp.
    /// </summary>
    public class FefFlyState
    {
        public bool Flying;
        public int Wp;
        public readonly List<Vector3> Route = new List<Vector3>();
        public Vector3 PlanGoal;
        public Vector3 Vel, CurVel, Aim, AimFor;
        public bool HasAim;
        public float ProgressAt;
        public float BanUntil;
        /// <summary>
        /// Starting at -99 makes any "time since planned or followed" check expired from the first
        /// frame.
        /// </summary>
        public float PlannedAt = -99f;
        public float FollowAt = -99f;
        public float TookOffAt;
        /// <summary>
        /// Best holds the closest distance reached so far, so it starts at the maximum and the
        /// first sample always wins.
        /// </summary>
        public float Best = float.MaxValue, Best0 = float.MaxValue;
        public float AirTime, HighestY = float.MinValue;
        public int FailedPlans;
        public int Waiting;
        public bool Planning;
        public int Plans, Takeoffs, Landings, Replans, Bumps, Directs, GaveUps;
        /// <summary>
        /// A marker every metre of the flight and, at the same index, whether a floor is close
        /// under it; the way back when there is nowhere to come down.
        /// </summary>
        public readonly List<Vector3> Trail = new List<Vector3>();
        public readonly List<bool> TrailFloor = new List<bool>();
        public bool Retreating;
        public int RetreatWp, Retreats, RetreatTries;
        public float RetreatUntil;
        /// <summary>
        /// -1 while nothing is in the way; otherwise when the current block began.
        /// </summary>
        public float BlockedAt = -1f;
        public int Waits;

        /// <summary>
        /// A new flight lays a new trail, and may go back along it twice again.
        /// </summary>
        public void ResetTrail()
        {
            Trail.Clear(); TrailFloor.Clear();
            Retreating = false; RetreatWp = 0; RetreatTries = 0;
        }

        /// <summary>
        /// Drops the plan but keeps Flying and the counters, so a replan doesn't reset the
        /// statistics.
        /// </summary>
        public void ResetRoute()
        {
            Route.Clear(); Wp = 0; PlannedAt = -99f;
            Best = float.MaxValue; HasAim = false;
        }
        public void ResetCounters()
        {
            Plans = Takeoffs = Landings = Replans = Bumps = Directs = GaveUps = Retreats = Waits = 0;
            AirTime = 0f; HighestY = float.MinValue;
        }
    }
}

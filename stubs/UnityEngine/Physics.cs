// Stand-in for UnityEngine, written for this plug-in: Physics.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Queries test against the world bounds of the live colliders: enabled, in active objects, on a layer of the mask.
    /// A cast does not hit a collider it starts inside, as in the engine.
    /// </summary>
    public class Physics
    {
        private const int DefaultRaycastLayers = -5;
        private const int AllLayers = -1;
        private static readonly HashSet<long> s_ignored = new HashSet<long>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>The height of the ground (the game's terrain) under a point, where falling bodies stop; none while null.</summary>
        public static Func<Vector3, float> groundHeight;

        /// <summary>The boxes of the live solid colliders that no body carries, off the terrain (groundHeight stands for it).</summary>
        internal static List<Bounds> Floors()
        {
            List<Bounds> floors = new List<Bounds>();
            int terrain = LayerMask.NameToLayer("terrain");
            foreach (Collider c in Live(AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (!c.isTrigger && c.gameObject.layer != terrain && c.attachedRigidbody == null) floors.Add(c.bounds);
            }
            return floors;
        }

        /// <summary>Where a body moving from one point to another stops on the floors: the top it falls onto, or where it
        /// already is when it stands within a box (no collision beyond that); minus infinity where none holds it.</summary>
        internal static float FloorUnder(List<Bounds> floors, Vector3 from, Vector3 to)
        {
            float top = float.NegativeInfinity;
            foreach (Bounds b in floors)
            {
                if (to.x < b.min.x || to.x > b.max.x || to.z < b.min.z || to.z > b.max.z || to.y > b.max.y || from.y < b.min.y) continue;
                top = Mathf.Max(top, Mathf.Min(from.y, b.max.y));
            }
            return top;
        }

        /// <summary>Bounds follow the transforms live, so there is nothing to sync.</summary>
        public static void SyncTransforms()
        {
        }

        private static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            List<Collider> found = new List<Collider>();
            foreach (GameObject go in EngineLoop.LiveGameObjects())
            {
                if (go == null || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.m_Components)
                {
                    Collider col = c as Collider;
                    if (col == null || !col.IsLive()) continue;
                    // UseGlobal hits triggers here, as Unity does while Physics.queriesHitTriggers
                    // keeps its default of true. This stub has no such setting to turn that off.
                    if (col.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                    found.Add(col);
                }
            }
            return found;
        }

        // ---- shape tests ----

        /// <summary>
        /// Ray against a box: the entry distance and face normal. A ray starting inside the box misses it.
        /// </summary>
        internal static bool CastBox(Collider col, Bounds b, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;
            Vector3 min = b.min, max = b.max;
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float o = origin[i], di = d[i], lo = min[i], hi = max[i];
                if (Math.Abs(di) < 1e-12f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / di, t2 = (hi - o) / di;
                if (t1 > t2)
                {
                    float s = t1;
                    t1 = t2;
                    t2 = s;
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    axis = i;
                }
                if (t2 < tExit) tExit = t2;
                if (tEnter > tExit) return false;
            }
            if (axis < 0 || tEnter < 0f || tEnter > maxDistance) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            hit.m_Collider = col;
            hit.distance = tEnter;
            hit.point = origin + d * tEnter;
            hit.normal = n;
            return true;
        }

        /// <summary>A sphere swept along a ray against a collider: the box grown by the radius, the hit point on the box.</summary>
        private static bool CastSphere(Collider col, Vector3 origin, float radius, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            Bounds b = col.bounds;
            Bounds grown = b;
            grown.Expand(radius * 2f);
            if (!CastBox(col, grown, origin, direction, maxDistance, out hit)) return false;
            hit.point = b.ClosestPoint(hit.point);
            return true;
        }

        private static float SqrDistance(Bounds b, Vector3 p)
        {
            return (b.ClosestPoint(p) - p).sqrMagnitude;
        }

        /// <summary>Squared distance from a segment to a box (the distance is convex along the segment).</summary>
        private static float SqrDistance(Bounds b, Vector3 a, Vector3 c)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (SqrDistance(b, Vector3.Lerp(a, c, m1)) <= SqrDistance(b, Vector3.Lerp(a, c, m2))) hi = m2;
                else lo = m1;
            }
            return SqrDistance(b, Vector3.Lerp(a, c, (lo + hi) * 0.5f));
        }

        private static Bounds OrientedBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            return Renderer.ToWorld(Matrix4x4.TRS(center, orientation, Vector3.one), new Bounds(Vector3.zero, halfExtents * 2f));
        }

        private static RaycastHit[] Sorted(List<RaycastHit> hits)
        {
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits.ToArray();
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // ---- rays ----

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                RaycastHit h;
                if (CastBox(c, c.bounds, origin, direction, maxDistance, out h)) hits.Add(h);
            }
            // Hits come back nearest first here, and the NonAlloc forms keep the nearest ones when
            // results is too short. Unity returns RaycastAll and NonAlloc hits in no set order.
            return Sorted(hits);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default(RaycastHit);
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit h;
            return Raycast(origin, direction, out h, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(new List<RaycastHit>(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction)), results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit h;
            return Linecast(start, end, out h, layerMask, queryTriggerInteraction);
        }

        // ---- sphere casts ----

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                RaycastHit h;
                if (CastSphere(c, origin, radius, direction, maxDistance, out h)) hits.Add(h);
            }
            return Sorted(hits);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default(RaycastHit);
            return hits.Length > 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(new List<RaycastHit>(SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction)), results);
        }

        // ---- capsule casts: the sphere cast from the capsule's middle, grown by half its length ----

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 mid = (point1 + point2) * 0.5f;
            Vector3 half = (point2 - point1) * 0.5f;
            Vector3 grow = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)) * 2f;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                Bounds grown = b;
                grown.Expand(grow + new Vector3(radius, radius, radius) * 2f);
                RaycastHit h;
                if (!CastBox(c, grown, mid, direction, maxDistance, out h)) continue;
                h.point = b.ClosestPoint(h.point);
                hits.Add(h);
            }
            return Sorted(hits);
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = CapsuleCastAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default(RaycastHit);
            return hits.Length > 0;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit h;
            return CapsuleCast(point1, point2, radius, direction, out h, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(new List<RaycastHit>(CapsuleCastAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction)), results);
        }

        // ---- overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> r = new List<Collider>();
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                if (SqrDistance(c.bounds, position) <= radius * radius) r.Add(c);
            }
            return r.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(new List<Collider>(OverlapSphere(position, radius, layerMask, queryTriggerInteraction)), results);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> r = new List<Collider>();
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                if (SqrDistance(c.bounds, point0, point1) <= radius * radius) r.Add(c);
            }
            return r.ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(new List<Collider>(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction)), results);
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        /// <summary>The oriented box is taken as the world box around it.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds box = OrientedBox(center, halfExtents, orientation);
            List<Collider> r = new List<Collider>();
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                if (c.bounds.Intersects(box)) r.Add(c);
            }
            return r.ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(new List<Collider>(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction)), results);
        }

        /// <summary>
        /// The two colliders' boxes at the given poses: when they overlap, the shortest axis move that parts them
        /// (direction to move colliderA, and how far).
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            Bounds a = colliderA.BoundsAt(Matrix4x4.TRS(positionA, rotationA, colliderA.transform.lossyScale));
            Bounds b = colliderB.BoundsAt(Matrix4x4.TRS(positionB, rotationB, colliderB.transform.lossyScale));
            float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float push = b.max[i] - a.min[i];
                float pull = a.max[i] - b.min[i];
                if (push <= 0f || pull <= 0f) return false;
                if (push < best)
                {
                    best = push;
                    direction = Vector3.zero;
                    direction[i] = 1f;
                }
                if (pull < best)
                {
                    best = pull;
                    direction = Vector3.zero;
                    direction[i] = -1f;
                }
            }
            distance = best;
            return true;
        }

        private static long PairKey(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y)
            {
                long s = x;
                x = y;
                y = s;
            }
            return (x << 32) ^ (y & 0xffffffffL);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) s_ignored.Add(PairKey(collider1, collider2));
            else s_ignored.Remove(PairKey(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return s_ignored.Contains(PairKey(collider1, collider2));
        }
    }
}

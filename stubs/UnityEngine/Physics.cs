// Stand-in for Unity's physics: colliders as oriented boxes and upright capsules, plain ray,
// cast and overlap queries, penetration by separating axes, and a sliding CharacterController.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's enum also has Collide; here any value but Ignore lets triggers be hit, so UseGlobal
    /// behaves as Unity does under its default setting, where queries hit triggers.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
    }

    [System.Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4,
    }

    /// <summary>
    /// Unity's RaycastHit also carries normal, transform and more; this stub fills only point,
    /// distance and collider.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    // A collider's world shape: an oriented box (centre, unit axes, half extents) or an upright
    // capsule (segment a-b, radius r); lo/hi is the world box around it.
    internal struct Shape
    {
        public bool capsule;
        public Vector3 c, ax, ay, az, h;
        public Vector3 a, b;
        public float r;
        public Vector3 lo, hi;

        public static Shape Box(Vector3 center, Quaternion rot, Vector3 half)
        {
            var s = new Shape { c = center, ax = rot * Vector3.right, ay = rot * Vector3.up, az = rot * Vector3.forward, h = half };
            var e = new Vector3(
                Mathf.Abs(s.ax.x) * half.x + Mathf.Abs(s.ay.x) * half.y + Mathf.Abs(s.az.x) * half.z,
                Mathf.Abs(s.ax.y) * half.x + Mathf.Abs(s.ay.y) * half.y + Mathf.Abs(s.az.y) * half.z,
                Mathf.Abs(s.ax.z) * half.x + Mathf.Abs(s.ay.z) * half.y + Mathf.Abs(s.az.z) * half.z);
            s.lo = center - e;
            s.hi = center + e;
            return s;
        }

        public static Shape Capsule(Vector3 a, Vector3 b, float r)
        {
            var s = new Shape { capsule = true, a = a, b = b, r = r, c = (a + b) * 0.5f };
            var e = new Vector3(r, r, r);
            s.lo = Vector3.Min(a, b) - e;
            s.hi = Vector3.Max(a, b) + e;
            return s;
        }

        public Shape Moved(Vector3 by)
        {
            var s = this;
            s.c += by; s.a += by; s.b += by; s.lo += by; s.hi += by;
            return s;
        }
    }

    // The geometry behind the queries. Segment queries use the fact that the distance from a
    // point moving along a segment to a convex shape is convex, so a ternary search finds it.
    internal static class Geo
    {
        public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1e-12f) return a;
            return a + ab * Mathf.Clamp(Vector3.Dot(p - a, ab) / len, 0f, 1f);
        }

        // The point of the shape nearest p (p itself when inside).
        public static Vector3 Closest(in Shape s, Vector3 p)
        {
            if (s.capsule)
            {
                Vector3 q = OnSegment(s.a, s.b, p);
                Vector3 d = p - q;
                float m = d.magnitude;
                return m <= s.r ? p : q + d * (s.r / m);
            }
            Vector3 v = p - s.c;
            return s.c
                + s.ax * Mathf.Clamp(Vector3.Dot(v, s.ax), -s.h.x, s.h.x)
                + s.ay * Mathf.Clamp(Vector3.Dot(v, s.ay), -s.h.y, s.h.y)
                + s.az * Mathf.Clamp(Vector3.Dot(v, s.az), -s.h.z, s.h.z);
        }

        public static float Distance(in Shape s, Vector3 p) => (p - Closest(s, p)).magnitude;

        // The point of segment p-q nearest the shape.
        public static Vector3 NearestOnSegment(in Shape s, Vector3 p, Vector3 q)
        {
            if ((q - p).sqrMagnitude < 1e-12f) return p;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(s, p + (q - p) * m1) <= Distance(s, p + (q - p) * m2)) hi = m2; else lo = m1;
            }
            return p + (q - p) * ((lo + hi) * 0.5f);
        }

        public static float SegmentDistance(in Shape s, Vector3 p, Vector3 q) => Distance(s, NearestOnSegment(s, p, q));

        // Entry and exit of a ray through an axis-aligned box.
        public static bool Slab(Vector3 lo, Vector3 hi, Vector3 o, Vector3 d, out float t0, out float t1)
        {
            t0 = float.NegativeInfinity; t1 = float.PositiveInfinity;
            return Axis(lo.x, hi.x, o.x, d.x, ref t0, ref t1) && Axis(lo.y, hi.y, o.y, d.y, ref t0, ref t1)
                && Axis(lo.z, hi.z, o.z, d.z, ref t0, ref t1);
        }

        static bool Axis(float lo, float hi, float o, float d, ref float t0, ref float t1)
        {
            if (Mathf.Abs(d) < 1e-9f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) { float k = a; a = b; b = k; }
            t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, b);
            return t0 <= t1;
        }

        // First contact of a sphere of radius r moving from o along unit d within max. A shape
        // the sphere already touches at the start is not hit.
        public static bool Cast(in Shape s, Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default;
            if (!s.capsule && r <= 0f)
            {
                // A ray against a box: exact, in the box's own frame.
                Vector3 v = o - s.c;
                var lo = new Vector3(-s.h.x, -s.h.y, -s.h.z);
                var local = new Vector3(Vector3.Dot(v, s.ax), Vector3.Dot(v, s.ay), Vector3.Dot(v, s.az));
                var dir = new Vector3(Vector3.Dot(d, s.ax), Vector3.Dot(d, s.ay), Vector3.Dot(d, s.az));
                if (!Slab(lo, s.h, local, dir, out float t0, out float t1) || t0 < 0f || t0 > max) return false;
                hit.point = o + d * t0; hit.distance = t0;
                return true;
            }
            var grow = new Vector3(r, r, r);
            if (!Slab(s.lo - grow, s.hi + grow, o, d, out float e0, out float e1) || e1 < 0f || e0 > max) return false;
            if (Distance(s, o) <= r) return false;
            float t = Mathf.Max(e0, 0f), end = Mathf.Min(e1, max);
            for (int i = 0; i < 256 && t <= end; i++)
            {
                Vector3 p = o + d * t;
                Vector3 q = Closest(s, p);
                float gap = (p - q).magnitude - r;
                if (gap < 1e-4f)
                {
                    hit.point = q; hit.distance = t;
                    return true;
                }
                t += gap;
            }
            return false;
        }

        // How far, and which way, a must move to leave b; false when they don't overlap.
        public static bool Penetration(in Shape a, in Shape b, out Vector3 dir, out float depth)
        {
            if (!a.capsule && b.capsule)
            {
                bool hit = Penetration(b, a, out dir, out depth);
                dir = -dir;
                return hit;
            }
            if (a.capsule)
            {
                // The segment's nearest point to b, pushed out along the gap between them.
                Vector3 p = b.capsule ? NearestBetween(a, b) : NearestOnSegment(b, a.a, a.b);
                Vector3 q = b.capsule ? OnSegment(b.a, b.b, p) : Closest(b, p);
                float reach = a.r + (b.capsule ? b.r : 0f);
                float gap = (p - q).magnitude;
                if (gap > 1e-5f)
                {
                    dir = (p - q) / gap; depth = reach - gap;
                    if (depth > 0f) return true;
                    dir = Vector3.zero; depth = 0f;
                    return false;
                }
                if (b.capsule)
                {
                    // Axes cross: push sideways, away from b's centre.
                    Vector3 side = a.c - b.c; side.y = 0f;
                    dir = side.sqrMagnitude > 1e-10f ? side.normalized : Vector3.right;
                    depth = reach;
                    return true;
                }
            }
            return Separate(a, b, out dir, out depth);
        }

        // The point of a's segment nearest b's segment.
        static Vector3 NearestBetween(in Shape a, in Shape b)
        {
            var seg = Shape.Capsule(b.a, b.b, 0f);
            return NearestOnSegment(seg, a.a, a.b);
        }

        // Separating axes between a box or capsule a and a box b: the smallest overlap wins.
        static bool Separate(in Shape a, in Shape b, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = float.PositiveInfinity;
            Vector3[] axes = a.capsule
                ? new[] { b.ax, b.ay, b.az, Vector3.Cross(a.b - a.a, b.ax), Vector3.Cross(a.b - a.a, b.ay), Vector3.Cross(a.b - a.a, b.az) }
                : new[]
                {
                    a.ax, a.ay, a.az, b.ax, b.ay, b.az,
                    Vector3.Cross(a.ax, b.ax), Vector3.Cross(a.ax, b.ay), Vector3.Cross(a.ax, b.az),
                    Vector3.Cross(a.ay, b.ax), Vector3.Cross(a.ay, b.ay), Vector3.Cross(a.ay, b.az),
                    Vector3.Cross(a.az, b.ax), Vector3.Cross(a.az, b.ay), Vector3.Cross(a.az, b.az),
                };
            foreach (Vector3 raw in axes)
            {
                float len = raw.magnitude;
                if (len < 1e-6f) continue;
                Vector3 n = raw / len;
                float ca = Vector3.Dot(a.c, n), ra = Reach(a, n);
                float cb = Vector3.Dot(b.c, n), rb = Reach(b, n);
                float overlap = ra + rb - Mathf.Abs(ca - cb);
                if (overlap <= 0f)
                {
                    dir = Vector3.zero; depth = 0f;
                    return false;
                }
                if (overlap < depth)
                {
                    depth = overlap;
                    dir = ca >= cb ? n : -n;
                }
            }
            return depth < float.PositiveInfinity;
        }

        // Half the shape's extent along unit n.
        static float Reach(in Shape s, Vector3 n) => s.capsule
            ? Mathf.Abs(Vector3.Dot(s.b - s.a, n)) * 0.5f + s.r
            : s.h.x * Mathf.Abs(Vector3.Dot(s.ax, n)) + s.h.y * Mathf.Abs(Vector3.Dot(s.ay, n)) + s.h.z * Mathf.Abs(Vector3.Dot(s.az, n));

        // Whether a query shape (box, or capsule/sphere) overlaps a collider's shape.
        public static bool Overlap(in Shape query, in Shape s)
        {
            if (query.capsule) return SegmentDistance(s, query.a, query.b) < query.r;
            if (s.capsule) return SegmentDistance(query, s.a, s.b) < s.r;
            return Separate(query, s, out _, out _);
        }
    }

    public class Collider : Component
    {
        // Every collider ever attached; destroyed ones are pruned as queries meet them.
        internal static readonly List<Collider> all = new List<Collider>();

        bool on = true;
        // The world shape, kept until the transforms are synced (see Physics.Sync).
        internal Shape cached;
        internal bool cachedSolid;
        internal int cachedAt = -1;

        public bool enabled
        {
            get => on;
            set { on = value; cachedAt = -1; }
        }

        public bool isTrigger { get; set; }

        public Bounds bounds
        {
            get
            {
                if (!ShapeAt(transform.position, transform.rotation, out Shape s)) return new Bounds(transform.position, Vector3.zero);
                return new Bounds((s.lo + s.hi) * 0.5f, s.hi - s.lo);
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!on || !gameObject.activeInHierarchy) return false;
            Vector3 d = ray.direction;
            if (d.sqrMagnitude < 1e-12f || !ShapeAt(transform.position, transform.rotation, out Shape s)) return false;
            d = d.normalized;
            if (!Geo.Cast(s, ray.origin, d, 0f, maxDistance, out hitInfo)) return false;
            hitInfo.collider = this;
            return true;
        }

        internal override void OnAttached()
        {
            cachedAt = -1;
            all.Add(this);
        }

        // The shape with the transform at the given pose (scale from the transform).
        internal virtual bool ShapeAt(Vector3 position, Quaternion rotation, out Shape s)
        {
            s = default;
            return false;
        }

        internal bool Cached(out Shape s)
        {
            if (cachedAt != Physics.epoch)
            {
                cachedSolid = ShapeAt(transform.position, transform.rotation, out cached);
                cachedAt = Physics.epoch;
            }
            s = cached;
            return cachedSolid;
        }

        internal void Forget() => cachedAt = -1;

        // A local box (centre, size) under a transform's pose and lossy scale.
        internal Shape LocalBox(Vector3 position, Quaternion rotation, Vector3 center, Vector3 size)
        {
            Vector3 k = transform.lossyScale;
            var c = new Vector3(center.x * k.x, center.y * k.y, center.z * k.z);
            var half = new Vector3(Mathf.Abs(size.x * k.x), Mathf.Abs(size.y * k.y), Mathf.Abs(size.z * k.z)) * 0.5f;
            return Shape.Box(position + rotation * c, rotation, half);
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 boxCenter, boxSize = Vector3.one;

        public Vector3 center
        {
            get => boxCenter;
            set { boxCenter = value; Forget(); }
        }

        public Vector3 size
        {
            get => boxSize;
            set { boxSize = value; Forget(); }
        }

        internal override bool ShapeAt(Vector3 position, Quaternion rotation, out Shape s)
        {
            s = LocalBox(position, rotation, boxCenter, boxSize);
            return true;
        }
    }

    // Treated as the box of its mesh's bounds.
    public class MeshCollider : Collider
    {
        Mesh mesh;

        public Mesh sharedMesh
        {
            get => mesh;
            set { mesh = value; Forget(); }
        }

        /// <summary>
        /// Unlike Unity, which tests the mesh's triangles (or its convex hull when marked convex),
        /// the whole bounds box counts as solid here, so rays and overlaps also hit the empty space
        /// inside that box.
        /// </summary>
        internal override bool ShapeAt(Vector3 position, Quaternion rotation, out Shape s)
        {
            s = default;
            if (!mesh) return false;
            Bounds b = mesh.bounds;
            s = LocalBox(position, rotation, b.center, b.size);
            return true;
        }
    }

    // An upright capsule that moves by Move and slides along what it hits.
    public class CharacterController : Collider
    {
        float capsuleHeight = 2f, capsuleRadius = 0.5f;
        Vector3 capsuleCenter;

        public float height
        {
            get => capsuleHeight;
            set { capsuleHeight = value; Forget(); }
        }

        public float radius
        {
            get => capsuleRadius;
            set { capsuleRadius = value; Forget(); }
        }

        public Vector3 center
        {
            get => capsuleCenter;
            set { capsuleCenter = value; Forget(); }
        }

        public CollisionFlags collisionFlags { get; private set; }
        public bool isGrounded => (collisionFlags & CollisionFlags.Below) != 0;

        internal override bool ShapeAt(Vector3 position, Quaternion rotation, out Shape s)
        {
            Vector3 k = transform.lossyScale;
            Vector3 c = position + rotation * new Vector3(capsuleCenter.x * k.x, capsuleCenter.y * k.y, capsuleCenter.z * k.z);
            float r = capsuleRadius * Mathf.Max(Mathf.Abs(k.x), Mathf.Abs(k.z));
            float half = Mathf.Max(capsuleHeight * Mathf.Abs(k.y) * 0.5f - r, 0f);
            s = Shape.Capsule(c - Vector3.up * half, c + Vector3.up * half, r);
            return true;
        }

        /// <summary>
        /// Unlike Unity's CharacterController, this Move has no step offset, slope limit or skin
        /// width: each substep only pushes the capsule straight out of the deepest overlaps, so it
        /// never climbs a step on its own.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            collisionFlags = CollisionFlags.None;
            if (!enabled || !gameObject.activeInHierarchy) return collisionFlags;
            Transform t = transform;
            Vector3 start = t.position, pos = start;
            ShapeAt(start, t.rotation, out Shape body);

            // Substeps short enough that nothing is passed through.
            float stepLength = Mathf.Max(body.r * 0.5f, 0.02f);
            int steps = Mathf.Clamp(Mathf.CeilToInt(motion.magnitude / stepLength), 1, 500);
            Vector3 step = motion / steps;

            // What could be touched anywhere along the way: solid colliders of layers that collide with its own.
            var margin = new Vector3(body.r + 0.1f, body.r + 0.1f, body.r + 0.1f);
            Vector3 lo = Vector3.Min(body.lo, body.lo + motion) - margin, hi = Vector3.Max(body.hi, body.hi + motion) + margin;
            List<Collider> near = Physics.Seen(Physics.CollidesWith(gameObject.layer), QueryTriggerInteraction.Ignore, lo, hi);

            for (int i = 0; i < steps; i++)
            {
                pos += step;
                // Push out of the deepest overlap first, a few times, so seams and corners settle.
                for (int pass = 0; pass < 8; pass++)
                {
                    Shape me = body.Moved(pos - start);
                    float deepest = 1e-5f;
                    Vector3 push = Vector3.zero;
                    foreach (Collider c in near)
                        if (c != this && Geo.Penetration(me, c.cached, out Vector3 dir, out float depth) && depth > deepest)
                        {
                            deepest = depth;
                            push = dir;
                        }
                    if (push == Vector3.zero) break;
                    pos += push * deepest;
                    collisionFlags |= push.y > 0.5f ? CollisionFlags.Below : push.y < -0.5f ? CollisionFlags.Above : CollisionFlags.Sides;
                }
            }
            t.position = pos;
            Forget();
            return collisionFlags;
        }
    }

    public static class Physics
    {
        const int DefaultRaycastLayers = ~(1 << 2);

        static readonly int[] ignored = new int[32];
        // Bumped by SyncTransforms and whenever the time moves on (a new frame or fixed step):
        // colliders re-read their transforms then, as Unity syncs them.
        internal static int epoch;
        static float seenTime = float.NaN, seenDelta = float.NaN;

        public static void SyncTransforms() => epoch++;

        internal static void Sync()
        {
            if (Time.time != seenTime || Time.deltaTime != seenDelta)
            {
                seenTime = Time.time;
                seenDelta = Time.deltaTime;
                epoch++;
            }
        }

        // The game only ever turns a pair off, never back on.
        public static void IgnoreLayerCollision(int layer1, int layer2)
        {
            // Unity's IgnoreLayerCollision takes an optional third argument that can turn a pair
            // back on; this one only sets the ignore bits.
            ignored[layer1] |= 1 << layer2;
            ignored[layer2] |= 1 << layer1;
        }

        // The mask of layers that collide with the given one.
        internal static int CollidesWith(int layer) => ~ignored[layer];

        // Colliders not destroyed; the destroyed are dropped from the list.
        internal static List<Collider> Live()
        {
            Collider.all.RemoveAll(c => !c);
            return Collider.all;
        }

        // The colliders a query sees whose world box meets lo-hi (a list reused by every query).
        static readonly List<Collider> seen = new List<Collider>();

        internal static List<Collider> Seen(int layerMask, QueryTriggerInteraction q, Vector3 lo, Vector3 hi)
        {
            Sync();
            seen.Clear();
            List<Collider> list = Collider.all;
            bool dead = false;
            for (int i = 0; i < list.Count; i++)
            {
                Collider c = list[i];
                if (c.cachedAt != epoch)
                {
                    if (!c)
                    {
                        dead = true;
                        continue;
                    }
                    c.Cached(out _);
                }
                if (!c.cachedSolid) continue;
                // Read in place: this loop runs for every collider in every query.
                ref Shape s = ref c.cached;
                if (s.lo.x > hi.x || s.hi.x < lo.x || s.lo.z > hi.z || s.hi.z < lo.z || s.lo.y > hi.y || s.hi.y < lo.y) continue;
                if (!c)
                {
                    dead = true;
                    continue;
                }
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                if (c.enabled && c.gameObject.activeInHierarchy) seen.Add(c);
            }
            if (dead) Live();
            return seen;
        }

        static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            Vector3 d = direction.normalized;
            // Unity treats an infinite maxDistance as unbounded; this stub cuts it to a million
            // units, so anything farther away is missed.
            if (float.IsInfinity(maxDistance)) maxDistance = 1e6f;
            var grow = new Vector3(radius, radius, radius);
            Vector3 end = origin + d * maxDistance;
            bool any = false;
            foreach (Collider c in Seen(layerMask, q, Vector3.Min(origin, end) - grow, Vector3.Max(origin, end) + grow))
            {
                if (!Geo.Cast(c.cached, origin, d, radius, maxDistance, out RaycastHit hit)) continue;
                if (any && hit.distance >= hitInfo.distance) continue;
                hit.collider = c;
                hitInfo = hit;
                any = true;
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(start, 0f, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(start, 0f, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        static bool Check(in Shape query, int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Seen(layerMask, q, query.lo, query.hi))
                if (Geo.Overlap(query, c.cached)) return true;
            return false;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Check(Shape.Capsule(position, position, radius), layerMask, queryTriggerInteraction);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Check(Shape.Capsule(start, end, radius), layerMask, queryTriggerInteraction);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Check(Shape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction);

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (!colliderA.ShapeAt(positionA, rotationA, out Shape a) || !colliderB.ShapeAt(positionB, rotationB, out Shape b)) return false;
            return Geo.Penetration(a, b, out direction, out distance);
        }
    }
}

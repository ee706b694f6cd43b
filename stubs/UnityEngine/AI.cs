// Stand-in for Unity's NavMesh: the walkable surfaces are the solid colliders the build collected,
// samples drop onto them, and a path is the straight line between its ends, except that it goes
// round the boxes marked not walkable (area 1); walls are not looked at.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>
    /// NavMeshBuilder turns collected colliders into a NavMeshData, and NavMesh.AddNavMeshData puts
    /// it in one shared static list. SamplePosition and CalculatePath read every added data, so
    /// their results change as data is added or removed. Floors are read from their live colliders
    /// at query time rather than baked.
    /// </summary>
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathInvalid = 2,
    }

    public enum NavMeshCollectGeometry
    {
        PhysicsColliders = 1,
    }

    public enum NavMeshBuildSourceShape
    {
        Mesh,
        Box = 2,
        Capsule = 4,
    }

    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
    }

    public struct NavMeshBuildMarkup
    {
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape;
        public Vector3 size;
        public Matrix4x4 transform;
        public int area;
        public Component component;
    }

    public struct NavMeshBuildSettings
    {
        public float agentRadius;
        public float agentHeight;
        public float agentClimb;
        public float agentSlope;
    }

    public class NavMeshPath
    {
        Vector3[] points = new Vector3[0];

        public Vector3[] corners => points;
        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            points = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }

        internal void Set(Vector3[] corners)
        {
            points = corners;
            status = NavMeshPathStatus.PathComplete;
        }
    }

    public sealed class NavMeshData : Object
    {
        // Surfaces to stand on, and boxes marked not walkable (area 1), as local-to-box matrices.
        internal readonly List<Collider> floors = new List<Collider>();
        internal readonly List<(Matrix4x4 toLocal, Vector3 half)> blocked = new List<(Matrix4x4, Vector3)>();
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;

        public bool valid => data != null && NavMesh.added.Contains(data);
    }

    public static class NavMeshBuilder
    {
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry,
            int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            // The markups list is ignored, so every source gets defaultArea, unlike Unity, which
            // applies markup overrides; sphere and capsule colliders also come out as zero-size
            // boxes here.
            results.Clear();
            foreach (Collider c in Physics.Live())
            {
                if ((includedLayerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if (!c.bounds.Intersects(includedWorldBounds)) continue;
                results.Add(new NavMeshBuildSource
                {
                    shape = c is MeshCollider ? NavMeshBuildSourceShape.Mesh : c is CharacterController ? NavMeshBuildSourceShape.Capsule : NavMeshBuildSourceShape.Box,
                    size = c is BoxCollider box ? box.size : Vector3.zero,
                    transform = c.transform.localToWorldMatrix,
                    area = defaultArea,
                    component = c,
                });
            }
        }

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            // The settings, bounds, position and rotation are ignored and no polygons are baked,
            // unlike Unity; area-1 sources only become blocking boxes.
            var data = new NavMeshData();
            foreach (var s in sources)
            {
                if (s.area == 1) data.blocked.Add((s.transform.inverse, s.size * 0.5f));
                else if (s.component is Collider c) data.floors.Add(c);
            }
            return data;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal static readonly List<NavMeshData> added = new List<NavMeshData>();

        /// <summary>
        /// These values come back for any agentTypeID, unlike Unity, which returns the settings
        /// configured for that agent type.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings
        {
            agentRadius = 0.5f,
            agentHeight = 2f,
            agentClimb = 0.75f,
            agentSlope = 45f,
        };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            added.Add(navMeshData);
            return new NavMeshDataInstance { data = navMeshData };
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle) => added.Remove(handle.data);

        // The floor below the point (from a little above it), within maxDistance of it.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            const float Lift = 0.5f;
            Vector3 from = sourcePosition + Vector3.up * Lift;
            float reach = Lift + maxDistance, best = float.PositiveInfinity;
            Physics.Sync();
            foreach (NavMeshData data in added)
                foreach (Collider floor in data.floors)
                {
                    if (!floor || !floor.Cached(out Shape s)) continue;
                    // Only what lies under the point can be hit.
                    if (from.x < s.lo.x || from.x > s.hi.x || from.z < s.lo.z || from.z > s.hi.z || s.lo.y > from.y || s.hi.y < from.y - reach) continue;
                    if (!floor.enabled || !floor.gameObject.activeInHierarchy) continue;
                    if (!Geo.Cast(s, from, Vector3.down, 0f, reach, out RaycastHit h) || h.distance >= best) continue;
                    if (Vector3.Distance(h.point, sourcePosition) > maxDistance || Blocked(data, h.point)) continue;
                    best = h.distance;
                    hit = new NavMeshHit
                    {
                        position = h.point,
                        hit = true,
                    };
                }
            return hit.hit;
        }

        static bool Blocked(NavMeshData data, Vector3 point)
        {
            foreach (var (toLocal, half) in data.blocked)
            {
                Vector3 p = toLocal.MultiplyPoint3x4(point);
                if (Mathf.Abs(p.x) <= half.x && Mathf.Abs(p.z) <= half.z && Mathf.Abs(p.y) <= half.y + 0.5f) return true;
            }
            return false;
        }

        // Each leg through a box marked not walkable is replaced by the shortest way round its corners.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // This always returns true with PathComplete and ignores areaMask, unlike Unity, which
            // returns false or leaves a partial or invalid path when an end is off the mesh or
            // unreachable.
            var points = new List<Vector3> { sourcePosition, targetPosition };
            foreach (NavMeshData data in added)
                foreach (var (toLocal, half) in data.blocked)
                    for (int i = points.Count - 2; i >= 0; i--)
                        if (Crosses(toLocal, half, points[i], points[i + 1]))
                            points.InsertRange(i + 1, Around(toLocal, half, points[i], points[i + 1]));
            path.Set(points.ToArray());
            return true;
        }

        // Corners of the box grown by the agent's radius (and a little, so they lie outside it), taken
        // one way round or the other; none if no such way clears the box (an end inside it).
        static List<Vector3> Around(Matrix4x4 toLocal, Vector3 half, Vector3 from, Vector3 to)
        {
            float grow = GetSettingsByID(0).agentRadius + 0.05f, y = toLocal.MultiplyPoint3x4(from).y;
            Matrix4x4 toWorld = toLocal.inverse;
            var corners = new Vector3[4];
            for (int k = 0; k < 4; k++)
                corners[k] = toWorld.MultiplyPoint3x4(new Vector3((k == 0 || k == 3 ? 1f : -1f) * (half.x + grow), y, (k < 2 ? 1f : -1f) * (half.z + grow)));
            var best = new List<Vector3>();
            float bestLength = float.PositiveInfinity;
            for (int first = 0; first < 4; first++)
                foreach (int step in new[] { 1, 3 })
                {
                    if (Crosses(toLocal, half, from, corners[first])) continue;
                    var way = new List<Vector3>();
                    float length = 0f;
                    for (int k = first; way.Count < 3; k = (k + step) % 4)
                    {
                        length += Vector3.Distance(way.Count > 0 ? way[way.Count - 1] : from, corners[k]);
                        way.Add(corners[k]);
                        float total = length + Vector3.Distance(corners[k], to);
                        if (total < bestLength && !Crosses(toLocal, half, corners[k], to)) { best = new List<Vector3>(way); bestLength = total; }
                    }
                }
            return best;
        }

        // Whether the segment passes through the box (in height, as far as Blocked looks), clipped axis by axis.
        static bool Crosses(Matrix4x4 toLocal, Vector3 half, Vector3 from, Vector3 to)
        {
            Vector3 a = toLocal.MultiplyPoint3x4(from), d = toLocal.MultiplyPoint3x4(to) - a;
            float enter = 0f, leave = 1f;
            return Slab(a.x, d.x, half.x, ref enter, ref leave) && Slab(a.y, d.y, half.y + 0.5f, ref enter, ref leave)
                && Slab(a.z, d.z, half.z, ref enter, ref leave);
        }

        static bool Slab(float start, float delta, float half, ref float enter, ref float leave)
        {
            if (Mathf.Abs(delta) < 1e-6f) return Mathf.Abs(start) < half;
            float t0 = (-half - start) / delta, t1 = (half - start) / delta;
            enter = Mathf.Max(enter, Mathf.Min(t0, t1));
            leave = Mathf.Min(leave, Mathf.Max(t0, t1));
            return enter < leave;
        }
    }
}

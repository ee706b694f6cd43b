/*
 * Holds the world helpers. SeedRng is a small repeatable random source for shuffles and
 * permutations. SpawnManager picks where each side appears. ConveyorBelt moves pooled bear riders
 * through fall, belt and drop phases and respawns each one at the funnel.
 */
using UnityEngine;

namespace TeddyGame
{
    public struct SeedRng
    {
        uint state;
        /// <summary>
        /// Xorshift maps a zero state to zero forever, so a zero seed is replaced by a fixed
        /// nonzero one.
        /// </summary>
        public SeedRng(int seed) => state = seed == 0 ? 0x9E3779B9U : (uint)seed;
        public uint Next()
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state;
        }

        /// <summary>
        /// n must be positive; n = 0 throws on the modulo.
        /// </summary>
        public int Range(int n) => (int)(Next() % (uint)n);

        /// <summary>
        /// A Fisher–Yates shuffle: each slot from the end swaps with a random slot at or before it.
        /// </summary>
        public void Shuffle(int[] a)
        {
            for (var i = a.Length - 1; i > 0; i--)
            {
                var j = Range(i + 1);
                (a[i], a[j]) = (a[j], a[i]);
            }
        }

        public int[] Permutation(int n)
        {
            var a = new int[n];
            for (var i = 0; i < n; i++) a[i] = i;
            Shuffle(a);
            return a;
        }
    }

    public sealed class SpawnManager : MonoBehaviour
    {
        public Transform humanSpawn;
        public Transform[] teddySpawns;
        public Vector3 HumanSpawn => humanSpawn.position;
        public float HumanYaw => humanSpawn.eulerAngles.y;

        /// <summary>
        /// Scores each teddy spawn by its distance from the Human, plus 50 when a wall blocks the
        /// line from the Human's eye height. A spawn 5 m away behind a wall (55) beats an open one
        /// 20 m away (20). teddySpawns must not be empty, and on a tie the earlier spawn wins.
        /// </summary>
        public Vector3 TeddySpawn(Vector3 human)
        {
            var best = teddySpawns[0].position;
            var bestScore = float.MinValue;
            foreach (var t in teddySpawns)
            {
                var p = t.position;
                var d = Vector3.Distance(human, p);
                var blocked = Physics.Linecast(human + Vector3.up * 1.6f, p + Vector3.up * 0.45f, FactoryWorld.SolidMask);
                var score = d + (blocked ? 50f : 0f);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = p;
                }
            }
            return best;
        }
    }

    // A belt that carries the teddy bears away - and doubles as the spawner, since
    // they come off the end of it and drop into the pile.
    //
    // Each rider is posed at spawn from the pose library and drawn with a baked mesh.
    public sealed class ConveyorBelt : MonoBehaviour
    {
        [Tooltip("Belt surface at the funnel end and at the bin end (local space). Bears travel from start to end.")]
        public Vector3 start, end;
        [Tooltip("Where bears appear, hidden up inside the funnel (local space).")]
        public Vector3 spawn;
        [Tooltip("Bears falling into the bin vanish below this local height, under the top of the pile.")]
        public float sinkHeight = 0.05f;
        [Tooltip("Belt slats, moved along with the belt and wrapped round.")]
        public Transform[] slats;
        public TeddyVisual bearPrefab;
        public float speed = 1.2f;
        public int bears = 14;

        const float Gravity = 9.81f;

        struct Rider
        {
            public Transform root;
            public Transform model;
            public MeshFilter mesh;
            public Vector3 position, velocity;
            public int phase;          // 0 falling, 1 on the belt, 2 falling into the bin
            public float spin;
        }

        Rider[] riders;
        float slatOffset;
        float cycle;
        System.Random random;

        void Start()
        {
            // Seeded from the belt's z position, so each belt repeats the same bear sequence every
            // run.
            random = new System.Random(Mathf.RoundToInt(transform.position.z * 100f));
            var baked = bearPrefab.baked.GetComponent<MeshRenderer>();
            riders = new Rider[bears];
            for (var i = 0; i < bears; i++)
            {
                var r = new GameObject("Belt teddy").transform;
                r.SetParent(transform, false);
                r.localScale = bearPrefab.transform.localScale;
                var posed = new GameObject("Pose").transform;
                posed.SetParent(r, false);
                var pose = new GameObject("Baked pose");
                pose.layer = FactoryWorld.BearLayer;
                pose.transform.SetParent(posed, false);
                var mr = pose.AddComponent<MeshRenderer>();
                mr.sharedMaterials = baked.sharedMaterials;
                mr.shadowCastingMode = baked.shadowCastingMode;
                var mf = pose.AddComponent<MeshFilter>();
                riders[i] = new Rider { root = r, model = posed, mesh = mf };
                Respawn(ref riders[i]);
            }

            // One rider's full loop time: the free fall onto the belt, the belt length at speed,
            // and the drop to sinkHeight. With a 0.49 m fall, a 3 m belt at 1.2 and no drop, the
            // cycle is about 0.32 + 2.5 = 2.82 s.
            var fall = Mathf.Sqrt(2f * Mathf.Max(0f, spawn.y - start.y) / Gravity);
            cycle = fall + Vector3.Distance(start, end) / speed +
                    Mathf.Sqrt(2f * Mathf.Max(0f, end.y - sinkHeight) / Gravity);
            var offset = (float)random.NextDouble();
            for (var i = 0; i < bears; i++)
            {
                // Fast-forwards rider i by its share of one cycle in 0.05 s steps, so the bears
                // start spread along the loop.
                var t = cycle * (i + offset) / bears;
                while (t > 0f)
                {
                    Step(ref riders[i], Mathf.Min(t, 0.05f));
                    t -= 0.05f;
                }
            }
            foreach (var r in riders) Show(r);
        }

        void Update()
        {
            if (riders == null) return;
            var dt = Time.deltaTime;
            for (var i = 0; i < riders.Length; i++)
            {
                Step(ref riders[i], dt);
                Show(riders[i]);
            }

            if (slats.Length == 0) return;
            var d = end - start;
            var length = d.magnitude;
            // Each slat moves by one gap and then wraps back, so evenly spaced slats look like a
            // continuous belt. A 3 m belt with 6 slats has a 0.5 m gap.
            var gap = length / slats.Length;
            slatOffset = Mathf.Repeat(slatOffset + speed * dt, gap);
            for (var i = 0; i < slats.Length; i++)
                slats[i].localPosition = start + d * ((i * gap + slatOffset) / length) + Vector3.up * 0.01f;
        }

        void Step(ref Rider r, float dt)
        {
            var along = (end - start).normalized;
            switch (r.phase)
            {
                case 0:
                    r.velocity.y -= Gravity * dt;
                    r.position += r.velocity * dt;
                    r.root.localRotation *= Quaternion.Euler(0f, r.spin * dt, 0f);
                    // On landing the velocity becomes the belt velocity. The belt phase keeps that
                    // velocity, and it launches the bear off the end into the drop.
                    if (r.position.y <= start.y)
                    {
                        r.position.y = start.y;
                        r.velocity = along * speed;
                        r.phase = 1;
                    }
                    break;
                case 1:
                    r.position += along * speed * dt;
                    if (Vector3.Dot(r.position - end, along) > 0f) r.phase = 2;
                    break;
                default:
                    r.velocity.y -= Gravity * dt;
                    r.position += r.velocity * dt;
                    r.root.localRotation = Quaternion.AngleAxis(r.spin * dt, Vector3.Cross(Vector3.up, along)) *
                                           r.root.localRotation;
                    if (r.position.y < sinkHeight) Respawn(ref r);
                    break;
            }
        }

        /// <summary>
        /// Picks the next pose: Sit 50%, Slump 20%, Sprawl 30%. The spawn is spread up to 0.4 m
        /// either side of the belt, with a random spin of up to 240 degrees per second either way.
        /// </summary>
        void Respawn(ref Rider r)
        {
            var library = TeddyPoseLibrary.Instance;
            var roll = random.NextDouble();
            var kind = roll < 0.5 ? BearPoseKind.Sit : roll < 0.7 ? BearPoseKind.Slump : BearPoseKind.Sprawl;
            var pose = library[library.Random(kind, random)];
            r.model.SetLocalPositionAndRotation(pose.offset, pose.tilt);
            r.mesh.sharedMesh = pose.baked;
            var across = Vector3.Cross(Vector3.up, (end - start).normalized);
            r.position = spawn + across * (float)(random.NextDouble() - 0.5) * 0.8f;
            r.velocity = Vector3.zero;
            r.phase = 0;
            r.spin = (float)(random.NextDouble() * 2 - 1) * 240f;
            r.root.localRotation = Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
        }

        static void Show(Rider r) => r.root.localPosition = r.position;
    }
}

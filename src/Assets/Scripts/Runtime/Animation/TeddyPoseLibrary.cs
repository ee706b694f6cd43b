using UnityEngine;

namespace TeddyGame
{
    /// Standing and sitting frames, tuned once in the editor and asked for by index.
    public sealed class TeddyPoseLibrary : ScriptableObject
    {
        public const int Stand = 0, Sit = 1;

        public const int Head = 0, ArmL = 1, ArmR = 2, LegL = 3, LegR = 4, JointCount = 5;

        public BearPose[] poses;

        /// The sprawl a bear drops into when it dies.
        [Tooltip("The sprawl a bear drops into when it dies.")]
        public int dead = Sit;

        public int Count => poses.Length;
        /// <summary>
        /// Out-of-range indices clamp to the first or last pose instead of throwing.
        /// </summary>
        public BearPose this[int index] => poses[Mathf.Clamp(index, 0, poses.Length - 1)];

        /// A pose other than the first, picked from where the bear is, so the same spot always
        /// gives the same pose.
        public int RestingPose(Vector3 p)
        {
            // Never Stand (index 0), and needs at least two poses. For x+z = -7.3 with four poses:
            // floor -8, abs 8, so 1 + 8 % 3 = 3.
            return 1 + Mathf.Abs(Mathf.FloorToInt(p.x + p.z)) % (Count - 1);
        }

        /// Picks a pose of the given kind with the caller's random source, so the choice is
        /// repeatable from its seed.
        public int Random(BearPoseKind kind, System.Random random)
        {
            int count = 0;
            // Count first, then take the pick-th match, so each pose of the kind is equally
            // likely. Sit is the fallback when none match.
            foreach (var pose in poses) if (pose.kind == kind) count++;
            if (count == 0) return Sit;
            int pick = random.Next(count);
            for (int i = 0; i < poses.Length; i++)
                if (poses[i].kind == kind && pick-- == 0) return i;
            return Sit;
        }

        static TeddyPoseLibrary instance;
        /// <summary>
        /// Loaded once from Resources and cached. It is loaded again if the cached asset is
        /// destroyed.
        /// </summary>
        public static TeddyPoseLibrary Instance =>
            instance ? instance : instance = Resources.Load<TeddyPoseLibrary>("TeddyPoses");
    }
}

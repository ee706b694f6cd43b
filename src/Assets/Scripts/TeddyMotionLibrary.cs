using System;
using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// One recorded loop (or one-shot) of the little white bear: per frame a body tilt, a body
    /// lift, and five joint rotations.
    /// </summary>
    [Serializable]
    public sealed class TeddyClip
    {
        public string name;
        public int frames;
        public Quaternion[] tilt;

        public float[] lift;

        [Tooltip("Frames × 5: head, left arm, right arm, left leg, right leg.")]
        public Quaternion[] joints;

        public float fps = 30f;
        /// <summary>
        /// For example, 60 frames at 30 fps is 2 s.
        /// </summary>
        public float Length => frames / fps;

        [Tooltip("Walk and run: normalized time of the left foot's furthest reach, so cycles line up when blended.")]
        public float phase;

        [Tooltip("Jump: normalized times the feet leave the ground, the top of the jump, and touchdown. Landing: impact.")]
        public float takeoff, apex, land;

        /// <summary>Linear interpolation between neighbouring frames.
        /// Looping wraps into [0, 1) and blends back to frame 0; a one-shot holds its last frame.</summary>
        public void Sample(float time, bool loop, out Quaternion bodyTilt, out float bodyLift, Quaternion[] parts)
        {
            // A loop spans all frames and blends the last frame back into frame 0. A one-shot
            // spans frames - 1, so time 1 lands exactly on the last frame. With 30 frames looping,
            // time 0.99 gives 29.7: frames 29 and 0.
            float t = (loop ? Mathf.Repeat(time, 1f) : Mathf.Clamp01(time)) * (loop ? frames : frames - 1);
            int a = Mathf.FloorToInt(t);
            int b = a + 1;
            float k = t - a;
            a = loop ? a % frames : Mathf.Min(a, frames - 1);
            b = loop ? b % frames : Mathf.Min(b, frames - 1);
            bodyTilt = Quaternion.Slerp(tilt[a], tilt[b], k);
            bodyLift = Mathf.Lerp(lift[a], lift[b], k);
            for (int j = 0; j < parts.Length; j++)
                parts[j] = Quaternion.Slerp(joints[a * parts.Length + j], joints[b * parts.Length + j], k);
        }
    }

    /// <summary>
    /// The catalog behind the teddy's animation states — a ScriptableObject loaded from
    /// Resources/TeddyMotion.
    ///
    /// idle / walk / run / jump / fall / land.
    /// </summary>
    public sealed class TeddyMotionLibrary : ScriptableObject
    {
        private static TeddyMotionLibrary instance;

        public static TeddyMotionLibrary Instance
        {
            get
            {
                // A null result is not cached, so a missing asset is reloaded on every access.
                if (!instance) instance = Resources.Load<TeddyMotionLibrary>("TeddyMotion");
                return instance;
            }
        }

        public TeddyClip idle, walk, run, jump, fall, land;
    }
}

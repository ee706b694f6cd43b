using Fusion;
using UnityEngine;

namespace TeddyGame
{
    /// The worker's walk: a looping gait scaled with the real speed, and jump/fall/land
    /// tacked on around it.
    public sealed class HumanAnimator : MonoBehaviour
    {
        public Animator animator;

        /// World metres the worker covers per walk cycle and per run cycle (two steps). Smaller = quicker steps.
        [Tooltip("World metres the worker covers per walk cycle and per run cycle (two steps). Smaller = quicker steps.")]
        public float walkCycle = 2.4f, runCycle = 3.4f;
        /// Seconds to blend into and out of the air and landing states.
        [Tooltip("Seconds to blend into and out of the air and landing states.")]
        public float airBlend = 0.1f, landTime = 0.35f;

        Vector3 last;
        float speed;
        float landClock = -1f;
        string current;
        bool wasAirborne;

        /// <summary>
        /// Reset so travel while disabled isn't read as speed, and clearing the state forces a
        /// fresh crossfade on the next frame.
        /// </summary>
        void OnEnable() { last = transform.position; current = null; }

        void LateUpdate()
        {
            var match = MatchManager.Instance;
            var lib = TeddyMotionLibrary.Instance;
            if (!match || !animator || !lib) return;
            var s = match.State.human;
            var cfg = match.settings;
            float dt = Time.deltaTime;

            // Speed is read off live position, not the input: the walk stops exactly as the
            // worker does, and holding a key against a wall walks nowhere.
            var horizontal = transform.position - last; horizontal.y = 0f;
            last = transform.position;
            // A jump of 2 m or more in one frame counts as standing still rather than a huge
            // spike. The tiny floor on dt avoids dividing by zero.
            float raw = horizontal.magnitude < 2f ? horizontal.magnitude / Mathf.Max(dt, 0.0001f) : 0f;
            // Frame-rate independent smoothing: at 60 fps each frame moves about 18% of the way to
            // the raw speed.
            speed = Mathf.Lerp(speed, raw, 1f - Mathf.Exp(-12f * dt));

            // How fast the legs turn over relates to how far the feet travel: more speed, more steps.
            float walking = Mathf.Clamp01(speed / 1.5f);
            // The 0.1 floor keeps this finite when the sprint speed is set at or below the walk
            // speed.
            float running = Mathf.Clamp01((speed - cfg.humanWalk) / Mathf.Max(0.1f, cfg.humanSprint - cfg.humanWalk));
            // Cycle length and clip length mixed the same way: walking and running measure out
            // distance differently, and without this the two disagree in the no-man's land between.
            float cycle = Mathf.Lerp(walkCycle, runCycle, running);
            float length = Mathf.Lerp(lib.walk.Length, lib.run.Length, running);
            animator.SetFloat("Gait", walking + running);
            // Playback rate that covers one cycle's distance per clip length: speed 1.2, length 1
            // s, cycle 2.4 gives 0.5. It eases to 1 as the worker stops.
            animator.SetFloat("MoveSpeed", Mathf.Lerp(1f, speed * length / cycle, walking));

            // The jump clip is scrubbed by vertical speed against the take-off speed of a full jump.
            float launch = Mathf.Sqrt(2f * cfg.gravity * cfg.humanJumpHeight);
            float vertical = s.verticalSpeed;
            TeddyClip jump = lib.jump;
            animator.SetFloat("JumpTime", vertical > 0f
                ? Mathf.Lerp(jump.takeoff, jump.apex, 1f - Mathf.Clamp01(vertical / launch))
                : Mathf.Lerp(jump.apex, jump.land, 0.85f * Mathf.Clamp01(-vertical / launch)));

            bool airborne = !s.grounded && !s.dead;
            if (!airborne && wasAirborne) landClock = 0f;
            wasAirborne = airborne;
            // Landing ends on a new take-off, after landTime, or once walking passes half (speed
            // above 0.75).
            if (landClock >= 0f) { if (airborne || (landClock += dt) > landTime || walking > 0.5f) landClock = -1f; }

            // Fall only once dropping faster than 1.5 times the take-off speed.
            string state = airborne ? (-vertical > launch * 1.5f ? "Fall" : "Jump")
                : landClock >= 0f ? "Land" : "Move";
            if (state != current)
            {
                // Land starts at its landing mark, converted from a fraction of the clip to
                // seconds.
                if (state == "Land") animator.CrossFadeInFixedTime(state, airBlend, 0, lib.land.land * lib.land.Length);
                else animator.CrossFadeInFixedTime(state, airBlend);
                current = state;
            }
        }
    }
}

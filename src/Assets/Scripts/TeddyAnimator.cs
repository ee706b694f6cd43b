using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// Drives the teddy's joints from recorded clips. A `Frame` is one pose (tilt, lift and five
    /// joint rotations); every source is expanded into one, and a weight blends any two. Walk,
    /// run, jump, fall, land, pounce, rest, and the husk of a Soul Swap are all just sources —
    /// this script decides when each applies and how much.
    ///
    /// Runs in LateUpdate with a late execution order, after the match logic has moved the actor.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class TeddyAnimator : MonoBehaviour
    {
        /// <summary>
        /// walkCycle and runCycle are metres per full cycle; phase advances by distance over this
        /// length, so feet keep pace with the ground.
        /// </summary>
        [Tooltip("World metres the bear covers per walk cycle and per run cycle (two steps). Smaller = quicker little steps.")]
        public float walkCycle = 1.8f;
        [Tooltip("World metres the bear covers per walk cycle and per run cycle (two steps). Smaller = quicker little steps.")]
        public float runCycle = 2.6f;

        [Tooltip("How much of a sprinting human's arm swing the bear keeps. Its arms have no elbows, so a full swing sticks straight out.")]
        public float runArmSwing = 0.6f;

        [Tooltip("Seconds the Mixamo landing plays over the end of a jump.")]
        public float landTime = 0.4f;

        [Tooltip("Seconds to flop into a resting pose, and to drop when killed.")]
        public float restBlend = 0.18f, deadBlend = 0.1f;

        [Tooltip("Seconds to blend into the air pose, and back to the ground.")]
        public float airBlend = 0.08f;

        [Tooltip("How hard a landing squashes the plush, and how quickly it springs back.")]
        public float squashAmount = 0.2f;
        [Tooltip("How hard a landing squashes the plush, and how quickly it springs back.")]
        public float squashRecovery = 9f;

        [Tooltip("Seconds the body left behind by a Soul Swap takes to flop into its resting pose.")]
        public float huskFlop = 0.35f;

        public TeddyVisual visual;

        // Each source is expanded into a full Frame every frame, then blended.
        private Frame pose, air, pounce, rest;

        private float landClock = -1f;

        private Vector3 last;
        private int round = -1;
        private bool snap = true;
        private float speed, phase, idleTime, fallTime;
        private float restWeight, airWeight, squash, fallSpeed;
        private bool wasAirborne;
        private int swap;

        /// <summary>
        /// Snap on enable so the first frame ignores any motion since the last.
        /// </summary>
        void OnEnable() { visual.Live = true; snap = true; }
        /// <summary>
        /// EndHusk re-enables any prop renderer the husk had hidden.
        /// </summary>
        void OnDisable() { visual.Live = false; EndHusk(); }

        /// <summary>The pose is written here, after every input is final.</summary>
        void LateUpdate()
        {
            var match = MatchManager.Instance;
            var library = TeddyPoseLibrary.Instance;
            var clips = TeddyMotionLibrary.Instance;
            if (!match || !library || !clips) return;
            var s = match.State;
            var teddy = s.teddy;
            var settings = match.settings;
            float dt = Time.deltaTime;

            var step = transform.position - last;
            last = transform.position;
            step.y = 0f;

            // A new match or a Soul Swap re-positions the actor instantly — that step is not
            // movement, so the walk cycle must not accumulate through it.
            if (round != s.round) EndHusk();
            else if (swap != s.swapSerial && s.swapSerial > 0 && pose.joints != null) StartHusk(match, s);

            // This runs before the swap field is updated below, so StartHusk can still see that
            // the serial changed.
            StepHusk(library, dt);

            // A horizontal jump of more than 1 m in one frame is treated as a teleport, not
            // movement.
            if (round != s.round || swap != s.swapSerial || step.magnitude > 1f)
            {
                snap = true;
                round = s.round;
                swap = s.swapSerial;
                step = Vector3.zero;
            }
            // Frame-rate independent smoothing: at 60 fps each frame closes about 18% of the gap.
            // The Max guards a zero dt, and a snap zeroes speed outright.
            speed = snap ? 0f : Mathf.Lerp(speed, step.magnitude / Mathf.Max(dt, 0.0001f), 1f - Mathf.Exp(-12f * dt));

            var stand = library[TeddyPoseLibrary.Stand];
            float moving = Mathf.Clamp01(speed / 1.5f);
            // 0 at teddyWalk and 1 at teddySprint. With walk 2 and sprint 4, a speed of 3 gives
            // 0.5. The Max keeps equal or inverted settings from dividing by zero.
            float run = Mathf.Clamp01((speed - settings.teddyWalk) / Mathf.Max(0.1f, settings.teddySprint - settings.teddyWalk));
            idleTime += dt;
            // At 2 m/s on the 1.8 m walk cycle, phase wraps about 1.1 times per second.
            phase = Mathf.Repeat(phase + speed * dt / Mathf.Lerp(walkCycle, runCycle, run), 1f);

            pose = Clip(clips.idle, idleTime / clips.idle.Length, true, stand);

            // Adding each clip's phase lines up the left foot's furthest reach, so walk and run
            // stay in step when blended.
            var gait = Clip(clips.walk, phase + clips.walk.phase, true, stand);
            gait.Blend(Clip(clips.run, phase + clips.run.phase, true, stand), run);
            // This assumes ArmL..ArmR are adjacent indices. At full run only runArmSwing (0.6) of
            // the clip's arm swing is kept.
            for (int joint = TeddyPoseLibrary.ArmL; joint <= TeddyPoseLibrary.ArmR; joint++)
                gait.joints[joint] = Quaternion.Slerp(stand.joints[joint], gait.joints[joint], Mathf.Lerp(1f, runArmSwing, run));
            pose.Blend(gait, moving);

            // Air. Speed is judged against the take-off speed of a full jump (v = √(2gh)).
            float takeoff = Mathf.Sqrt(2f * settings.gravity * settings.jumpHeight);
            float vs = teddy.verticalSpeed;
            var jump = clips.jump;
            // Rising maps full takeoff speed to the takeoff frame and 0 to the apex. Falling moves
            // from apex toward touchdown but stops at 85% of the way.
            air = Clip(clips.jump, vs > 0f
                ? Mathf.Lerp(jump.takeoff, jump.apex, 1f - Mathf.Clamp01(vs / takeoff))
                : Mathf.Lerp(jump.apex, jump.land, 0.85f * Mathf.Clamp01(-vs / takeoff)), false, stand);
            // Starts past takeoff speed downward and is full at twice it: with takeoff 8, from 8
            // m/s down to 16 m/s.
            float falling = Mathf.Clamp01((-vs - takeoff) / takeoff);
            if (falling > 0f)
            {
                fallTime += dt;
                air.Blend(Clip(clips.fall, fallTime / clips.fall.Length, true, stand), falling);
            }
            else fallTime = 0f;
            // The jump clip's lift is discarded in the air; only its rotations are kept.
            air.offset = stand.offset;

            // Landing. Squash and the landing clip start on touchdown, scaled by the fastest descent.
            bool airborne = !teddy.grounded && !teddy.dead && !teddy.playingDead;
            // Downward speed is negative, so Min keeps the fastest descent.
            if (airborne) fallSpeed = Mathf.Min(fallSpeed, teddy.verticalSpeed);
            else if (wasAirborne)
            {
                // Landing at takeoff speed or faster gives a full squash.
                squash = Mathf.Clamp01(-fallSpeed / takeoff);
                fallSpeed = 0f;
                landClock = 0f;
            }
            wasAirborne = airborne;
            airWeight = Ease(airWeight, airborne ? 1 : 0, airBlend, dt);

            if (landClock >= 0f)
            {
                landClock += dt;
                float k = landClock / landTime;
                // The landing clip is cancelled once it finishes or the bear leaves the ground
                // again.
                if (k >= 1f || airborne) landClock = -1f;
                else pose.Blend(Clip(clips.land, clips.land.land + landClock / clips.land.Length, false, stand),
                    (1f - k) * (1f - 0.6f * moving));
            }

            // Pounce. Fades out over 0.3 s after the pounce ends.
            float windup = teddy.attackAt - settings.pounceCooldown;
            float local = s.time - windup;
            float poising = 0f;
            // Ramps to 1 over the first 40% of the pounce, holds, then fades over 0.3 s. With a
            // 0.5 s pounce it is full at 0.2 s and gone at 0.8 s.
            if (local >= 0f && local < settings.pounceDuration + 0.3f)
                poising = local < settings.pounceDuration
                    ? Mathf.Clamp01(local / (settings.pounceDuration * 0.4f))
                    : 1f - (local - settings.pounceDuration) / 0.3f;
            pounce = pose;
            // Copying the struct shares its array, so it is cloned before the edits below.
            pounce.joints = (Quaternion[])pose.joints.Clone();
            pounce.tilt = Quaternion.Euler(38f, 0f, 0f) * stand.tilt;
            // Indices follow the clip order: head, left arm, right arm, left leg, right leg.
            pounce.joints[0] = Quaternion.Euler(-20f, 0f, 0f);
            pounce.joints[1] = Quaternion.Euler(-105f, 0f, -12f);
            pounce.joints[2] = Quaternion.Euler(-105f, 0f, 12f);
            pounce.joints[3] = stand.joints[3] * Quaternion.Euler(40f, 0f, 0f);
            pounce.joints[4] = stand.joints[4] * Quaternion.Euler(40f, 0f, 0f);

            // Rest. Killed, or playing dead.
            bool resting = teddy.dead || teddy.playingDead;
            rest = Frame.Of(library[teddy.dead ? library.dead : teddy.pose]);
            // Leaving rest eases over 80% of playDeadExitDelay.
            restWeight = Ease(restWeight, resting ? 1 : 0,
                resting ? (teddy.dead ? deadBlend : restBlend) : settings.playDeadExitDelay * 0.8f, dt);
            // A pounce from playing dead pulls the rest pose down as fast as the pounce pose
            // rises.
            if (!resting) restWeight = Mathf.Min(restWeight, 1f - poising);

            // Applied after the eases so a snap overrides their result with the targets.
            if (snap)
            {
                restWeight = resting ? 1 : 0;
                airWeight = airborne ? 1 : 0;
                squash = fallSpeed = 0f;
                landClock = -1f;
                snap = false;
            }

            // At 9 per second, squash halves in about 0.077 s.
            squash *= Mathf.Exp(-squashRecovery * dt);
            pose.Blend(air, airWeight);
            pose.Blend(pounce, poising * (1f - restWeight));
            pose.Blend(rest, restWeight);
            pose.Apply(visual.model, visual.joints);

            // Squash is volume-like: with squash 1 and amount 0.2, height is 0.8 and width 1.12.
            // It is suppressed while resting.
            float press = squash * squashAmount * (1f - restWeight);
            visual.jointed.localScale = new Vector3(1f + press * 0.6f, 1f - press, 1f + press * 0.6f);
        }

        // ------------------------------------------------------------------
        // Soul Swap's husk — the body the teddy walked out of, left playing dead on its mark.

        /// <summary>Built lazily on the first swap.</summary>
        private Transform husk, huskModel;
        private Transform[] huskJoints;
        private Frame huskFrom;
        private int huskPose;
        private float huskTime = -1f;
        private Renderer hiddenProp;

        private void StartHusk(MatchManager match, MatchSnapshot s)
        {
            var props = match.world.PropBears;
            if (s.swapBear < 0 || s.swapBear >= props.Length) return;
            // Ends a husk still flopping from an earlier swap, restoring its prop first.
            EndHusk();

            if (!husk)
            {
                husk = new GameObject("Soul Swap husk").transform;
                huskModel = new GameObject("Model").transform;
                huskModel.SetParent(husk, false);

                // A copy of the actor's own rig rather than a second guess at it: the bind
                // matrices live on the mesh, so an instantiated child carries the right ones.
                var body = Instantiate(visual.jointed, huskModel, false);
                body.gameObject.SetActive(true);
                huskJoints = new Transform[visual.joints.Length];
                for (int i = 0; i < huskJoints.Length; i++)
                    huskJoints[i] = body.GetChild(visual.joints[i].GetSiblingIndex());
            }

            var prop = props[s.swapBear];
            husk.SetPositionAndRotation(prop.transform.position, prop.transform.rotation);
            husk.localScale = visual.transform.lossyScale;
            // A deep copy, because pose's array is rewritten every frame.
            huskFrom = pose.Copy();
            huskPose = s.swapBearPose;
            huskTime = 0f;

            hiddenProp = prop.baked.GetComponent<Renderer>();
            hiddenProp.enabled = false;
            husk.gameObject.SetActive(true);
            huskFrom.Apply(huskModel, huskJoints);
        }

        private void StepHusk(TeddyPoseLibrary library, float dt)
        {
            if (huskTime < 0f) return;
            huskTime += dt;
            // k * k eases in: at half of huskFlop the rest pose has weight 0.25.
            float k = Mathf.Clamp01(huskTime / huskFlop);
            // The blend always starts from huskFrom, so weights don't compound between frames.
            var to = huskFrom.Copy();
            to.Blend(Frame.Of(library[huskPose]), k * k);
            to.Apply(huskModel, huskJoints);
            if (k >= 1f) EndHusk();
        }

        private void EndHusk()
        {
            if (hiddenProp) hiddenProp.enabled = true;
            hiddenProp = null;
            huskTime = -1f;
            if (husk) husk.gameObject.SetActive(false);
        }

        // ------------------------------------------------------------------

        /// <summary>One complete pose: body tilt, body lift, and the five leaf rotations in
        /// TeddyVisual's order. Clips, resting poses, the jump and the pounce all land here,
        /// so blending and applying them are the same operation.</summary>
        private struct Frame
        {
            public Vector3 offset;
            public Quaternion tilt;
            public Quaternion[] joints;

            public static Frame Of(BearPose p)
            {
                var f = new Frame { offset = p.offset, tilt = p.tilt, joints = new Quaternion[TeddyPoseLibrary.JointCount] };
                p.joints.CopyTo(f.joints, 0);
                return f;
            }

            /// <summary>
            /// A plain struct copy would share joints; this one clones the array.
            /// </summary>
            public Frame Copy() => new Frame { offset = offset, tilt = tilt, joints = (Quaternion[])joints.Clone() };

            public void Apply(Transform model, Transform[] parts)
            {
                model.SetLocalPositionAndRotation(offset, tilt);
                // parts drives the loop, so joints must be at least as long as parts.
                for (int i = 0; i < parts.Length; i++) parts[i].localRotation = joints[i];
            }

            public void Blend(in Frame to, float w)
            {
                if (w <= 0f) return;
                offset = Vector3.Lerp(offset, to.offset, w);
                tilt = Quaternion.Slerp(tilt, to.tilt, w);
                for (int j = 0; j < joints.Length; j++)
                    joints[j] = Quaternion.Slerp(joints[j], to.joints[j], w);
            }
        }

        private static Frame Clip(TeddyClip clip, float time, bool loop, BearPose stand)
        {
            var f = new Frame { joints = new Quaternion[TeddyPoseLibrary.JointCount] };
            clip.Sample(time, loop, out f.tilt, out float lift, f.joints);
            f.offset = stand.offset + Vector3.up * lift;
            return f;
        }

        /// <summary>Chases a 0–1 weight over roughly `seconds`.</summary>
        private static float Ease(float value, float target, float seconds, float dt)
            => Mathf.Lerp(value, target, 1f - Mathf.Exp(-dt * 3f / Mathf.Max(seconds, 0.001f)));
    }
}

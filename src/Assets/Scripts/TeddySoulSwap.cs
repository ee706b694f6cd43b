using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// Soul Swap. The teddy jumps into the prop bear it is aiming at, takes that bear's place
    /// and plays dead; the body it left flops into a resting pose.
    /// </summary>
    public static class TeddySoulSwap
    {
        public static bool Ready(MatchSnapshot s) => !s.teddy.dead && s.time >= s.teddy.swapAt;

        /// <summary>The bear closest to the aim direction inside the aim cone and swap range,
        /// with a clear line of sight, or -1.</summary>
        public static int Target(MatchManager match, float yaw, float pitch)
        {
            var teddy = match.State.teddy;
            var settings = match.settings;
            var props = match.world.PropBears;
            var eye = teddy.position + Vector3.up * 0.65f;
            var aim = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
            int best = -1;
            // Starting at swapAimAngle accepts only bears strictly inside the cone; each hit
            // narrows it further.
            float bestAngle = settings.swapAimAngle;
            for (int i = 0; i < props.Length; i++)
            {
                var bear = props[i];
                var at = bear.transform.position + Vector3.up * 0.2f;
                var toBear = at - eye;
                float distance = toBear.magnitude;
                // Bears closer than 0.5 m to the eye are skipped.
                if (distance > settings.swapRange || distance < 0.5f) continue;
                float angle = Vector3.Angle(aim, toBear);
                if (angle >= bestAngle) continue;
                // Trigger colliders don't block the line of sight.
                if (Physics.Linecast(eye, at, FactoryWorld.SolidMask, QueryTriggerInteraction.Ignore)) continue;
                best = i;
                bestAngle = angle;
            }
            return best;
        }

        public static bool TrySwap(MatchManager match, float yaw, float pitch)
        {
            var s = match.State;
            var teddy = s.teddy;
            if (!Ready(s)) return false;
            int i = Target(match, yaw, pitch);
            if (i < 0) return false;

            var bear = match.world.PropBears[i];
            s.swapBear = i;
            // The teddy's old position and yaw are recorded before they are overwritten below.
            s.swapBearPosition = teddy.position;
            s.swapBearYaw = teddy.yaw;
            s.swapBearPose = teddy.playingDead ? teddy.pose : TeddyPoseLibrary.Sit;   // the husk flops into place in the view
            // TeddyAnimator watches this serial to start the husk.
            s.swapSerial++;
            teddy.position = bear.transform.position;
            teddy.yaw = bear.transform.eulerAngles.y;
            teddy.pose = bear.CurrentPose();
            teddy.playingDead = true;
            teddy.swapped = true;
            teddy.sprinting = false;
            teddy.verticalSpeed = 0f;
            teddy.swapAt = s.time + match.settings.swapCooldown;
            // The controller is moved only after the snapshot holds the new position.
            match.teddy.Teleport(teddy.position);
            match.world.SyncBears(s);
            return true;
        }
    }
}

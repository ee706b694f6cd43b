/*
 * Runs one pounce. TryPounce fixes a direction from the yaw, starts the cooldown and sets a
 * landing time; Step, called each frame, moves the teddy along that direction. It stops on a hit,
 * at the landing time, or once the teddy is dead, playing dead or the match leaves PLAYING.
 */
using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// The pounce. While it lasts it takes over the teddy's movement completely — you can't
    /// steer — and ends early only if it lands on the human.
    /// </summary>
    public sealed class TeddyAttack
    {
        private float landsAt;
        private bool pending;
        private Vector3 direction;

        public void Reset()
        {
            pending = false;
            landsAt = 0f;
        }

        public void TryPounce(MatchManager match, float yaw)
        {
            var s = match.State; var teddy = s.teddy;
            // attackAt doubles as the cooldown gate, so no new pounce starts until the last one's
            // cooldown has run out.
            if (teddy.dead || s.time < teddy.attackAt) return;
            if (teddy.playingDead)            // playing dead and clicking = springing up and hitting
            {
                teddy.playingDead = false;
                teddy.swapped = false;
            }
            // Pulling wakeAt back to now cancels any stand-up delay left from playing dead.
            teddy.wakeAt = Mathf.Min(teddy.wakeAt, s.time);
            teddy.yaw = yaw;
            teddy.attackAt = s.time + match.settings.pounceCooldown;
            s.attackSerial++;
            direction = Quaternion.Euler(0f, teddy.yaw, 0f) * Vector3.forward;
            pending = true;
            landsAt = s.time + match.settings.pounceDuration;
        }

        public void Step(MatchManager match, float dt)
        {
            if (!pending) return;
            var s = match.State;
            if (s.teddy.dead || s.teddy.playingDead || s.state != MatchState.PLAYING)
            {
                pending = false;
                return;
            }

            // Speed is range over duration, so an uninterrupted pounce covers pounceRange; for
            // example, 3 m over 0.5 s moves at 6 m/s.
            match.teddy.controller.Move(direction * (match.settings.pounceRange / match.settings.pounceDuration) * dt);
            s.teddy.position = match.teddy.transform.position;

            var toHuman = s.human.position - s.teddy.position;
            // A hit needs the human within 0.85 m, not well behind the pounce direction (dot above
            // -0.2), and no solid geometry on the line between them.
            if (!s.human.dead && toHuman.magnitude < 0.85f && Vector3.Dot(direction, toHuman.normalized) > -0.2f
                && !Physics.Linecast(s.teddy.position + Vector3.up * 0.5f, s.human.position + Vector3.up * 0.7f, FactoryWorld.SolidMask))
            {
                pending = false;
                match.Damage(Role.Human, true);
                return;
            }
            if (s.time >= landsAt) pending = false;
        }
    }
}

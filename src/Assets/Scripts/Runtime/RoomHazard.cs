using UnityEngine;

namespace TeddyGame
{
    /// A timed trap: within each period, while the phase is in the hit window, it damages
    /// whoever stands inside its volume.
    public sealed class RoomHazard : MonoBehaviour
    {
        /// Body volume, in local metres. The transform is its centre on the floor.
        [Tooltip("Volume size in local metres; the transform is the centre of its floor.")]
        public Vector3 size = new Vector3(2f, 2f, 1.6f);
        public float period = 4f;
        public float hitFrom = 3.45f;
        public float hitTo = 3.6f;

        /// <summary>
        /// Time wraps into [0, period). With the defaults, time 7.5 gives phase 3.5, inside the
        /// 0.15 s hit window.
        /// </summary>
        public float Phase(float time) { return Mathf.Repeat(time, period); }
        public bool Hitting(float time) { float p = Phase(time); return p >= hitFrom && p <= hitTo; }

        /// <summary>
        /// Raised by half the height because the transform sits on the floor. The box is
        /// world-aligned and takes size unscaled.
        /// </summary>
        public Bounds WorldBounds => new Bounds(transform.position + Vector3.up * size.y * 0.5f, size);

        public bool Overlaps(Vector3 position, float radius)
        {
            // Turned volumes are still a box: test the actor against a square, not a circle.
            Vector3 local = transform.InverseTransformPoint(position);
            float dx = Mathf.Max(0f, Mathf.Abs(local.x) - size.x * 0.5f);
            float dz = Mathf.Max(0f, Mathf.Abs(local.z) - size.z * 0.5f);
            // Distance from the footprint's edge, zero inside. The actor is hit when its radius
            // reaches the footprint below the top; there is no lower bound.
            return dx * dx + dz * dz < radius * radius && local.y < size.y;
        }

        public void Hurt(MatchManager m)
        {
            if (!Hitting(m.State.time)) return;
            if (!m.State.human.dead && Overlaps(m.State.human.position, m.human.controller.radius))
                m.Damage(Role.Human, true);
            if (m.TeddyEnabled && !m.State.teddy.dead && Overlaps(m.State.teddy.position, m.teddy.controller.radius))
            {
                m.Damage(Role.Teddy, false);
                // Only the teddy's hit raises the Crushed puzzle event.
                RoomPuzzle.Event(m.State, RoomPuzzle.Crushed);
            }
        }
    }
}

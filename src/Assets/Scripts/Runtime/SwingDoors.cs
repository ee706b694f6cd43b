using UnityEngine;

namespace TeddyGame
{
    /// A pair of swing leaves: both open fully with the doors, and while shut one of them can
    /// be nudged ajar.
    public sealed class SwingDoors : MonoBehaviour
    {
        /// Degrees each leaf turns when open. Flip the sign to swing the other way.
        [Tooltip("Degrees each leaf turns when open. Flip the sign to swing the other way.")]
        public float openAngle = 100f;
        public float degreesPerSecond = 160f;
        [Tooltip("How fast a nudged leaf swings ajar, and how fast it falls shut again.")]
        public float crackOpenSpeed = 150f;
        [Tooltip("How fast a nudged leaf swings ajar, and how fast it falls shut again.")]
        public float crackCloseSpeed = 130f;
        public Transform leftHinge;
        public Transform rightHinge;

        int round = -1;
        float left, right;

        void Update() { Step(Time.deltaTime); }

        public void Step(float dt)
        {
            var match = MatchManager.Instance;
            if (!match) return;
            var s = match.State;
            if (round != s.round) { round = s.round; left = right = 0f; }
            left = Swing(left, Target(s, 1, match.settings), dt);
            right = Swing(right, Target(s, 2, match.settings), dt);
            leftHinge.localRotation = Quaternion.Euler(0f, -left, 0f);
            rightHinge.localRotation = Quaternion.Euler(0f, right, 0f);
        }

        float Target(MatchSnapshot s, int leaf, GameSettings cfg)
        {
            if (!s.doorsOpen)
                return Mathf.Abs(s.doorCrack) == leaf ? Mathf.Sign(s.doorCrack) * Mathf.Sign(openAngle) * cfg.doorCrackAngle : 0f;
            return openAngle;
        }

        float Swing(float angle, float target, float dt)
        {
            float speed = Mathf.Abs(target) >= Mathf.Abs(openAngle) * 0.99f ? degreesPerSecond
                : Mathf.Abs(target) > Mathf.Abs(angle) ? crackOpenSpeed : crackCloseSpeed;
            return Mathf.MoveTowards(angle, target, speed * dt);
        }

        /// World point as the fraction along the line from the left to the right hinge, and the
        /// metres off that line toward the side the leaves open to.
        public Vector2 Locate(Vector3 world)
        {
            Frame(out var origin, out var along, out var normal, out float span);
            Vector3 d = transform.InverseTransformPoint(world) - origin; d.y = 0f;
            return new Vector2(Vector3.Dot(d, along) / span, Vector3.Dot(d, normal) * transform.lossyScale.x);
        }

        /// Back from that pair to a world point.
        public Vector3 Point(float along, float across)
        {
            Frame(out var origin, out var lineAlong, out var lineNormal, out float span);
            return transform.TransformPoint(origin + lineAlong * along * span + lineNormal * across / transform.lossyScale.x);
        }

        void Frame(out Vector3 origin, out Vector3 along, out Vector3 normal, out float span)
        {
            origin = leftHinge.localPosition;
            var across = rightHinge.localPosition - origin; across.y = 0f;
            span = across.magnitude;
            along = across / span;
            // The normal points to the side an opened leaf turns toward.
            var open = Quaternion.Euler(0f, -openAngle, 0f) * along;
            normal = new Vector3(-along.z, 0f, along.x);
            if (Vector3.Dot(open, normal) < 0f) normal = -normal;
        }
    }
}

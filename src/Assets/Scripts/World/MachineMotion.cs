/*
 * Animates listed parts of a machine about their starting local pose: spinning at a steady rate,
 * or swinging or sliding back and forth on a sine. Start records each part's home pose and a phase
 * taken from the machine's world position. Update rebuilds every pose from that home each frame,
 * so the motion never drifts.
 */
using UnityEngine;

namespace TeddyGame
{
	public sealed class MachineMotion : MonoBehaviour
	{
		public enum Mode
		{
			Spin,
			Swing,
			Slide
		}
		[System.Serializable]
		public struct Motion
		{
			public Transform part;
			public Mode mode;
			[Tooltip("Local axis: what Spin and Swing turn about, and what Slide moves along.")]
			public Vector3 axis;
			[Tooltip("Spin: degrees per second. Swing: degrees either side. Slide: metres either side.")]
			public float amount;
			[Tooltip("Swing and Slide: seconds per full cycle (Spin ignores it).")]
			public float period;
		}
		public Motion[] motions;
		private Vector3[] homePosition;
		private Quaternion[] homeRotation;
		private float phase;
		private void Start()
		{
			this.homePosition = new Vector3[this.motions.Length];
			this.homeRotation = new Quaternion[this.motions.Length];
			for (int i = 0; i < this.motions.Length; i++)
			{
				if (this.motions[i].part)
				{
					this.homePosition[i] = this.motions[i].part.localPosition;
					this.homeRotation[i] = this.motions[i].part.localRotation;
				}
			}
			Vector3 position = base.transform.position;
			// A position-based offset of 0–10 s, so identical machines at different spots move out
			// of step.
			this.phase = Mathf.Repeat(position.x * 1.37f + position.z * 2.11f, 10f);
		}
		private void Update()
		{
			float time = Time.time + this.phase;
			for (int i = 0; i < this.motions.Length; i++)
			{
				Motion motion = this.motions[i];
				if (!motion.part)
				{
					continue;
				}
				// A period of 0 or less leaves Swing and Slide at home. For example, Swing with
				// amount 30 and period 4 reaches 30° one second into a cycle.
				float wave = (motion.period > 0f) ? Mathf.Sin(time * 2f * Mathf.PI / motion.period) : 0f;
				switch (motion.mode)
				{
				case Mode.Spin:
					motion.part.localRotation = this.homeRotation[i] * Quaternion.AngleAxis(Mathf.Repeat(time * motion.amount, 360f), motion.axis);
					break;
				case Mode.Swing:
					motion.part.localRotation = this.homeRotation[i] * Quaternion.AngleAxis(wave * motion.amount, motion.axis);
					break;
				case Mode.Slide:
					// The axis is normalized, so only its direction matters for Slide.
					motion.part.localPosition = this.homePosition[i] + motion.axis.normalized * (wave * motion.amount);
					break;
				}
			}
		}
	}
}

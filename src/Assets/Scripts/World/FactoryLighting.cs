/*
 * Powers every FactoryLamp in the scene from the match's generator flag, and shows that state in
 * the ambient light and the generator's status light. Start collects the lamps, assigns their
 * faults once and reads the current power state. Each Update detects a change of power, restarts
 * the clock and gives every lamp a random start delay. It then derives all lamp levels from the
 * time since that change, scaled by an optional RoomLampDip on the same object.
 */
using UnityEngine;

namespace TeddyGame
{
	public sealed class FactoryLighting : MonoBehaviour
	{
		[Tooltip("Room scenes: the lamps are on from the start, as if the generator had already run.")]
		public bool alwaysPowered;
		[Header("Ambient light (fills shadows everywhere)")]
		public Color ambientWithoutPower = new Color(0.006f, 0.005f, 0.004f);
		public Color ambientWithPower = new Color(0.035f, 0.026f, 0.018f);
		[Header("Power-on flicker")]
		[Tooltip("How long each lamp stutters before staying on.")]
		public float flickerSeconds = 1.8f;
		[Tooltip("Lamps start flickering at random times up to this long after the generator starts.")]
		public float staggerSeconds = 1.2f;
		[Header("Generator status light")]
		public Color generatorOff = Color.red;
		public Color generatorOn = new Color(0.3f, 1f, 0.55f);
		private FactoryLamp[] lamps;
		private FactoryWorld world;
		private RoomLampDip dip;
		private bool powered;
		private float poweredAt;
		private void Start()
		{
			this.world = base.GetComponent<FactoryWorld>();
			this.dip = base.GetComponent<RoomLampDip>();
			this.lamps = FindObjectsByType<FactoryLamp>(FindObjectsSortMode.None);
			Fail(this.lamps);
			this.powered = (this.alwaysPowered || MatchManager.Instance.State.generator);
			// When power is already on at start, a far-past switch time puts every lamp and the
			// ambient ramp past their flicker, so the lamps are fully on from the first frame.
			this.poweredAt = (this.powered ? -999f : 0f);
		}
		private void Update()
		{
			MatchSnapshot state = MatchManager.Instance.State;
			if ((this.alwaysPowered || state.generator) != this.powered)
			{
				this.powered = (this.alwaysPowered || state.generator);
				this.poweredAt = Time.time;
				foreach (FactoryLamp lamp in this.lamps)
				{
					// Delays are redrawn on every change, including power loss, where they have no
					// effect because every level is then 0.
					lamp.delay = Random.value * this.staggerSeconds;
				}
			}
			float elapsed = Time.time - this.poweredAt;
			// Ambient light fades in over flicker plus stagger time, 3 s with the defaults. At 1.5
			// s it sits halfway between the two colours.
			float ambient = this.powered ? Mathf.Clamp01(elapsed / (this.flickerSeconds + this.staggerSeconds)) : 0f;
			RenderSettings.ambientLight = Color.Lerp(this.ambientWithoutPower, this.ambientWithPower, ambient);
			float dipLevel = this.dip ? this.dip.Level : 1f;
			foreach (FactoryLamp lamp in this.lamps)
			{
				lamp.SetLevel(this.powered ? (this.Flicker(elapsed - lamp.delay, lamp.seed) * dipLevel) : 0f);
			}
			if (this.world && this.world.generatorLight)
			{
				this.world.generatorLight.color = (this.powered ? this.generatorOn : this.generatorOff);
				// While lamps stutter, the status light strobes between 4 and 0.1 on a fast sine;
				// otherwise it holds at 1.
				this.world.generatorLight.intensity = ((this.powered && elapsed < this.flickerSeconds) ? ((Mathf.Sin(Time.time * 65f) > 0f) ? 4f : 0.1f) : 1f);
			}
		}
		public static void Fail(FactoryLamp[] lamps)
		{
			// Sorting by x, then z, gives one order however FindObjectsByType returns the lamps.
			// The caller's array is sorted in place, so the lamps field keeps this order.
			System.Array.Sort(lamps, delegate(FactoryLamp a, FactoryLamp b)
			{
				Vector3 pa = a.transform.position;
				Vector3 pb = b.transform.position;
				if (pa.x == pb.x)
				{
					return pa.z.CompareTo(pb.z);
				}
				return pa.x.CompareTo(pb.x);
			});
			int[] order = new int[lamps.Length];
			for (int i = 0; i < order.Length; i++)
			{
				order[i] = i;
			}
			// The seed depends only on the lamp count, so the same layout gets the same faults on
			// every run.
			System.Random random = new System.Random(lamps.Length * 7919);
			for (int j = order.Length - 1; j > 0; j--)
			{
				int k = random.Next(j + 1);
				int swap = order[j];
				order[j] = order[k];
				order[k] = swap;
			}
			for (int p = 0; p < lamps.Length; p++)
			{
				FactoryLamp.Fault fault = FactoryLamp.Fault.None;
				// The first third of the shuffled slots fail, alternating flickering and dead. For
				// example, 10 lamps give 3 faulty lamps (Flickering, Dead, Flickering) and 7
				// healthy ones.
				if (p < lamps.Length / 3)
				{
					fault = (p % 2 == 0) ? FactoryLamp.Fault.Flickering : FactoryLamp.Fault.Dead;
				}
				lamps[order[p]].fault = fault;
			}
		}
		private float Flicker(float t, float seed)
		{
			// Zero or negative time means this lamp's stagger delay hasn't run out yet.
			if (t <= 0f)
			{
				return 0f;
			}
			if (t >= this.flickerSeconds)
			{
				return 1f;
			}
			float progress = t / this.flickerSeconds;
			// The chance of being on grows with progress, and so does brightness. At t 0.9 of 1.8
			// s the progress is 0.5, and a lit moment gives level 0.75.
			if (Mathf.PerlinNoise(seed, t * 14f) < progress)
			{
				return Mathf.Lerp(0.5f, 1f, progress);
			}
			return 0f;
		}
	}
}

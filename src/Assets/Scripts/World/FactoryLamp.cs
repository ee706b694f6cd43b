/*
 * Drives one lamp from a 0–1 level that FactoryLighting sets each frame, and applies the fault
 * given to the lamp. A dead lamp stays dark. A flickering lamp passes its level through a
 * noise-driven failure pattern that also throws sparks. The Light's authored intensity, read once
 * in Awake, is the full-brightness reference that level scales. The spark particle system is built
 * on first use and then reused.
 */
using UnityEngine;

namespace TeddyGame
{
	public sealed class FactoryLamp : MonoBehaviour
	{
		public enum Fault
		{
			None,
			Dead,
			Flickering
		}
		public Light lamp;
		[Tooltip("Glowing tubes and the soft light cone. Shown only while the lamp is lit.")]
		public Renderer[] glow;
		private float fullIntensity;
		/// <summary>
		/// Time.time before which no new spark burst can start. It starts at 0, so the first
		/// failing moment sparks at once.
		/// </summary>
		private float nextSpark;
		[System.NonSerialized]
		public float delay;
		[System.NonSerialized]
		public float seed;
		[System.NonSerialized]
		public Fault fault;
		private ParticleSystem sparks;
		private void Awake()
		{
			this.fullIntensity = this.lamp.intensity;
			// Per-lamp offset into the Perlin noise, so flickering lamps don't fail in step.
			this.seed = Random.value * 100f;
		}
		public void SetLevel(float level)
		{
			if (this.fault == Fault.Dead)
			{
				level = 0f;
			}
			else if (this.fault == Fault.Flickering && level > 0f)
			{
				// Flickering only dims a lamp that would be lit; a level of 0 stays 0.
				level *= this.Failing(Time.time);
			}
			this.lamp.intensity = this.fullIntensity * level;
			// The Light turns off only at zero, but the glow meshes need more than half
			// brightness. A failing dip to 0.04 therefore keeps a faint light while the tubes are
			// hidden.
			this.lamp.enabled = (level > 0f);
			foreach (Renderer renderer in this.glow)
			{
				if (renderer)
				{
					renderer.enabled = (level > 0.5f);
				}
			}
		}
		private float Failing(float t)
		{
			// Slow noise (t × 0.3) picks healthy stretches. Below 0.58 the lamp holds full level
			// and neither flickers nor sparks.
			if (Mathf.PerlinNoise(this.seed, t * 0.3f) < 0.58f)
			{
				return 1f;
			}
			if (t > this.nextSpark)
			{
				this.nextSpark = t + Random.Range(4f, 10f);
				// A burst of 14 to 25 sparks, then a 4–10 s wait before the next one.
				this.Sparks().Emit(Random.Range(14, 26));
			}
			if (Mathf.PerlinNoise(this.seed + 7f, t * 22f) > 0.45f)
			{
				return 1f;
			}
			// Fast noise (t × 22) splits a failing stretch into on and near-off moments. The 0.04
			// leaves a glimmer rather than black.
			return 0.04f;
		}
		private ParticleSystem Sparks()
		{
			if (this.sparks)
			{
				return this.sparks;
			}
			this.sparks = new GameObject("Sparks").AddComponent<ParticleSystem>();
			this.sparks.transform.SetParent(this.lamp.transform, false);
			this.sparks.transform.rotation = Quaternion.LookRotation(Vector3.down);
			this.sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			ParticleSystem.MainModule main = this.sparks.main;
			main.playOnAwake = false;
			main.loop = false;
			main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
			main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
			main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);
			main.gravityModifier = 1.2f;
			main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.5f), new Color(1f, 0.5f, 0.15f));
			main.maxParticles = 60;
			ParticleSystem.EmissionModule emission = this.sparks.emission;
			// With emission at zero and play-on-awake off, particles appear only through the Emit
			// calls in Failing.
			emission.rateOverTime = 0f;
			ParticleSystem.ShapeModule shape = this.sparks.shape;
			shape.shapeType = ParticleSystemShapeType.Cone;
			shape.angle = 50f;
			shape.radius = 0.15f;
			ParticleSystem.ColorOverLifetimeModule colorOverLifetime = this.sparks.colorOverLifetime;
			colorOverLifetime.enabled = true;
			Gradient gradient = new Gradient();
			gradient.SetKeys(new GradientColorKey[]
			{
				new GradientColorKey(Color.white, 0f),
				new GradientColorKey(new Color(1f, 0.4f, 0.1f), 1f)
			}, new GradientAlphaKey[]
			{
				new GradientAlphaKey(1f, 0f),
				new GradientAlphaKey(0f, 1f)
			});
			colorOverLifetime.color = gradient;
			ParticleSystem.CollisionModule collision = this.sparks.collision;
			collision.enabled = true;
			collision.type = ParticleSystemCollisionType.World;
			collision.dampen = 0.5f;
			collision.bounce = 0.3f;
			collision.lifetimeLoss = 0.3f;
			// Sparks bounce off the solid world layer only.
			collision.collidesWith = FactoryWorld.SolidMask;
			ParticleSystemRenderer particleRenderer = this.sparks.GetComponent<ParticleSystemRenderer>();
			particleRenderer.renderMode = ParticleSystemRenderMode.Stretch;
			particleRenderer.lengthScale = 4f;
			particleRenderer.velocityScale = 0.04f;
			particleRenderer.sharedMaterial = Resources.Load<Material>("Spark");
			return this.sparks;
		}
	}
}

/*
 * Swings a room's exit doors and shows the puzzle's state on the sign and bulbs. Step turns both
 * leaves toward open or shut at a fixed rate, following the snapshot's exitOpen flag. LateUpdate
 * sets the sign and bulbs from roomSolved and the puzzle's progress.
 */
using UnityEngine;

namespace TeddyGame
{
	public sealed class RoomExitDoors : MonoBehaviour
	{
		[Tooltip("West and east leaf hinges. Each leaf swings out (away from the room) by openAngle.")]
		public Transform leftHinge;
		[Tooltip("West and east leaf hinges. Each leaf swings out (away from the room) by openAngle.")]
		public Transform rightHinge;
		public Renderer sign;
		public Light signLight;
		public Renderer[] bulbs;
		public Material signLocked;
		public Material signUnlocked;
		public Material bulbOff;
		public Material bulbProgress;
		public Material bulbSolved;
		public float openAngle = 100f;
		public float degreesPerSecond = 160f;
		public Color lockedColor = new Color(1f, 0.1f, 0.05f);
		public Color unlockedColor = new Color(0.2f, 1f, 0.35f);
		private float angle;
		private int round = -1;
		public float Angle
		{
			get
			{
				return this.angle;
			}
		}
		private void Update()
		{
			this.Step(Time.deltaTime);
		}
		public void Step(float dt)
		{
			MatchManager match = MatchManager.Instance;
			if (!match)
			{
				return;
			}
			MatchSnapshot state = match.State;
			if (this.round != state.round)
			{
				this.round = state.round;
				// A new round snaps the doors shut before easing resumes.
				this.angle = 0f;
			}
			// With the defaults, 160°/s covers 100° in 0.625 s.
			this.angle = Mathf.MoveTowards(this.angle, state.exitOpen ? this.openAngle : 0f, this.degreesPerSecond * dt);
			this.leftHinge.localRotation = Quaternion.Euler(0f, -this.angle, 0f);
			// Opposite yaw signs turn the two leaves in mirror image.
			this.rightHinge.localRotation = Quaternion.Euler(0f, this.angle, 0f);
		}
		private void LateUpdate()
		{
			MatchManager match = MatchManager.Instance;
			if (!match)
			{
				return;
			}
			MatchSnapshot state = match.State;
			RoomPuzzle puzzle = match.world.puzzle;
			this.sign.sharedMaterial = (state.roomSolved ? this.signUnlocked : this.signLocked);
			this.signLight.color = (state.roomSolved ? this.unlockedColor : this.lockedColor);
			int progress = puzzle ? puzzle.Progress(state) : 0;
			// With no puzzle the bulbs still show, all off unless the room is solved.
			bool showBulbs = !puzzle || puzzle.ExitBulbs;
			for (int i = 0; i < this.bulbs.Length; i++)
			{
				this.bulbs[i].enabled = showBulbs;
				// When solved, every bulb uses the solved material. Otherwise the first progress
				// bulbs light, so progress 2 of 4 lights two.
				Material material = state.roomSolved ? this.bulbSolved : ((i < progress) ? this.bulbProgress : this.bulbOff);
				// Assigns only on change, so materials aren't rewritten every frame.
				if (this.bulbs[i].sharedMaterial != material)
				{
					this.bulbs[i].sharedMaterial = material;
				}
			}
		}
	}
}

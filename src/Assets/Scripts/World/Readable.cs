/*
 * Base for papers the Human can look at and read. It tests the Human's gaze against its hit area
 * and draws page text taken from the room puzzle. LateUpdate refreshes any in-world clue text
 * whenever the room seed changes. Subclasses override the prompt, paper and drawing.
 */
using UnityEngine;

namespace TeddyGame
{
	public class Readable : MonoBehaviour
	{
		[Tooltip("A trigger over the paper: looking at it within reach lets the Human press E to read it.")]
		public Collider hitArea;
		[Tooltip("This Readable's slot in its RoomPuzzle.readables, or -1 for a start board showing RoomPuzzle.StartText.")]
		public int index;
		[Tooltip("The clue written on the object in the world (rooms only), refreshed from RoomPuzzle.WorldText when the seed changes.")]
		public TextMesh worldText;
		public string promptText = "E — READ";
		private int shownSeed = -1;
		public virtual string Prompt
		{
			get
			{
				return this.promptText;
			}
		}
		public virtual Texture Paper
		{
			get
			{
				return Notes.Settings.notePaper;
			}
		}
		public virtual Vector2 PaperSize
		{
			get
			{
				// Defaults to the paper texture's pixel size.
				return new Vector2(this.Paper.width, this.Paper.height);
			}
		}
		public Vector3 Center
		{
			get
			{
				if (!this.hitArea)
				{
					return base.transform.position;
				}
				return this.hitArea.bounds.center;
			}
		}
		public bool LookedAt(MatchManager match)
		{
			return this.LookedAt(match.State.human, match.settings.interactionRange);
		}
		public bool LookedAt(ActorState actor, float range)
		{
			if (actor.dead || !this.hitArea)
			{
				return false;
			}
			// The gaze starts 1.6 m above the actor's position and points along its pitch and yaw.
			Vector3 eye = actor.position + Vector3.up * 1.6f;
			Vector3 direction = Quaternion.Euler(actor.pitch, actor.yaw, 0f) * Vector3.forward;
			RaycastHit hit;
			// Only this hit area is tested, up to range. The linecast then rejects the hit if
			// solid geometry lies between eye and paper, ignoring triggers.
			if (!this.hitArea.Raycast(new Ray(eye, direction), out hit, range))
			{
				return false;
			}
			return !Physics.Linecast(eye, hit.point, FactoryWorld.SolidMask, QueryTriggerInteraction.Ignore);
		}
		public virtual void DrawOver(Rect page, MatchManager match)
		{
			RoomPuzzle puzzle = match.world.puzzle;
			if (!puzzle)
			{
				return;
			}
			// A negative index marks a start board, which writes the puzzle's start text under its
			// locked hint.
			if (this.index < 0)
			{
				Notes.Write(page, puzzle.LockedHint, puzzle.StartText(match.State));
				return;
			}
			puzzle.DrawRead(page, this, match.State);
		}
		private void LateUpdate()
		{
			if (MatchManager.Instance)
			{
				this.Refresh(MatchManager.Instance.State);
			}
		}
		public void Refresh(MatchSnapshot s)
		{
			if (!this.worldText || s.roomSeed == this.shownSeed)
			{
				return;
			}
			RoomPuzzle puzzle = MatchManager.Instance.world.puzzle;
			if (!puzzle)
			{
				return;
			}
			// The seed is recorded only after a puzzle is found, so the text is retried each frame
			// until one exists.
			this.shownSeed = s.roomSeed;
			Notes.Apply(this.worldText);
			this.worldText.text = this.Text(puzzle, s);
		}
		public string Text(RoomPuzzle puzzle, MatchSnapshot s)
		{
			if (this.index >= 0)
			{
				return puzzle.WorldText(this, s);
			}
			return puzzle.StartText(s);
		}
	}
}

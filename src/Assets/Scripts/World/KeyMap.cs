/*
 * A readable paper map that marks the crate pile hiding this round's key. Each LateUpdate, Sync
 * checks the snapshot. When the key crate or round changes, it re-pins the map at a seeded spot on
 * the board, maps the pile's world x/z onto the drawn room and places the mark mesh there. The
 * same spot is recorded as MarkUV, which DrawOver uses to paint the mark onto the reading view.
 */
using UnityEngine;

namespace TeddyGame
{
	public sealed class KeyMap : Readable
	{
		/// <summary>
		/// The fraction across the mark texture where each label's X sits.
		/// </summary>
		private const float CrossRight = 0.8125f;

		private const float CrossLeft = 0.1875f;
		/// <summary>
		/// Mark size in metres on the paper.
		/// </summary>
		public static readonly Vector2 MarkSize = new Vector2(0.22f, 0.0825f);
		[Tooltip("Paper size in metres.")]
		public Vector2 size;
		[Tooltip("Where the room is drawn on the paper texture, in UV (origin bottom-left).")]
		public Rect drawn;
		[Tooltip("The room's corners in world x/z.")]
		public Vector2 roomMin;
		[Tooltip("The room's corners in world x/z.")]
		public Vector2 roomMax;
		[Tooltip("Where the map's centre may be pinned, in the notice board's local x/y (the map's parent).")]
		public Vector2 spanMin;
		[Tooltip("Where the map's centre may be pinned, in the notice board's local x/y (the map's parent).")]
		public Vector2 spanMax;
		public Renderer mark;
		public Renderer paper;
		[Tooltip("\"key here →\" with the X at the right, and \"← key here\" with the X at the left.")]
		public Material pointRight;
		[Tooltip("\"key here →\" with the X at the right, and \"← key here\" with the X at the left.")]
		public Material pointLeft;
		/// <summary>
		/// Starts at -2 rather than -1, the value meaning no key, so the first Sync always runs.
		/// </summary>
		private int shownKey = -2;
		private int shownRound = -1;
		public Rect MarkUV
		{
			get;
			private set;
		}
		public override string Prompt
		{
			get
			{
				return "E — READ THE MAP";
			}
		}
		public override Texture Paper
		{
			get
			{
				return this.paper.sharedMaterial.mainTexture;
			}
		}
		public override Vector2 PaperSize
		{
			get
			{
				return this.size;
			}
		}
		public override void DrawOver(Rect page, MatchManager match)
		{
			if (!this.mark.enabled)
			{
				return;
			}
			Rect markUV = this.MarkUV;
			// Flips y, because UV starts at the bottom-left while GUI rects start at the top-left.
			GUI.DrawTexture(new Rect(page.x + markUV.x * page.width, page.y + (1f - markUV.yMax) * page.height, markUV.width * page.width, markUV.height * page.height), this.mark.sharedMaterial.mainTexture);
		}
		private void LateUpdate()
		{
			if (MatchManager.Instance)
			{
				this.Sync(MatchManager.Instance);
			}
		}
		public void Sync(MatchManager match)
		{
			MatchSnapshot state = match.State;
			int keyCrate = state.keyCrate;
			if (keyCrate == this.shownKey && state.round == this.shownRound)
			{
				return;
			}
			this.shownKey = keyCrate;
			this.shownRound = state.round;
			// The seed comes from round and key, so every instance pins the map at the same spot
			// within the span and at the same tilt within ±4°.
			System.Random random = new System.Random(state.round * 397 + keyCrate * 31 + 17);
			base.transform.localPosition = new Vector3(Mathf.Lerp(this.spanMin.x, this.spanMax.x, (float)random.NextDouble()), Mathf.Lerp(this.spanMin.y, this.spanMax.y, (float)random.NextDouble()), base.transform.localPosition.z);
			base.transform.localRotation = Quaternion.Euler(0f, 0f, (float)random.NextDouble() * 8f - 4f);
			// Updates physics so look raycasts this frame find the moved hit area.
			Physics.SyncTransforms();
			Interactable[] crates = match.world.crates;
			this.mark.enabled = (keyCrate >= 0 && keyCrate < crates.Length);
			if (!this.mark.enabled)
			{
				return;
			}
			// The map marks the crate's parent, its pile, not the crate itself.
			Vector3 position = crates[keyCrate].transform.parent.position;
			Vector2 uv = new Vector2(this.drawn.x + Mathf.InverseLerp(this.roomMin.x, this.roomMax.x, position.x) * this.drawn.width, this.drawn.y + Mathf.InverseLerp(this.roomMin.y, this.roomMax.y, position.z) * this.drawn.height);
			bool right = uv.x > 0.5f;
			// A key on the right half gets the label with its X at the right, which leaves the
			// text toward the paper's middle.
			this.mark.sharedMaterial = right ? this.pointRight : this.pointLeft;
			float cross = right ? CrossRight : CrossLeft;
			// Shifts the mark so its X lands on the pile. For example, uv.x 0.75 on 0.5 m paper
			// gives 0.125, less 0.3125 × 0.22 = 0.06875, so x ≈ 0.056 m.
			float x = (uv.x - 0.5f) * this.size.x - (cross - 0.5f) * MarkSize.x;
			float y = (uv.y - 0.5f) * this.size.y;
			// The mark's local x is negated while MarkUV uses x unchanged; z offsets the mark 4
			// mm.
			this.mark.transform.localPosition = new Vector3(-x, y, 0.004f);
			this.MarkUV = new Rect(0.5f + x / this.size.x - MarkSize.x / this.size.x / 2f, 0.5f + y / this.size.y - MarkSize.y / this.size.y / 2f, MarkSize.x / this.size.x, MarkSize.y / this.size.y);
		}
	}
}

/*
 * Holds the scene's shared references and layer constants, and keeps the non-player teddy props in
 * step with the match snapshot. The props are gathered once, ordered by position, and their
 * starting pose is recorded. This way a bear's index names the same prop wherever the snapshot is
 * applied. SyncBears restores every prop when a round changes, then places the one swapped bear
 * whenever the snapshot's swap counter changes.
 */
using UnityEngine;

namespace TeddyGame
{
	public sealed class FactoryWorld : MonoBehaviour
	{
		public const int SolidLayer = 8;
		public const int BearLayer = 9;
		public const int HumanLayer = 10;
		public const int MotorLayer = 11;
		/// <summary>
		/// Layer 8 as a mask is 256; FocusMask adds the bear layer, giving 768.
		/// </summary>
		public const int SolidMask = 1 << SolidLayer;
		public const int FocusMask = SolidMask | 1 << BearLayer;
		[Tooltip("Moving these roots moves the whole objective, including its sign and status light.")]
		public Transform generatorRoot;
		[Tooltip("Moving these roots moves the whole objective, including its sign and status light.")]
		public Transform exitRoot;
		[Tooltip("The main body of each objective.")]
		public Transform generator;
		[Tooltip("The main body of each objective.")]
		public Transform exit;
		public Light generatorLight;
		public Light exitLight;
		[Tooltip("The double doors between the Generator Room and the Processing Room.")]
		public Interactable doors;
		[Tooltip("Searchable crates. One random crate hides the exit key each round.")]
		public Interactable[] crates;
		[Tooltip("The hand-drawn map that marks the key's crate pile.")]
		public KeyMap keyMap;
		public TeddyVisual bearPrefab;
		[Header("Room scenes")]
		[Tooltip("This room's puzzle (Scripts/Rooms). Empty in the Factory scene.")]
		public RoomPuzzle puzzle;
		[Tooltip("The room's exit doors (InteractKind.RoomExit). The root faces into the room; the vestibule is behind it.")]
		public Interactable roomExit;
		[Tooltip("Where HumanBot builds its NavMesh. Zero size means the Factory's own bounds.")]
		public Bounds navBounds;
		[Tooltip("Room scenes: interior width (x) and depth (z) in metres, from the room root (origin at the entrance doorway).")]
		public Vector2 roomSize;
		private Readable[] readables;
		private TeddyVisual[] propBears;
		private Pose[] home;
		private int[] homePose;
		private int syncedSwap;
		private int syncedRound = -1;
		public Vector3 generatorPosition
		{
			get
			{
				return this.generatorRoot.position;
			}
		}
		public TeddyVisual[] PropBears
		{
			get
			{
				// Normally filled in Awake; building on demand covers access before Awake has run.
				if (this.propBears == null)
				{
					this.CollectBears();
				}
				return this.propBears;
			}
		}
		public Readable[] Readables
		{
			get
			{
				// Cached on first use, and includes inactive children.
				return this.readables ?? (this.readables = base.GetComponentsInChildren<Readable>(true));
			}
		}
		public Readable ReadableAt(MatchManager match)
		{
			foreach (Readable readable in this.Readables)
			{
				// The first match in child order wins; the result is null when the human looks at
				// none.
				if (readable.LookedAt(match))
				{
					return readable;
				}
			}
			return null;
		}
		public Vector3 exitPosition
		{
			get
			{
				return this.exitRoot.position;
			}
		}
		private void Awake()
		{
			this.CollectBears();
		}
		private void CollectBears()
		{
			// Player bears are left out, so indices count props only.
			this.propBears = System.Array.FindAll(base.GetComponentsInChildren<TeddyVisual>(true), b => !b.isPlayer);
			System.Array.Sort(this.propBears, delegate(TeddyVisual a, TeddyVisual b)
			{
				Vector3 pa = a.transform.position;
				Vector3 pb = b.transform.position;
				// Coordinates are rounded to millimetres before comparing, so differences smaller
				// than that can't reorder bears. Ties fall through x, then z, then y.
				int order = Mathf.RoundToInt(pa.x * 1000f).CompareTo(Mathf.RoundToInt(pb.x * 1000f));
				if (order != 0)
				{
					return order;
				}
				order = Mathf.RoundToInt(pa.z * 1000f).CompareTo(Mathf.RoundToInt(pb.z * 1000f));
				if (order != 0)
				{
					return order;
				}
				return Mathf.RoundToInt(pa.y * 1000f).CompareTo(Mathf.RoundToInt(pb.y * 1000f));
			});
			this.home = new Pose[this.propBears.Length];
			this.homePose = new int[this.propBears.Length];
			for (int i = 0; i < this.propBears.Length; i++)
			{
				Transform bear = this.propBears[i].transform;
				this.home[i] = new Pose(bear.position, bear.rotation);
				this.homePose[i] = this.propBears[i].pose;
			}
		}
		public void SyncBears(MatchSnapshot s)
		{
			TeddyVisual[] bears = PropBears;
			// A new round, including the first call since syncedRound starts at -1, puts every
			// prop back at its home position and pose. It also clears the applied swap counter.
			if (syncedRound != s.round)
			{
				syncedRound = s.round;
				syncedSwap = 0;
				for (int i = 0; i < bears.Length; i++)
				{
					bears[i].transform.SetPositionAndRotation(home[i].position, home[i].rotation);
					bears[i].ApplyPose(homePose[i]);
				}
			}
			if (syncedSwap != s.swapSerial)
			{
				syncedSwap = s.swapSerial;
				// An index outside the prop list is skipped, but its serial still counts as
				// applied.
				if (s.swapBear >= 0 && s.swapBear < bears.Length)
				{
					TeddyVisual bear = bears[s.swapBear];
					bear.transform.SetPositionAndRotation(s.swapBearPosition, Quaternion.Euler(0f, s.swapBearYaw, 0f));
					bear.ApplyPose(s.swapBearPose);
					// Pushes the moved transform to physics, so raycasts in the same frame find
					// the bear where it now stands.
					Physics.SyncTransforms();
				}
			}
		}
		public static Material Mat(string name, Color color)
		{
			// Each call builds a new URP Lit material, found by shader name, with a nearly matte
			// smoothness.
			Material material = new Material(Shader.Find("Universal Render Pipeline/Lit"))
			{
				name = name,
				color = color
			};
			material.SetFloat("_Smoothness", 0.06f);
			return material;
		}
	}
}

/*
 * Marks an object the player can use and, for crates, opens the lid once the match records the
 * crate as searched. Awake stores the lid's rest pose. LateUpdate compares the snapshot's searched
 * bit with the shown state and moves the lid only when they differ.
 */
using UnityEngine;

namespace TeddyGame
{
	public sealed class Interactable : MonoBehaviour
	{
		public InteractKind kind;
		[Tooltip("Crates: this crate's slot in FactoryWorld.crates. Puzzle switches: the switch id the room puzzle uses. Set by the scene builder.")]
		public int index;
		[Tooltip("Crates only: pushed aside once the crate has been searched.")]
		public Transform lid;
		[Tooltip("Where the lid ends up, relative to where it starts.")]
		public Vector3 lidOpenOffset = new Vector3(0.62f, -0.5f, 0f);
		[Tooltip("Where the lid ends up, relative to where it starts.")]
		public Vector3 lidOpenRotation = new Vector3(0f, 0f, 78f);
		private Vector3 lidPosition;
		private Quaternion lidRotation;
		private bool open;
		private void Awake()
		{
			if (this.lid)
			{
				this.lidPosition = this.lid.localPosition;
				this.lidRotation = this.lid.localRotation;
			}
		}
		public bool Searched(MatchSnapshot s)
		{
			// Reads bit index of searchedCrates, so crate indices must stay within 0–31 of the int
			// mask.
			return (s.searchedCrates & 1 << this.index) != 0;
		}
		private void LateUpdate()
		{
			if (this.kind != InteractKind.Crate || !this.lid || !MatchManager.Instance)
			{
				return;
			}
			bool searched = this.Searched(MatchManager.Instance.State);
			if (searched == this.open)
			{
				return;
			}
			this.open = searched;
			// The open pose is the rest pose plus offset and rotation: by default 0.62 m aside,
			// 0.5 m down and turned 78°. Unsearched restores the rest pose exactly.
			this.lid.localPosition = (this.open ? (this.lidPosition + this.lidOpenOffset) : this.lidPosition);
			this.lid.localRotation = (this.open ? (this.lidRotation * Quaternion.Euler(this.lidOpenRotation)) : this.lidRotation);
		}
	}
}

using UnityEngine;

namespace TeddyGame
{
    /// A bear's look: either one baked mesh in its pose, or the jointed body with head and
    /// limbs, set from the pose library.
    public sealed class TeddyVisual : MonoBehaviour
    {
        /// Index into TeddyPoseLibrary. Factory bears are posed in the scene by Teddy/Re-pose Factory Bears.
        [Tooltip("Index into TeddyPoseLibrary. Factory bears are posed in the scene by Teddy/Re-pose Factory Bears.")]
        public int pose = TeddyPoseLibrary.Sit;
        /// Pose root: lifts and tilts the bear so it rests on the ground over its pivot.
        [Tooltip("Pose root: lifts and tilts the bear so it rests on the ground over its pivot.")]
        public Transform model;

        public bool isPlayer;
        [Tooltip("The whole bear as one mesh in its pose: what factory bears draw.")]
        public MeshFilter baked;
        [Tooltip("The body of the jointed bear; the head and limbs are its children. Empty on factory bears.")]
        public Transform jointed;
        [Tooltip("Head, left arm, right arm, left leg, right leg.")]
        public Transform[] joints;
        public BoxCollider hitbox;

        /// True shows the jointed bear, false the baked mesh.
        public bool Live
        {
            get => jointed.gameObject.activeSelf;
            set { jointed.gameObject.SetActive(value); baked.gameObject.SetActive(!value); }
        }

        /// The frame a bear wears right now.
        public static int PoseFor(ActorState a) =>
            !a.dead ? (a.playingDead ? a.pose : TeddyPoseLibrary.Stand) : TeddyPoseLibrary.Instance.dead;

        /// Puts the model, its joints, mesh and hitbox into the given frame.
        public void ApplyPose(int index)
        {
            var lib = TeddyPoseLibrary.Instance;
            pose = Mathf.Clamp(index, 0, lib.Count - 1);
            BearPose p = lib.poses[pose];
            model.SetLocalPositionAndRotation(p.offset, p.tilt);
            for (int i = 0; i < joints.Length; i++) joints[i].localRotation = p.joints[i];
            // The mesh and hitbox are only touched when the pose's mesh changes.
            if (baked.sharedMesh == p.baked) return;
            baked.sharedMesh = p.baked;
            hitbox.center = p.baked.bounds.center;
            hitbox.size = p.baked.bounds.size;
        }

        public int CurrentPose() => pose;
    }
}

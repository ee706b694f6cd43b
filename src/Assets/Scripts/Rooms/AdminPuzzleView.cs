/*
 * Mirrors AdminPuzzle's state in the scene each late frame. On a new seed it gives every note its
 * code or memo material, pose and scale; it then shows the keypad entry, an error for 1.5 s after
 * a wrong code, or the open state.
 */
using UnityEngine;

namespace TeddyGame
{
    // View of AdminPuzzle: puts each note paper in its code or memo pose and shows the keypad entry.
    public sealed class AdminPuzzleView : MonoBehaviour
    {
        [Tooltip("The paper renderer of each note spot, in AdminPuzzle.readables order.")]
        public Renderer[] notes;
        [Tooltip("Per note spot: where a code note sits (beside the CRT, tipped toward the reader) and "
               + "where a memo sits (on the CRT).")]
        public Pose[] codePoses;
        [Tooltip("Per note spot: where a code note sits (beside the CRT, tipped toward the reader) and "
               + "where a memo sits (on the CRT).")]
        public Pose[] memoPoses;
        public TextMesh display;
        public Material yellowNote, whiteMemo;
        /// <summary>
        /// Starting at -1 makes the first LateUpdate refresh the notes and the display.
        /// </summary>
        int shownSeed = -1, shownStep = -1, shownBits = -1, round = -1, serial;
        float errorAt = -99f;
        bool showingError;

        public void LateUpdate()
        {
            MatchSnapshot s = MatchManager.Instance.State;
            // A new round adopts the current event serial, so an event left from the last round
            // does not flash the error.
            if (round != s.round)
            {
                round = s.round;
                serial = s.roomEventSerial;
                errorAt = -99f;
            }
            if (serial != s.roomEventSerial)
            {
                serial = s.roomEventSerial;
                if (s.roomEvent == AdminPuzzle.EvFail) errorAt = s.time;
            }
            if (shownSeed != s.roomSeed)
            {
                shownSeed = s.roomSeed;
                for (int i = 0; i < notes.Length; i++)
                {
                    bool code = AdminPuzzle.IsCode(s.roomSeed, i);
                    notes[i].sharedMaterial = code ? yellowNote : whiteMemo;
                    Pose pose = code ? codePoses[i] : memoPoses[i];
                    // The pose moves the renderer's parent, while the scale goes on the renderer
                    // itself.
                    notes[i].transform.parent.SetPositionAndRotation(pose.position, pose.rotation);
                    notes[i].transform.localScale = code
                        ? new Vector3(0.25f, 0.25f, 1f)
                        : new Vector3(0.24f, 0.32f, 1f);
                }
                // Updates colliders to the moved papers at once, so raycasts in the same frame see
                // them.
                Physics.SyncTransforms();
            }
            bool error = s.time < errorAt + 1.5f;
            // The display text is rebuilt only when the error state or the entry changes.
            if (error != showingError || s.roomStep != shownStep || s.roomBits != shownBits)
            {
                showingError = error;
                shownStep = s.roomStep;
                shownBits = s.roomBits;
                display.text = error ? "E R R" : s.roomSolved ? "O P E N" : AdminPuzzle.Display(s);
            }
        }
    }
}

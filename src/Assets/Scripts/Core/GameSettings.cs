using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// Creates a settings asset from the Create menu under Teddy.
    /// </summary>
    [CreateAssetMenu(menuName = "Teddy/Game Settings")]
    public sealed class GameSettings : ScriptableObject
    {
        [Header("Notes")]
        //Every piece of handwriting in the game uses this one font: the note read views,
        //the instructions page and the clue text written on notes in the world.
        [Tooltip("The one handwriting font: read views, the instructions and clue text written on notes in the world. ArtSource/Notes/notepaper.py and Map/draw_map.py read it too, for the baked paper and key map.")]
        public Font noteFont;
        //Lined notepad paper drawn behind the handwriting.
        [Tooltip("Lined notepad paper (ArtSource/Notes/notepaper.py): notes and clues held up to read, and the instructions.")]
        public Texture2D notePaper;
        [Header("Movement")]
        public float humanWalk = 5;
        public float humanSprint = 7.5f;
        public float teddyWalk = 4.5f;
        public float teddySprint = 6;
        /// <summary>
        /// The instructions print this rounded to whole seconds.
        /// </summary>
        public float staminaSeconds = 5;
        public float staminaRecoverySeconds = 5;
        public float jumpHeight = .7f;
        //The Human's own hop, taller than the Teddy's.
        public float humanJumpHeight = 1;
        public float gravity = 22;
        //Degrees of view per unit of mouse delta, for both players' mice.
        public float mouseSensitivity = 2;
        public float teddyCameraDistance = 2.2f;

        [Header("Teddy")]
        [Tooltip("Off while the Human is being tuned on their own. The Teddy player is hidden and never simulated.")]
        public bool teddyEnabled = true;

        /// <summary>
        /// The instructions use this one count for both the Human and the Teddy.
        /// </summary>
        [Header("Combat")]
        public int lives = 2;
        /// <summary>
        /// The HUD draws capacity minus charges empty dots. The charge count must stay between 0
        /// and this value, or building that string throws.
        /// </summary>
        public int focusCapacity = 3;
        public float focusRecharge = 10;
        public float focusRange = 32;
        public float focusShotInterval = .2f;
        /// <summary>
        /// The instructions show pounceRange to one decimal place and pounceCooldown rounded to
        /// whole seconds.
        /// </summary>
        public float pounceRange = 1.5f, pounceCooldown = 3, pounceDuration = .18f;
        [Tooltip("Seconds between Soul Swaps, and how far away / how far off the Teddy's aim a factory bear can be to swap into.")]
        public float swapCooldown = 15;
        [Tooltip("Seconds between Soul Swaps, and how far away / how far off the Teddy's aim a factory bear can be to swap into.")]
        public float swapRange = 12;
        [Tooltip("Seconds between Soul Swaps, and how far away / how far off the Teddy's aim a factory bear can be to swap into.")]
        public float swapAimAngle = 15;
        public float respawnSeconds = 3;
        public float playDeadExitDelay = .3f;
        [Tooltip("The Teddy's nudge on the double doors: how far ajar (degrees), how long before it falls shut, and how close (m) the Teddy must be.")]
        public float doorCrackAngle = 20, doorCrackSeconds = .9f, doorCrackReach = 1.3f;
        [Header("Objectives")]
        public float generatorSeconds = 3, exitSeconds = 2, interactionRange = 2.3f;
        public float doorSeconds = .6f, searchSeconds = 1.5f;
        //Quality Assurance room: how long each station light stays lit once reached.
        [Tooltip("Quality Assurance room: seconds to reach each lit station. Tune from the human playtest (Docs/Rooms/QA_PLAYTEST.md): 25, raised in 3 s steps up to 34.")]
        public float qaLegSeconds = 25;
    }
}

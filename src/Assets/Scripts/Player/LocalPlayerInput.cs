using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// Samples local keys and mouse each frame into a PlayerCommand that stays pending until
    /// Consume takes it.
    /// </summary>
    public sealed class LocalPlayerInput : MonoBehaviour
    {
        public SessionManager session;
        public MatchManager match;
        public float yaw = 35f;
        public float pitch;
        public bool menuOpen;
        public bool debug;

        [Tooltip("What the Human is holding up to read full screen (GameUI draws it), or null.")]
        public Readable reading;

        PlayerCommand pending;
        bool wasDead;
        int round;

        /// <summary>
        /// Only true while connected, the match is PLAYING and the menu is closed; this also
        /// decides whether the cursor is locked.
        /// </summary>
        public bool CanControl => session.connected && match.State.state == MatchState.PLAYING && !menuOpen;

        /// <summary>
        /// Takes the look from the local role's replicated body and drops any pending presses, so a
        /// stale press doesn't carry into a new round or body.
        /// </summary>
        public void ResetLook()
        {
            var state = session.localRole == Role.Human ? match.State.human : match.State.teddy;
            yaw = state.yaw;
            pitch = state.pitch;
            pending = default;
        }

        void Update()
        {
            if (session.connected && Input.GetKeyDown(KeyCode.Escape))
                menuOpen = !menuOpen;
            // F3 toggles the debug panel.
            if (Input.GetKeyDown(KeyCode.F3))
                debug = !debug;

            // Offline debug: switch between the two characters.
            if (session.offline && match.TeddyEnabled && Input.GetKeyDown(KeyCode.Tab))
            {
                // The look must be reloaded from the other body, or the camera keeps the old
                // character's heading.
                session.localRole = session.localRole == Role.Human ? Role.Teddy : Role.Human;
                ResetLook();
            }
            // Offline: let the bot play the Human.
            if (session.offline && Input.GetKeyDown(KeyCode.B))
                session.watchBot = !session.watchBot;

            var state = session.localRole == Role.Human ? match.State.human : match.State.teddy;

            // Relook after anything that jumps the angle - a new round, or
            // coming alive again.
            if (round != match.State.round || (wasDead && !state.dead))
                ResetLook();
            // Stored after the check, so the reset fires once per round change or revival.
            round = match.State.round;
            wasDead = state.dead;

            // While the bot plays the Human, follow its look and free the cursor.
            if (session.BotPlaysHuman && session.localRole == Role.Human)
            {
                yaw = state.yaw;
                pitch = state.pitch;
                pending = default;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return;
            }

            bool lockCursor = CanControl;
            Cursor.lockState = lockCursor ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !lockCursor;

            // Inspecting a piece of paper: it's held in front of the Human alone.
            if (reading)
            {
                var putDown = !lockCursor || state.dead || session.localRole != Role.Human ||
                                 Input.GetKeyDown(KeyCode.E);
                if (putDown)
                    reading = null;
            }
            else if (lockCursor && session.localRole == Role.Human && Input.GetKeyDown(KeyCode.E))
                reading = ReadableToOpen(match);

            // Dead, paused or reading: don't collect input, but keep the look anchored to the
            // current heading.
            if (!lockCursor || reading)
            {
                // The command still carries the current heading, so the body keeps facing where
                // the camera does.
                pending = default;
                pending.yaw = yaw;
                pending.pitch = pitch;
                return;
            }

            // A player records what they did, not where the world ended up afterwards.
            yaw += Input.GetAxisRaw("Mouse X") * match.settings.mouseSensitivity;
            // Yaw is left unbounded; pitch stays within 80 degrees up or down.
            pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * match.settings.mouseSensitivity, -80f, 80f);
            pending.move = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
            pending.yaw = yaw;
            pending.pitch = pitch;
            pending.sprint = Input.GetKey(KeyCode.LeftShift);
            // One-shot presses are OR'd in, so a press in any frame survives until Consume clears
            // it; held keys are simply overwritten.
            pending.jump |= Input.GetKeyDown(KeyCode.Space);
            pending.interact = Input.GetKey(KeyCode.E);
            pending.playDead |= Input.GetKeyDown(KeyCode.Q);
            pending.soulSwap |= Input.GetKeyDown(KeyCode.R);
            pending.attack |= Input.GetMouseButtonDown(0);
            pending.focus |= Input.GetMouseButtonDown(1);
            pending.flashlight |= Input.GetKeyDown(KeyCode.F);

            // Only digits and backspace count, and a later character replaces an earlier one.
            foreach (var c in Input.inputString)
                if ((c is >= '0' and <= '9') || c == '\b')
                    pending.typed = c;
        }

        // A note opens only when nothing else is being interacted with.
        public static Readable ReadableToOpen(MatchManager match) =>
            match.interaction.Target(match) ? null : match.world.ReadableAt(match);

        /// <summary>
        /// Returns the command as it stood, then clears only the one-shot presses; PlayerCommand is
        /// a struct, so the returned copy is unaffected.
        /// </summary>
        public PlayerCommand Consume()
        {
            var command = pending;
            pending.ClearEdges();
            return command;
        }
    }
}

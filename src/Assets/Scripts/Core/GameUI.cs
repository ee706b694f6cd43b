/*
 * Draws the whole on-screen interface with Unity's immediate-mode GUI: the main menu and
 * how-to-play guide, the lobby, the round-start and end screens, the in-match HUD for whichever
 * role is local, the reading view and the debug panel. Every OnGUI event goes through Draw, which
 * first picks one screen from the session's connection state and the match snapshot's state, then
 * returns. During play it draws later layers over earlier ones: HUD, death overlay, note, pause
 * menu, then debug panel. Most HUD strings are cached behind integer or string keys, so text is
 * only rebuilt when the value it shows changes. Fields such as searched, hadKey, roomEvents and
 * solved keep the previous snapshot's values, so one-off notices fire on transitions.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TeddyGame
{
    public sealed class GameUI : MonoBehaviour
    {
        // When on, every OnGUI call is bracketed so the bytes allocated while drawing
        // and the number of repaints can be read back.
        public static bool measureAllocations;
        /// <summary>
        /// Sum of bytes allocated on the current thread while Draw ran, taken from
        /// GC.GetAllocatedBytesForCurrentThread deltas.
        /// </summary>
        public static long allocatedInGui;
        /// <summary>
        /// Counts only Repaint events. Allocations from Layout and input events are still added to
        /// allocatedInGui.
        /// </summary>
        public static int guiRepaints;

        public const string OfflineOnly = "Rooms are offline-only for now.";

        public MatchManager match;
        public SessionManager session;
        public LocalPlayerInput input;
        public PlayerView view;
        private readonly Minimap minimap = new Minimap();
        private GUIStyle title, heading, centered, body, small, smallRight, button;
        /// <summary>
        /// Exponentially smoothed frame time, used only for the FPS read-out in the debug panel.
        /// </summary>
        private float smoothDelta;
        /// <summary>
        /// Previous-frame copies of the crate bitmask and the room event serial. New bits or a
        /// changed serial trigger a notice.
        /// </summary>
        private int searched, roomEvents;
        private bool hadKey, solved;
        /// <summary>
        /// Transient centre-screen message and the Time.time until which it stays visible.
        /// </summary>
        private string notice;
        private float noticeUntil;
        // How-to-play guide, shown from the menu.
        private bool instructions;
        private int instructionsTab;
        private Vector2 instructionsScroll;
        private static readonly string[] InstructionTabs = { "the Teddy", "the Human" };

        // HUD strings are rebuilt only when the values they render actually change.
        private int headerKey = -1;
        private string headerText;
        private string objectiveKey;
        private string objectiveText;
        /// <summary>
        /// Starts at -1 to force the first build, like the other integer keys below.
        /// </summary>
        private int focusKey = -1;
        private string focusText;
        private int chargeKey = -1;
        private string chargeText;
        private string promptText;
        /// <summary>
        /// The prompt cache key is the target, the readable and several snapshot fields. The text
        /// is rebuilt only when one of them differs from the last call.
        /// </summary>
        private Interactable promptTarget;
        private Readable promptReadable;
        /// <summary>
        /// promptSearched and promptRound start at -1 so they cannot match a real snapshot on first
        /// use.
        /// </summary>
        private int promptStep, promptBits, promptSecond, promptFlags, promptSearched = -1, promptSeed, promptRound = -1;
        private Vector2 promptSize;
        /// <summary>
        /// Shared, reused GUIContent for measuring the prompt, so measuring does not allocate a new
        /// content object.
        /// </summary>
        private static readonly GUIContent promptContent = new GUIContent();
        private int respawnKey = -1;
        private string respawnText;
        private int livesKey = -1;
        private string livesText;
        private int offlineKey = -1;
        private string offlineText;
        private int pounceKey = -1, swapKey = -1;
        private string pounceText, swapText;

        /// <summary>
        /// Moves 5% of the way toward the latest unscaled frame time each frame. The FPS display
        /// stays steady, and pausing or slowing time does not affect it.
        /// </summary>
        void Update() { smoothDelta = Mathf.Lerp(smoothDelta, Time.unscaledDeltaTime, 0.05f); }

        /// <summary>
        /// Online hosting or joining is offered only when the active scene is build index 0.
        /// </summary>
        public static bool OnlineAllowed() => SceneManager.GetActiveScene().buildIndex == 0;

        /// <summary>
        /// Builds the styles lazily on the first GUI call, because GUI.skin can only be read inside
        /// OnGUI.
        /// </summary>
        void Styles()
        {
            // smallRight is assigned last among the label styles, so a non-null value means the
            // label styles have already been created.
            if (smallRight != null) return;
            title = new GUIStyle(GUI.skin.label) { fontSize = 44, fontStyle = FontStyle.Bold, wordWrap = true };
            title.normal.textColor = new Color(0.9f, 0.83f, 0.65f);
            heading = new GUIStyle(title) { fontSize = 25 };
            centered = new GUIStyle(heading) { alignment = TextAnchor.UpperCenter };
            body = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true };
            small = new GUIStyle(body) { fontSize = 13 };
            smallRight = new GUIStyle(small) { alignment = TextAnchor.UpperRight };
            button = new GUIStyle(GUI.skin.button) { fontSize = 18, fixedHeight = 44 };
        }

        void OnGUI()
        {
            // When measuring, the difference in thread-allocated bytes around Draw is added to the
            // total. Example: 1,000,000 bytes before and 1,000,480 after adds 480.
            if (measureAllocations)
            {
                long before = GC.GetAllocatedBytesForCurrentThread();
                Draw();
                allocatedInGui += GC.GetAllocatedBytesForCurrentThread() - before;
                if (Event.current.type == EventType.Repaint) guiRepaints++;
            }
            else Draw();
        }

        /// <summary>
        /// Called once per IMGUI event, so it runs several times per frame (Layout, Repaint,
        /// input). Side effects here happen once per event, not once per frame.
        /// </summary>
        void Draw()
        {
            Styles();
            // Scales a virtual 1280×720 canvas to the real screen. All hard-coded rects below are
            // in these units. On 1920×1080, x and y are both scaled by 1.5.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                new Vector3(Screen.width / 1280f, Screen.height / 720f, 1f));
            MatchSnapshot s = match.State;
            bool human = session.localRole == Role.Human;
            // Not connected means the main menu is shown, whatever the snapshot holds.
            if (!session.connected)
            {
                // Escape closes the guide before anything else sees the key. Use() consumes the
                // event so later controls in this pass ignore it.
                if (instructions && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { instructions = false; Event.current.Use(); }
                // While the guide is open, menu controls are drawn disabled beneath it.
                // GUI.enabled is restored before the guide is drawn so its own controls work.
                GUI.enabled = !instructions;
                Menu();
                GUI.enabled = true;
                if (instructions) Instructions();
                return;
            }
            if (s.state == MatchState.LOBBY)
            {
                Panel(new Rect(340, 170, 600, 390));
                GUILayout.BeginArea(new Rect(375, 200, 530, 330));
                GUILayout.Label("FACTORY SHIFT", title);
                GUILayout.Label("SESSION  /  " + session.sessionCode, heading);
                GUILayout.Label(session.status, body);
                GUILayout.Label("YOU ARE " + (human ? "THE HUMAN" : "THE TEDDY"), body);
                GUILayout.Space(20);
                // Only the host can start, and only once the other player is connected.
                GUI.enabled = session.IsHost && session.otherConnected;
                if (GUILayout.Button("START GAME", button)) session.StartRound();
                GUI.enabled = true;
                if (GUILayout.Button("LEAVE", button)) session.Leave();
                GUILayout.EndArea();
                return;
            }
            if (s.state == MatchState.STARTING)
            {
                // Only the Human is shown the room's hint while the round starts.
                RoomPuzzle puzzle = match.world.puzzle;
                // Unity's object bool test treats a missing or destroyed puzzle as false.
                if (puzzle && human) Center(puzzle.LockedHint, "Read the board ahead of you (E)");
                else Center("LISTEN CAREFULLY", "Entering the factory…");
                return;
            }
            if (s.state == MatchState.HUMAN_WIN || s.state == MatchState.TEDDY_WIN || s.state == MatchState.ROUND_END)
            {
                // Parsed as (Winner == Human) == human, so won is true when the winning role
                // equals the local role. Example: Teddy wins and local is Human gives false ==
                // true, so false and "YOU WERE FOUND".
                bool won = match.Winner == Role.Human == human;
                Panel(new Rect(340, 160, 600, 400));
                GUILayout.BeginArea(new Rect(375, 195, 530, 335));
                GUILayout.Label(s.escaped ? (human ? "YOU ESCAPED" : "HUMAN ESCAPED") :
                                (won ? "YOU SURVIVED" : "YOU WERE FOUND"), title);
                // The heading names the winning role, independent of which role is local.
                GUILayout.Label(match.Winner == Role.Human ? "HUMAN WINS" : "TEDDY WINS", heading);
                GUILayout.Space(22);
                GUI.enabled = session.IsHost;
                if (GUILayout.Button("RESTART ROUND", button)) session.StartRound();
                GUI.enabled = true;
                if (!session.IsHost) GUILayout.Label("Waiting for host to restart", body);
                if (GUILayout.Button("MAIN MENU", button)) session.Leave();
                GUILayout.EndArea();
                return;
            }

            RoomPuzzle room = match.world.puzzle;
            ActorState local = human ? s.human : s.teddy;
            // Top-left HUD panel, drawn behind the header, objective and charge lines.
            Panel(new Rect(22, 20, 310, human ? 154 : 150));
            int lives = human ? s.humanLives : s.teddyLives;
            // Key packs role and lives. Human with 3 lives gives 103, Teddy with 3 gives 3. This
            // stays distinct while lives stay below 100.
            int headerKeyV = (human ? 100 : 0) + lives;
            if (headerKeyV != headerKey) { headerKey = headerKeyV; headerText = (human ? "HUMAN" : "TEDDY") + "   /   " + lives + " LIVES"; }
            GUI.Label(new Rect(40, 32, 280, 30), headerText, heading);
            // Only a locally Human player with the bot playing the Human gets null here. That null
            // is what selects the AI read-out below.
            string objective = !human
                ? (local.playingDead ? "PLAYING DEAD" : "HIDE. WAIT. POUNCE.")
                : (session.BotPlaysHuman ? null :
                    (room != null ? (s.roomSolved ? "EXIT UNLOCKED — GET OUT" : room.LockedHint) :
                    (s.hasKey ? "ESCAPE — KEY IN HAND" : "FIND THE EXIT KEY")));
            // When the AI plays the Human, its own read-out replaces the objective.
            if (objective == null)
            {
                string activity = session.bot.Activity;
                // string.Equals handles a null activity, and the prefixed text is rebuilt only
                // when the activity string changes.
                if (!string.Equals(activity, objectiveKey)) { objectiveKey = activity; objectiveText = "AI: " + activity; }
                objective = objectiveText;
            }
            GUI.Label(new Rect(40, 68, 270, 32), objective,
                (session.BotPlaysHuman && human) ? small : body);
            if (human)
            {
                // Filled circles for available charges and hollow ones for the rest. Capacity 3
                // with 1 charge gives "●○○".
                if (s.charges != focusKey) { focusKey = s.charges; focusText = "FOCUS  " + new string('●', s.charges) + new string('○', match.settings.focusCapacity - s.charges); }
                GUI.Label(new Rect(40, 100, 280, 30), focusText, body);
                // Ceiling makes a 4.2 s wait show as 5s. The label is only shown while charges are
                // below capacity.
                int seconds = Mathf.CeilToInt(s.rechargeAt - s.time);
                if (seconds != chargeKey) { chargeKey = seconds; chargeText = "Next charge in " + seconds + "s"; }
                if (s.charges < match.settings.focusCapacity) GUI.Label(new Rect(40, 132, 270, 24), chargeText, small);
                // Stamina is drawn as a 0..1 fraction. Bar clamps it and scales the fill width.
                Bar(new Rect(23, 180, 210, 5), s.human.stamina, new Color(0.72f, 0.76f, 0.62f));
                // Crosshair near the centre of the 1280×720 canvas.
                GUI.Label(new Rect(631, 347, 20, 26), "+", body);
                Interactable target = match.interaction.Target(match);
                // An interactable target takes precedence. A readable is only looked up when there
                // is no target.
                Readable reading = target ? null : match.world.ReadableAt(match);
                string prompt = Prompt(target, reading, s);
                if (prompt != null)
                {
                    GUI.color = new Color(0, 0, 0, 0.6f);
                    // Dark backing sized from the cached text measurement plus 12 units of padding
                    // each side, centred on x = 640.
                    GUI.DrawTexture(new Rect(640f - promptSize.x / 2 - 12, 496, promptSize.x + 24, 38), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    GUI.Label(new Rect(190, 500, 900, 30), prompt, centered);
                }
                // A bit set now but not in the last frame's mask means a crate was just searched.
                // Example: previous 0b0101, now 0b0111 gives a non-zero result.
                if ((s.searchedCrates & ~searched) != 0)
                {
                    // The key message wins only on the frame the key is first held. Any other new
                    // search reads as empty.
                    notice = s.hasKey && !hadKey ? "YOU FOUND THE EXIT KEY" : "NOTHING HERE";
                    noticeUntil = Time.time + 2;
                }
                // Stored after the comparison so the next frame compares against this one. Moving
                // it earlier would suppress the notice.
                searched = s.searchedCrates;
                hadKey = s.hasKey;
                if (room)
                {
                    // Room puzzle feedback.
                    if (s.roomEventSerial != roomEvents && s.roomEventSerial > 0)
                    {
                        string note = room.Notice(s.roomEvent);
                        if (note != null) { notice = note; noticeUntil = Time.time + 2; }
                    }
                    // Fires once on the unsolved-to-solved transition and overrides any event
                    // notice from the same frame.
                    if (s.roomSolved && !solved) { notice = "EXIT UNLOCKED"; noticeUntil = Time.time + 2.5f; }
                }
                // Updated even when there is no room, so entering a room does not replay an old
                // serial.
                roomEvents = s.roomEventSerial;
                solved = s.roomSolved;
                if (Time.time < noticeUntil) GUI.Label(new Rect(465, 420, 450, 40), notice, heading);
                string banner = room ? room.Banner(s) : null;
                if (banner != null) GUI.Label(new Rect(345, 22, 690, 80), banner, centered);
                if (s.interactionProgress > 0) Bar(new Rect(440, 540, 400, 10), s.interactionProgress, new Color(0.8f, 0.66f, 0.36f));
                // view.hitUntil is compared with Time.time, so the message lasts until that time
                // is reached.
                if (Time.time < view.hitUntil) GUI.Label(new Rect(465, 230, 450, 40), "REAL TEDDY HIT — LIFE REMOVED", heading);
            }
            else
            {
                // Remaining cooldown in tenths, rounded up. 1.23 s gives 13, shown as "1.3s". Zero
                // or below shows READY.
                int pounceTenths = local.attackAt > s.time
                    ? Mathf.CeilToInt((local.attackAt - s.time) * 10) : 0;
                if (pounceTenths != pounceKey)
                {
                    pounceKey = pounceTenths;
                    pounceText = pounceTenths > 0 ? "POUNCE  " + (pounceTenths / 10f).ToString("0.0") + "s" : "POUNCE  READY";
                }
                GUI.Label(new Rect(40, 100, 280, 25), pounceText, small);

                // Soul-swap readiness comes from TeddySoulSwap.Ready, separate from the countdown
                // text below.
                bool ready = TeddySoulSwap.Ready(s);
                int swapTenths = local.swapAt > s.time
                    ? Mathf.CeilToInt((local.swapAt - s.time) * 10) : 0;
                if (swapTenths != swapKey)
                {
                    swapKey = swapTenths;
                    swapText = swapTenths > 0 ? "SOUL SWAP  " + (swapTenths / 10f).ToString("0.0") + "s" : "SOUL SWAP  READY";
                }
                GUI.Label(new Rect(40, 122, 280, 25), swapText, small);
                GUI.Label(new Rect(631, 347, 20, 26), "+", body);
                // The swap prompt takes priority over the door nudge when both apply. A dead Teddy
                // never sees the swap prompt.
                if (ready && !local.dead && TeddySoulSwap.Target(match, input.yaw, input.pitch) >= 0)
                    GUI.Label(new Rect(500, 390, 300, 30), "R — SOUL SWAP INTO THIS BEAR", body);
                else if (TeddyDoors.CanNudge(match))
                    GUI.Label(new Rect(500, 390, 300, 30), "E — NUDGE THE DOOR", body);
            }
            GUI.Label(new Rect(25, 672, 1210, 30), human
                ? "WASD  MOVE     SHIFT  SPRINT     SPACE  JUMP     F  FLASHLIGHT     RMB  FOCUS     E  INTERACT     ESC  MENU"
                : "WASD  MOVE     SHIFT  RUN     SPACE  JUMP     Q  PLAY DEAD     LMB  POUNCE     R  SOUL SWAP     ESC  MENU", small);
            // Two flags packed into 0..3 so the offline hint is rebuilt only when either changes.
            int offlineFlags = (match.TeddyEnabled ? 1 : 0) + (session.watchBot ? 2 : 0);
            if (offlineFlags != offlineKey)
            {
                offlineKey = offlineFlags;
                offlineText = (match.TeddyEnabled ? "OFFLINE  /  TAB SWITCH ROLE" : "OFFLINE  /  TEDDY DISABLED")
                    + "  /  B " + (session.watchBot ? "TAKE OVER HUMAN" : "AI HUMAN");
            }
            // The text is prepared whether or not the session is offline, but drawn only when it
            // is.
            if (session.offline) GUI.Label(new Rect(850, 262, 405, 30), offlineText, smallRight);
            // Drawn before the death overlay, which therefore covers it.
            minimap.Draw(match, local, input.reading);
            if (local.dead)
            {
                float remaining = local.respawnAt - s.time;
                // During the Human's jumpscare the overlay is lighter (0.45 alpha) so the scene
                // shows through. Otherwise it is nearly opaque.
                GUI.color = new Color(0, 0, 0, human && Time.time < view.jumpscareUntil ? 0.45f : 0.97f);
                GUI.DrawTexture(new Rect(0, 0, 1280, 720), Texture2D.whiteTexture);
                GUI.color = Color.white;
                if (human && Time.time < view.jumpscareUntil) Center("IT FOUND YOU", "");
                else
                {
                    // Clamped at 0 so a late respawn never shows a negative count.
                    int shown = Mathf.Max(0, Mathf.CeilToInt(remaining));
                    if (shown != respawnKey) { respawnKey = shown; respawnText = "Respawning in " + shown; }
                    // Singular wording only for exactly one life.
                    if (lives != livesKey) { livesKey = lives; livesText = lives == 1 ? "1 LIFE REMAINING" : lives + " LIVES REMAINING"; }
                    Center(livesText, respawnText);
                }
            }
            // Drawn after the HUD and death overlay, so the note covers them. The pause menu and
            // debug panel draw on top of it.
            if (input.reading) ReadView(input.reading);
            if (input.menuOpen)
            {
                Panel(new Rect(390, 200, 500, 280));
                GUILayout.BeginArea(new Rect(425, 230, 430, 230));
                GUILayout.Label("KEEP LISTENING", heading);
                // Opening this menu does not stop the match, per the label.
                GUILayout.Label("The match continues while this menu is open.", body);
                if (GUILayout.Button("RESUME", button)) input.menuOpen = false;
                if (GUILayout.Button("LEAVE MATCH", button)) session.Leave();
                GUILayout.EndArea();
            }
            if (input.debug) DebugPanel();
        }

        /// <summary>
        /// Returns the interaction prompt, or null when there is neither a target nor a readable.
        /// The HumanInteraction or Readable text is only recomputed and re-measured when a keyed
        /// value changes.
        /// </summary>
        private string Prompt(Interactable target, Readable readable, MatchSnapshot s)
        {
            if (!target && !readable) return null;
            // Whole seconds left on the room timer, rounded up, so the prompt refreshes at most
            // once per second from the timer.
            int second = s.roomTimer > s.time ? Mathf.CeilToInt(s.roomTimer - s.time) : 0;
            // Five snapshot booleans packed into bits 0–4. A change in any one of them forces a
            // rebuild.
            int flags = (s.roomSolved ? 1 : 0) | (s.exitOpen ? 2 : 0) | (s.generator ? 4 : 0) | (s.doorsOpen ? 8 : 0) | (s.hasKey ? 16 : 0);
            if (target != promptTarget || readable != promptReadable || s.roomStep != promptStep || s.roomBits != promptBits ||
                second != promptSecond || flags != promptFlags || s.searchedCrates != promptSearched || s.roomSeed != promptSeed || s.round != promptRound)
            {
                promptTarget = target; promptReadable = readable;
                promptStep = s.roomStep; promptBits = s.roomBits; promptSecond = second; promptFlags = flags;
                promptSearched = s.searchedCrates; promptSeed = s.roomSeed; promptRound = s.round;
                // With a target the text comes from HumanInteraction. Otherwise readable is
                // non-null here because of the early return above.
                promptText = target ? HumanInteraction.Prompt(target, s) : readable.Prompt;
                // Measured here, on a rebuild, not every repaint.
                promptContent.text = promptText;
                // A null prompt gets a zero size.
                promptSize = promptText == null ? default : centered.CalcSize(promptContent);
            }
            return promptText;
        }

        /// <summary>
        /// Draws the main menu. GUI.enabled is saved on entry and restored before the instructions
        /// button, so the guide can be opened while a session action is busy. Everything still
        /// inherits the disabled state while the guide itself is open.
        /// </summary>
        private void Menu()
        {
            bool enabled = GUI.enabled;
            Panel(new Rect(75, 35, 630, 600));
            GUILayout.BeginArea(new Rect(110, 52, 560, 575));
            GUILayout.Label("WHERE’S MY\nTEDDY BEAR?", title);
            GUILayout.Space(16);
            // Room picker, offline and online controls are disabled while the session reports
            // busy.
            GUI.enabled = enabled && !session.busy;
            RoomPicker();
            GUILayout.Label("PLAY OFFLINE", heading);
            GUILayout.BeginHorizontal();
            // The bool passed to Offline is true only for WATCH AI. The Role argument chooses the
            // local side.
            if (GUILayout.Button("HUMAN (SOLO)", button)) session.Offline(Role.Human, false);
            if (GUILayout.Button("TEDDY VS AI", button)) session.Offline(Role.Teddy, false);
            if (GUILayout.Button("WATCH AI", button)) session.Offline(Role.Human, true);
            GUILayout.EndHorizontal();
            GUILayout.Space(14);
            GUILayout.Label("PLAY ONLINE", heading);
            // Outside build index 0 the online fields are replaced by a notice, and enabled is
            // restored on both branches.
            if (!OnlineAllowed())
            {
                GUILayout.Label("Rooms are offline-only for now.\nPick the Factory to host or join a session.", body);
                GUI.enabled = enabled;
                GUILayout.Space(14);
            }
            else
            {
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical();
                GUILayout.Label("SESSION CODE", small);
                // Text fields write straight back into the session, capped at 24 and 80
                // characters.
                session.sessionCode = GUILayout.TextField(session.sessionCode, 24, GUILayout.Height(30));
                GUILayout.EndVertical();
                GUILayout.BeginVertical();
                GUILayout.Label("FUSION APP ID", small);
                session.appId = GUILayout.TextField(session.appId, 80, GUILayout.Height(30));
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("HOST GAME", button)) session.Connect(true);
                if (GUILayout.Button("JOIN GAME", button)) session.Connect(false);
                GUILayout.EndHorizontal();
                GUI.enabled = enabled;
                GUILayout.Space(14);
            }
            GUILayout.BeginHorizontal();
            // Resets the scroll so the guide always opens at the top.
            if (GUILayout.Button("INSTRUCTIONS", button)) { instructions = true; instructionsScroll = Vector2.zero; }
            if (GUILayout.Button("QUIT", button)) Application.Quit();
            GUILayout.EndHorizontal();
            GUILayout.Label(session.status, small);
            GUILayout.EndArea();
            Panel(new Rect(760, 190, 420, 170));
            GUI.Label(new Rect(785, 205, 390, 150),
                "HUMAN\nGet through three rooms.\nSolve each one. Don’t stop moving.\n\nTEDDY\nBlend in. Stay still.\nWait for them to turn away.", body);
        }

        // Full guide shown from the main menu. The Teddy and Human sections are both
        // fully detailed, each from that character's point of view.
        private void Instructions()
        {
            // Setting values are interpolated into the guide text, so the numbers shown follow the
            // current GameSettings.
            GameSettings s = match.settings;
            GUI.color = new Color(0, 0, 0, 0.75f);
            GUI.DrawTexture(new Rect(0, 0, 1280, 720), Texture2D.whiteTexture);
            GUI.color = Color.white;
            Texture2D paper = s.notePaper;
            // The sheet is fitted to the paper texture's aspect ratio within a 1180×690 area
            // starting 15 units from the top.
            Rect sheet = Page(new Vector2(paper.width, paper.height), 1180, 690, 15);
            GUI.DrawTexture(sheet, paper);
            // Text column placement is proportional to the sheet, so it stays inside the paper at
            // any fitted size.
            float left = sheet.x + sheet.width * 0.15f;
            float width = sheet.width * 0.78f;
            GUI.Label(new Rect(left, sheet.y + sheet.height * 0.035f, width, sheet.height * 0.08f), "HOW TO PLAY", Notes.Title);
            // Toolbar index 0 is the Teddy tab and 1 is the Human tab, matching InstructionTabs.
            instructionsTab = GUI.Toolbar(new Rect(left, sheet.y + sheet.height * 0.12f, width, sheet.height * 0.07f), instructionsTab, InstructionTabs, Notes.Tab);
            GUILayout.BeginArea(new Rect(left, sheet.y + sheet.height * 0.21f, width, sheet.height * 0.64f));
            instructionsScroll = GUILayout.BeginScrollView(instructionsScroll);
            if (instructionsTab == 0)
            {
                Section("WHO YOU ARE", "You are one of thousands of identical teddy bears, and the only one that is alive. The Human can’t tell you apart from the rest — until they see you move. Stay still when they look your way, close the distance while they’re busy, and strike when they turn their back.");
                Section("MOVING", "WASD  move     SHIFT  run     SPACE  jump     MOUSE  look\nAny movement the Human sees gives you away. Move between their glances, behind shelves, and through the dark.");
                Section("PLAY DEAD  —  Q", "Flop down in a resting pose exactly like the factory bears around you. Your body freezes, but you can still look around. Press Q again to get up; it takes a moment before you can act. Playing dead hides you, but it doesn’t protect you: a Focus beam that hits you still hurts, so don’t be the bear they’re suspicious of.");
                // The format "0" rounds to whole numbers. The pounce range below uses "0.#" to
                // keep one optional decimal.
                Section("SOUL SWAP  —  R", $"Look at a factory bear up to {s.swapRange:0} m away and press R to leap into it. You wake up in that bear’s body and pose, already playing dead, and the bear is left behind where you stood. Any movement wakes your new body. Cooldown: {s.swapCooldown:0} seconds. Use it to escape a Human who’s watching you, or to jump ahead of them.");
                Section("POUNCE  —  LEFT MOUSE", $"Leap at the Human when they’re within {s.pounceRange:0.#} m to take one of their lives. Cooldown: {s.pounceCooldown:0} seconds. Get close without being seen: a pounce from the shadows is far safer than a chase.");
                Section("DOORS  —  E", "You’re too small to open doors, but standing right beside a closed door you can press E to nudge one leaf a little ajar and slip through before it falls shut.");
                Section("WINNING", $"You have {s.lives} lives; every Focus hit on you costs one. Take all {s.lives} of the Human’s lives before they escape the factory.");
            }
            else
            {
                Section("THE MISSION", "Your shift ended hours ago. The doors are locked, the lights are dead, and one of the thousands of bears in this factory is not a toy. Escape by making it through three rooms. Each run, the factory is put together from three rooms chosen at random — Generator, Processing, Cutting, Sewing, Stuffing, Packaging, Shipping, Admin, Design and Quality Assurance — and every room has its own small puzzle or maze you must solve to open the way forward. All the while, the Teddy is hunting you.");
                Section("THE ROOMS", RoomsText);
                Section("CONTROLS", $"WASD  move     MOUSE  look     SHIFT  sprint (uses stamina; {s.staminaSeconds:0} s at most)     SPACE  jump\nE  interact — hold to start machines, open doors and search crates; tap to read notes\nF  flashlight     RIGHT MOUSE  Focus beam     ESC  menu");
                Section("THE FOCUS BEAM", $"Your only weapon. It holds {s.focusCapacity} charges and one recharges every {s.focusRecharge:0} seconds, with a range of {s.focusRange:0} m. Hit the real Teddy and it loses a life. Hit an ordinary bear and you’ve wasted a charge. Shoot what you saw move, not what you’re afraid of.");
                Section("STAYING ALIVE", $"You have {s.lives} lives. If the Teddy pounces on you, you lose one and respawn moments later. Keep your back to a wall, keep your flashlight on the bears you’ve walked past, and remember which ones were sitting differently a moment ago. Lose all {s.lives} lives and the Teddy wins.");
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // The close button is placed relative to the sheet's bottom-right corner.
            if (GUI.Button(new Rect(sheet.xMax - sheet.width * 0.22f, sheet.yMax - sheet.height * 0.12f, sheet.width * 0.16f, sheet.height * 0.08f), "close", Notes.Tab))
                instructions = false;
        }

        /// <summary>
        /// Fits a page of the given pixel size into maxWidth×maxHeight canvas units. The aspect
        /// factor cancels the unequal x and y scaling from GUI.matrix, so the paper keeps its true
        /// proportions on screen.
        /// </summary>
        private static Rect Page(Vector2 size, float maxWidth, float maxHeight, float top)
        {
            // Ratio of vertical to horizontal canvas scale. It is 1 on any 16:9 screen. On
            // 2560×1080 it is 1.5/2 = 0.75.
            float aspect = Screen.height / 720f / (Screen.width / 1280f);
            float height = maxHeight;
            // Example: paper 1000×1400 on 2560×1080 gives width = min(1180, 690·0.714·0.75) ≈
            // 369.6 units. That is about 739 px wide against 1035 px tall, which keeps the paper's
            // 0.714 ratio.
            float width = Mathf.Min(maxWidth, height * size.x / size.y * aspect);
            // Shrinks the height again when the width hit maxWidth, so both limits hold.
            height = Mathf.Min(height, width * size.y / size.x / aspect);
            // Horizontally centred on the canvas midline, x = 640.
            return new Rect(640 - width / 2f, top, width, height);
        }

        // Dev/test aid on the main menu: step through the scenes in the build.
        private void RoomPicker()
        {
            // A scene not in the build list reports index -1, which hides the picker, as does
            // having fewer than two scenes.
            int count = SceneManager.sceneCountInBuildSettings, current = gameObject.scene.buildIndex;
            if (count < 2 || current < 0) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label("ROOM", heading, GUILayout.Width(90));
            // Wraps around. With 4 scenes at index 0, (0 + 4 − 1) % 4 = 3 selects the last scene.
            if (GUILayout.Button("<", button, GUILayout.Width(50))) Load((current + count - 1) % count);
            GUILayout.Label(SceneName(current), heading, GUILayout.Width(300));
            if (GUILayout.Button(">", button, GUILayout.Width(50))) Load((current + 1) % count);
            GUILayout.EndHorizontal();
        }

        private static string SceneName(int index)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(index)).ToUpperInvariant();
            // Build index 0 always gets a fixed label. Other scenes use their file name,
            // uppercased, with " ROOM" appended.
            return index == 0 ? "FACTORY (2 ROOMS)" : name + " ROOM";
        }

        /// <summary>
        /// LoadScene by index with the default mode replaces the loaded scenes.
        /// </summary>
        private static void Load(int index) { SceneManager.LoadScene(index); }

        /// <summary>
        /// One guide entry: heading, wrapped body and a 10-unit gap, in the note styles.
        /// </summary>
        private static void Section(string heading, string text)
        {
            GUILayout.Label(heading, Notes.Heading);
            GUILayout.Label(text, Notes.Body);
            GUILayout.Space(10);
        }

        public const string RoomsText =
            "GENERATOR ROOM  —  the factory has no power. Find the generator and hold E to start it, then open the double doors into the next room.\n"
            + "PROCESSING ROOM  —  the exit key is in one of dozens of crates. A worker pinned a map somewhere on the big notice board, with an X on the right pile. Read it (E), search the marked crates (hold E), then take the key to the EXIT.\n"
            + "CUTTING ROOM  —  read the pattern sheet on the master cutting table, then tap E on each die press’s selector until its dial shows the right piece. The status board beside the sheet lights green for every press that’s set.\n"
            + "SEWING ROOM  —  the foreman’s whiteboard lists tonight’s stitch order. Find each station by its hanging sign and hold E to start it, in that order. One wrong station trips the whole line.\n"
            + "STUFFING ROOM  —  one hopper is full. Follow its pipe across the ceiling (some pipes cross over each other), open the valve where it comes down, then run the stuffer. A wrong valve blows back.\n"
            + "PACKAGING ROOM  —  the board above SEND names the customer and the dock rota says which dock serves them. Set the three diverter levers so the belt leads there, then hold E on SEND. A wrong dock jams the line for a while.\n"
            + "SHIPPING ROOM  —  the manifest on the dispatch desk lists three parcels by colour and number. Find each on its coloured pallet, carry it to the trailer (no sprinting with your hands full) and load it.\n"
            + "ADMIN ROOM  —  four yellow sticky notes, signed in red, each give one digit of the new door code. Find one in each part of the office and type the code on the keypad by the exit (standing at it, you can type the digits and Backspace on your keyboard).\n"
            + "DESIGN ROOM  —  every table switch also flips the tables north, south, east and west of it. Light all nine drafting tables to release the exit.\n"
            + "QUALITY ASSURANCE ROOM  —  start the test cycle at the console, then reach each lit station and press its PASS button before the timer runs out. The crusher in the north racks is a shortcut: cross only on green.\n"
            + "In every room, once the puzzle is solved the EXIT sign turns green: hold E to open the doors and walk out.";

        /// <summary>
        /// Full-screen black first hides the scene. Then the paper is drawn fitted, and the
        /// readable draws its own content on top inside the sheet rect.
        /// </summary>
        private void ReadView(Readable r)
        {
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0, 0, 1280, 720), Texture2D.whiteTexture);
            GUI.color = Color.white;
            Rect sheet = Page(r.PaperSize, 1100, 650, 18);
            GUI.DrawTexture(sheet, r.Paper);
            r.DrawOver(sheet, match);
            // Placed just below the sheet's right edge so it follows the fitted size.
            GUI.Label(new Rect(sheet.xMax - 200, sheet.yMax + 6, 200, 30), "E — PUT IT BACK", body);
        }

        private void DebugPanel()
        {
            MatchSnapshot s = match.State;
            Panel(new Rect(850, 65, 405, 460));
            GUILayout.BeginArea(new Rect(870, 80, 365, 430));
            GUILayout.Label("DEVELOPMENT / F3", heading);
            // Max(.001) keeps the FPS division finite if smoothDelta is still zero.
            GUILayout.Label($"FPS {1f / Mathf.Max(.001f, smoothDelta):0} | Ping {session.ping:0}ms\nRole {session.localRole} | {s.state}\nLives H {s.humanLives} / T {s.teddyLives}\nFocus {s.charges} | Generator {s.generator} | Key {s.hasKey} (crate {s.keyCrate})\nAI {(session.BotPlaysHuman ? session.bot.Activity : "off")}", body);
            // Commands appear only for the host, and only in debug builds or the editor.
            if (session.IsHost && (Debug.isDebugBuild || Application.isEditor))
            {
                string[] labels = { "Reset round", "Remove Human life", "Remove Teddy life", "Refill Focus", "Activate generator", "Human to spawn", "Teddy to spawn", "Give exit key", "Solve room puzzle" };
                // The button index is passed straight to DebugCommand, so the label order must
                // match the command numbering there.
                for (int i = 0; i < labels.Length; i++) if (GUILayout.Button(labels[i], GUILayout.Height(27))) match.DebugCommand(i);
            }
            else GUILayout.Label("Host-only development commands", small);
            GUILayout.EndArea();
        }

        private void Center(string a, string b) { GUI.Label(new Rect(380, 300, 700, 80), a, title); GUI.Label(new Rect(450, 395, 600, 50), b, body); }
        /// <summary>
        /// Dark translucent backing. GUI.color is reset afterwards so later draws are not tinted.
        /// </summary>
        private static void Panel(Rect r) { GUI.color = new Color(.025f, .035f, .04f, .94f); GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = Color.white; }
        /// <summary>
        /// Draws a dark track, then a fill whose width is the track width times value clamped to
        /// 0..1. Stamina 0.5 on a 210-wide bar fills 105.
        /// </summary>
        private static void Bar(Rect r, float value, Color color)
        {
            GUI.color = new Color(.1f, .12f, .12f); GUI.DrawTexture(r, Texture2D.whiteTexture);
            r.width *= Mathf.Clamp01(value); GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
    }
}

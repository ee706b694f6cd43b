/*
 * Derives the Admin room's door code and note layout from the room seed, and runs the keypad that
 * checks typed digits against it. For(seed) builds and caches a Code. Zone, InZone and IsCode map
 * a flat note index to its zone and spot, and NoteText, DrawRead, the bot and the view all ask
 * IsCode which notes carry the code. The entry lives in the snapshot as roomStep (digits typed)
 * and roomBits (up to four digits packed four bits each); Setup and Use change them, and Display
 * and NextBotGoal read them. FrameChecks and RoomChecks drive the match and report results through
 * GameplaySmoke.Check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace TeddyGame
{
    // The Admin office: a 4-digit door code written on four YELLOW notes, one per zone. Each note
    // names one digit, which position (first..last) it is for, and who wrote it; the last zone has
    // only three spots. The keypad takes the digits; a wrong code buzzes and clears. Only the code
    // notes carry the red signature, and no code note touches a CRT monitor.
    public sealed class AdminPuzzle : RoomPuzzle
    {
        /// <summary>
        /// Key indexes 0-9 are the digit keys themselves; these two extra indexes pick the CLR and
        /// DEL switches, so switches[] is indexed by the same numbers Use receives.
        /// </summary>
        public const int Clear = 10, Back = 11;
        // Room events: a wrong code, the solve, and the plain key click.
        public const int EvFail = 1, EvSolved = 2, EvClick = 5;

        /// <summary>
        /// Note spots per zone, 15 in all, numbered zone by zone: zone 0 holds notes 0-3, zone 1
        /// notes 4-7, zone 2 notes 8-11 and zone 3 notes 12-14. Zone, InZone, IsCode and the
        /// 15-note loops in RoomChecks rely on this layout.
        /// </summary>
        public static readonly int[] ZoneSize = { 4, 4, 4, 3 };
        /// <summary>
        /// Indexed by code position 0-3, giving the word a note prints for the digit it reveals.
        /// </summary>
        static readonly string[] Positions = { "FIRST", "SECOND", "THIRD", "LAST" };
        /// <summary>
        /// Indexed by zone, so each zone's code note carries its own writer's name.
        /// </summary>
        static readonly string[] Names = { "Pam", "Gary", "Doris", "Lou" };
        /// <summary>
        /// Filler for the non-code notes; NoteText picks one by (note + seed) modulo the length, so
        /// adding or removing entries changes which memo each note shows.
        /// </summary>
        static readonly string[] Memos =
        {
            "OVERTIME this weekend is\nNOT optional.\n- Management",
            "Who took my stapler?\nThis is the THIRD time.",
            "Has anyone seen\nMr. Snuggles?\nHe was on my desk.",
            "Coffee machine broken\nAGAIN. Do not kick it.",
            "Reminder: fire drill\nThursday. Leave the\nbears where they are.",
            "Payroll forms due\nFRIDAY.\nNo exceptions.",
            "Lost: one glove (left),\none bear (brown).",
            "Quarterly returns:\n412 bears.\nAll of them staring.",
            "Please stop feeding\nthe bears.\nThey don't eat.",
            "Night shift: do NOT\nturn the lights off\nin the archive.",
            "Microwave is for food\nONLY.",
            "Meeting moved to\n3 pm. Again.",
        };

        /// <summary>
        /// Opening rich-text colour tag; NoteText closes it with &lt;/color&gt; after the writer's
        /// name, and the A12 check in RoomChecks looks for this exact string to tell signed notes
        /// apart.
        /// </summary>
        public const string Signature = "<color=#C01010>";
        /// <summary>
        /// XORed into the seed before it feeds SeedRng, so For's draws start from a seed other than
        /// the room seed itself.
        /// </summary>
        const int Salt = 0xad1;

        /// <summary>
        /// One-entry cache: For runs on every IsCode and NoteText call, so repeated lookups for one
        /// seed return the stored Code instead of redrawing. cached.digits stays null until the
        /// first build, which is how For tells an empty cache from a seed of 0.
        /// </summary>
        static int cachedSeed;
        static Code cached;

        /// <summary>
        /// Everything the room derives from one seed. Copies of the struct share the cached arrays,
        /// so writing into them would change every later lookup for that seed.
        /// </summary>
        public struct Code
        {
            public int[] digits; // the full door code, positions 0-3
            public int[] zonePos; // per zone, the position its digit occupies
            public int[] spot; // per zone, which of its spots holds the code note
        }

        public override string LockedHint =>
            "ENTER THE DOOR CODE";

        public static Code For(int seed)
        {
            if (cached.digits != null && cachedSeed == seed) return cached;
            // The draw order (first digit, three more digits, the permutation, then the four
            // spots) fixes what each seed yields; reordering these calls changes every seed's
            // code.
            var rng = new SeedRng(seed ^ Salt);
            var code = new Code { digits = new int[4], spot = new int[4] };
            // The +1 keeps the leading digit off 0, which the A2 check in RoomChecks asserts over
            // 50 seeds.
            code.digits[0] = 1 + rng.Range(9);
            for (int p = 1; p < 4; p++) code.digits[p] = rng.Range(10);
            // A permutation gives each zone a distinct position, so the four code notes cover
            // positions 0-3 once each; for example zonePos {2,0,3,1} means zone 0's note gives the
            // third digit.
            code.zonePos = rng.Permutation(4);
            // One spot per zone, drawn within that zone's own size, so zone 3 picks from three
            // spots.
            for (int z = 0; z < 4; z++)
                code.spot[z] = rng.Range(ZoneSize[z]);
            cachedSeed = seed;
            cached = code;
            return code;
        }

        /// <summary>
        /// Maps a flat note index to its zone by subtracting zone sizes in turn: note 9 drops to 5
        /// after zone 0, then to 1 after zone 1, and stops with z = 2.
        /// </summary>
        public static int Zone(int note)
        {
            int z = 0;
            while (note >= ZoneSize[z])
            {
                note -= ZoneSize[z];
                z++;
            }
            return z;
        }

        /// <summary>
        /// Same walk as Zone but returns what is left, the index within the zone: note 9 gives 1
        /// and note 12 gives 0.
        /// </summary>
        static int InZone(int note)
        {
            int z = 0;
            while (note >= ZoneSize[z])
            {
                note -= ZoneSize[z];
                z++;
            }
            return note;
        }

        /// <summary>
        /// A note is the code note when its place in its zone matches that zone's drawn spot, so
        /// each zone has one code note and every seed yields exactly four.
        /// </summary>
        public static bool IsCode(int seed, int note) =>
            For(seed).spot[Zone(note)] == InZone(note);

        public static string NoteText(int seed, int note)
        {
            Code code = For(seed);
            int z = Zone(note);
            // The cast to uint keeps the modulo non-negative when note + seed wraps past
            // int.MaxValue, as with the int.MaxValue - 3 seed in RoomChecks. Example: note 3 with
            // seed 10 gives 13 % 12 = 1, the stapler memo.
            if (!IsCode(seed, note)) return Memos[(int)((uint)(note + seed) % Memos.Length)];
            // The zone decides which code position the note reveals; the digit comes from that
            // position and the name from the zone.
            int p = code.zonePos[z];
            return string.Format(
                "Door code got\nchanged AGAIN.\nThe {0}\nnumber is {1}.\n{2}- {3} !</color>",
                Positions[p], code.digits[p], Signature, Names[z]);
        }

        /// <summary>
        /// Coroutine check of how the open-floor code notes (index 8 and up) photograph from 5 m.
        /// It walks seeds upward from the current roomSeed, at most 200 of them, and tests each
        /// note once, the first time a seed makes it a code note; a note never reached counts as a
        /// fail.
        /// </summary>
        public override IEnumerator FrameChecks(MatchManager m)
        {
            bool all = true;
            var view = FindFirstObjectByType<PlayerView>();
            var done = new bool[readables.Length];
            for (int seed = m.State.roomSeed, tries = 0; tries < 200; seed++, tries++)
            {
                bool found = false;
                // Seeds that put no untested note in code pose are skipped, so each chosen seed
                // adds at least one note.
                for (int n = 8; n < readables.Length; n++) found |= !done[n] && IsCode(seed, n);
                if (!found) continue;
                m.State.roomSeed = seed;
                // Setup clears the entry, and the two yielded frames give the view's LateUpdate
                // time to move the papers into their code poses before anything renders.
                Setup(m.State);
                GameplaySmoke.SyncViews(m.world);
                yield return null;
                yield return null;
                for (int n = 8; n < readables.Length; n++)
                {
                    if (done[n] || !IsCode(seed, n)) continue;
                    done[n] = true;
                    var note = readables[n];
                    var area = note.hitArea.transform;
                    // Camera spot: 5 m out along the note's facing flattened onto the ground, at a
                    // height of 1.6 m whatever the note's own height.
                    Vector3 spot = note.Center
                        + new Vector3(note.transform.forward.x, 0f, note.transform.forward.z).normalized * 5f
                        + Vector3.up * (1.6f - note.Center.y);
                    // If something solid lies on that line, the camera is pulled back to 0.3 m in
                    // front of the hit; the line starts 0.2 m out from the note's centre.
                    if (Physics.Linecast(note.Center
                            + new Vector3(note.transform.forward.x, 0f, note.transform.forward.z).normalized * 0.2f,
                            spot, out RaycastHit wall, FactoryWorld.SolidMask, QueryTriggerInteraction.Ignore))
                        spot = wall.point - new Vector3(note.transform.forward.x, 0f, note.transform.forward.z)
                            .normalized * 0.3f;
                    var look = Quaternion.LookRotation(note.Center - spot);
                    var cameraObject = new GameObject("Note camera");
                    var camera = cameraObject.AddComponent<Camera>();
                    camera.fieldOfView = 40f;
                    camera.nearClipPlane = 0.05f;
                    cameraObject.transform.SetPositionAndRotation(spot, look);
                    camera.GetUniversalAdditionalCameraData().renderPostProcessing = true;
                    // The game's own flashlight, as held at the spot.
                    var lamp = new GameObject("Note torch").AddComponent<Light>();
                    lamp.type = LightType.Spot;
                    lamp.range = 28f;
                    lamp.spotAngle = 60f;
                    lamp.innerSpotAngle = 22f;
                    lamp.color = view.flashlight.color;
                    // Brightness follows PlayerView's flashlight level for this spot and aim.
                    lamp.intensity = view.FlashlightIntensity * view.FlashlightLevel(spot, look);
                    // The offset is applied in the camera's own axes: 0.12 m right, 0.05 m down
                    // and flashlightPullback behind the camera.
                    lamp.transform.SetPositionAndRotation(spot + look * new Vector3(
                        0.12f, -0.05f, -view.flashlightPullback), look);
                    var target = new RenderTexture(256, 256, 24);
                    camera.targetTexture = target;
                    camera.Render();
                    // ReadPixels reads from the active render texture, so the target is made
                    // active for the copy and reset to null afterwards.
                    RenderTexture.active = target;
                    var shot = new Texture2D(256, 256, TextureFormat.RGB24, false);
                    shot.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
                    shot.Apply();
                    RenderTexture.active = null;
                    // Each checked note leaves a PNG under Logs/RoomGlare named by note index.
                    System.IO.Directory.CreateDirectory("Logs/RoomGlare");
                    System.IO.File.WriteAllBytes($"Logs/RoomGlare/Admin_note_{n}_5m.png", shot.EncodeToPNG());
                    // The hit area's screen rectangle, shrunk by a pixel; a 20-pixel ring around it
                    // is the backdrop.
                    float left = 1, bottom = 1, right = 0f, top = 0f;
                    // Corners of the hit area's unit quad; left and bottom start at 1 and right
                    // and top at 0 so the corners set the bounds by min and max.
                    foreach (var corner in new[]
                    {
                        new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f), new Vector3(-0.5f, 0.5f),
                        new Vector3(0.5f, 0.5f)
                    })
                    {
                        var p = camera.WorldToViewportPoint(area.TransformPoint(corner));
                        left = Mathf.Min(left, p.x);
                        right = Mathf.Max(right, p.x);
                        bottom = Mathf.Min(bottom, p.y);
                        top = Mathf.Max(top, p.y);
                    }
                    // Viewport bounds become pixels on the 256-pixel image, shrunk one pixel per
                    // side; for example left 0.40 gives 102 + 1 = 103.
                    int x0 = (int)(left * 256) + 1, x1 = (int)(right * 256) - 1;
                    int y0 = (int)(bottom * 256) + 1, y1 = (int)(top * 256) - 1;
                    float hue = 0f, sat = 0f, val = 0f, rHue = 0f, rVal = 0f;
                    int inside = 0, ring = 0;
                    // The scan window is clamped to the image, so a note near an edge gets a
                    // thinner ring.
                    for (int y = Mathf.Max(0, y0 - 20); y <= Mathf.Min(255, y1 + 20); y++)
                        for (int x = Mathf.Max(0, x0 - 20); x <= Mathf.Min(255, x1 + 20); x++)
                        {
                            Color.RGBToHSV(shot.GetPixel(x, y), out float pixelHue, out float pixelSat,
                                out float pixelVal);
                            // Pixels inside the shrunk rectangle sum toward the note's colour; the
                            // rest of the window sums toward the backdrop's.
                            if (x >= x0 && x <= x1 && y >= y0 && y <= y1)
                            {
                                hue += pixelHue;
                                sat += pixelSat;
                                val += pixelVal;
                                inside++;
                            }
                            else
                            {
                                rHue += pixelHue;
                                rVal += pixelVal;
                                ring++;
                            }
                        }
                    camera.targetTexture = null;
                    target.Release();
                    Destroy(cameraObject);
                    Destroy(lamp.gameObject);
                    Destroy(shot);
                    // RGBToHSV gives hue in 0-1, so the averages are scaled to degrees; Max(1,
                    // count) avoids dividing by zero when no pixel falls inside or in the ring.
                    hue = hue / Mathf.Max(1, inside) * 360f;
                    sat /= Mathf.Max(1, inside);
                    val /= Mathf.Max(1, inside);
                    rHue = rHue / Mathf.Max(1, ring) * 360f;
                    rVal /= Mathf.Max(1, ring);
                    // Saturated yellow, set apart from its backdrop by hue or by value.
                    bool visible = inside > 4 && sat >= 0.5f && hue >= 40f && hue <= 60f
                        && (Mathf.Abs(Mathf.DeltaAngle(hue, rHue)) >= 15f || Mathf.Abs(val - rVal) >= 0.25f);
                    Debug.Log($"A11 note {n + 1} from {Vector3.Distance(spot, note.Center):0.0} m: hue {hue:0}"
                        + $" sat {sat:0.00} value {val:0.00}, ring hue {rHue:0} value {rVal:0.00}"
                        + $" ({inside} px) -> {(visible ? "ok" : "FAIL")}");
                    // One failing note fails the whole check.
                    all &= visible;
                }
            }
            // Notes never made a code note within the 200 seeds also fail.
            for (int n = 8; n < readables.Length; n++) all &= done[n];
            GameplaySmoke.Check(all, "A11 every open-floor code note (all seeds) reads as saturated"
                + " yellow against its backdrop from 5 m in the flashlight");
        }

        /// <summary>
        /// Digit i sits in bits 4i to 4i+3 of roomBits: after typing 3 then 7, roomBits = 3 | 7
        /// &lt;&lt; 4 = 115, and Typed(s, 1) = 7.
        /// </summary>
        public static int Typed(MatchSnapshot s, int i) => (s.roomBits >> (4 * i)) & 15;

        /// <summary>
        /// Shows the typed digits and underscores for the rest, spaced apart: step 2 with 3 and 7
        /// typed gives 3 7 _ _.
        /// </summary>
        public static string Display(MatchSnapshot s)
        {
            string text = "";
            for (int i = 0; i < 4; i++)
                text += (i < s.roomStep ? Typed(s, i).ToString() : "_") + (i < 3 ? " " : "");
            return text;
        }

        /// <summary>
        /// A new room starts with an empty entry.
        /// </summary>
        public override void Setup(MatchSnapshot s)
        {
            s.roomStep = 0;
            s.roomBits = 0;
        }

        /// <summary>
        /// Indexes 0-9 are digit keys, so the default arm prints the index itself as the key's
        /// label.
        /// </summary>
        public override string Prompt(int index, MatchSnapshot s) => index switch
        {
            Clear => "TAP E — CLEAR",
            Back => "TAP E (OR BACKSPACE) — DELETE",
            _ => "TAP E — KEY " + index + "  (OR TYPE THE CODE)",
        };

        public override float Seconds(int index) => 0.2f;

        public override void Use(MatchManager m, int index)
        {
            MatchSnapshot s = m.State;
            // CLR empties the entry at any step and still plays the click.
            if (index == Clear)
            {
                s.roomStep = 0;
                s.roomBits = 0;
                Event(s, EvClick);
                return;
            }
            if (index == Back)
            {
                // DEL on an empty entry only clicks; otherwise it steps back and zeroes that
                // slot's four bits.
                if (s.roomStep > 0)
                {
                    s.roomStep--;
                    s.roomBits &= ~(15 << (4 * s.roomStep));
                }
                Event(s, EvClick);
                return;
            }
            // Setup, CLR, DEL and a wrong code each zero the bits they give up, which keeps the
            // slot at roomStep empty for this OR; a digit index 0-9 fits in the four bits.
            s.roomBits |= index << (4 * s.roomStep);
            s.roomStep++;
            if (s.roomStep < 4)
            {
                Event(s, EvClick);
                return;
            }
            // On the fourth digit the whole entry is compared with the seed's code; a match
            // latches roomSolved and a miss resets to an empty entry, so an unsolved room has
            // roomStep back in 0-3.
            int[] code = For(s.roomSeed).digits;
            bool right = true;
            for (int i = 0; i < 4; i++) right &= Typed(s, i) == code[i];
            if (right)
            {
                s.roomSolved = true;
                Event(s, EvSolved);
            }
            else
            {
                s.roomStep = 0;
                s.roomBits = 0;
                Event(s, EvFail);
            }
        }

        // Typing is part of using the keypad: within reach of the pad, 0-9 takes the digit
        // (Backspace deletes).
        public override void FilterHumanCommand(MatchManager m, ref PlayerCommand c)
        {
            // A typed character reaches Use only while the room is unsolved, the human is alive
            // and within ground range of the keypad; the player's facing does not matter.
            if (c.typed == '\0' || m.State.roomSolved || m.State.human.dead
                || !AtKeypad(m.State.human.position, m.settings)) return;
            // Backspace maps to DEL; '0' to '9' map to key indexes 0-9 by subtracting '0'.
            Use(m, c.typed == '\b' ? Back : c.typed - '0');
        }

        public bool AtKeypad(Vector3 at, GameSettings cfg)
        {
            // The 5 key's switch gives the keypad's position; height is dropped so only ground
            // distance counts, and a player 1.4 m in front passes when interactionRange is at
            // least 1.4.
            Vector3 flat = switches[5].transform.position - at;
            flat.y = 0f;
            return flat.magnitude <= cfg.interactionRange;
        }

        /// <summary>
        /// Returns text only for a wrong code and null for every other event.
        /// </summary>
        public override string Notice(int roomEvent) => roomEvent == EvFail ? "WRONG CODE" : null;

        public override string ClickSound => "key";

        public override string WorldText(Readable r, MatchSnapshot s) => NoteText(s.roomSeed, r.index);

        public override string StartText(MatchSnapshot s) =>
            "Four YELLOW sticky notes each\ngive one digit of the door code.\nFind them around the office,\nthen type the code on the\nkeypad by the exit.";

        /// <summary>
        /// Code notes get a translucent yellow page behind the text and no heading, while memos get
        /// the MEMO heading; GUI.color goes back to white so later GUI drawing is untinted.
        /// </summary>
        public override void DrawRead(Rect page, Readable r, MatchSnapshot s)
        {
            if (IsCode(s.roomSeed, r.index))
            {
                GUI.color = new Color(1f, 0.9f, 0.25f, 0.55f);
                GUI.DrawTexture(page, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            Write(page, IsCode(s.roomSeed, r.index) ? "" : "MEMO", NoteText(s.roomSeed, r.index));
        }

        /// <summary>
        /// Bot plan: first read the unread code note nearest the human, then key in the code,
        /// clearing first if any typed digit is wrong.
        /// </summary>
        public override BotGoal NextBotGoal(MatchManager m, BotMemory memory)
        {
            MatchSnapshot s = m.State;
            Readable best = null;
            float bestSqr = float.MaxValue;
            foreach (Readable r in readables)
            {
                if (!IsCode(s.roomSeed, r.index) || memory.read.Contains(r)) continue;
                // Distance is measured from the human's position; squared lengths are compared,
                // which keeps the same order without a square root.
                float sqr = (r.transform.position - s.human.position).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = r;
                }
            }
            if (best) return BotGoal.Read(best);
            int[] code = For(s.roomSeed).digits;
            // Any wrong digit so far means CLR; otherwise the next key is the code digit at
            // roomStep, whose switch index equals the digit.
            for (int i = 0; i < s.roomStep; i++)
                if (Typed(s, i) != code[i]) return BotGoal.Use(switches[Clear]);
            return BotGoal.Use(switches[code[s.roomStep]]);
        }

        /// <summary>
        /// Summary line for a seed: the code, then each zone's spot, for example 4071 notes
        /// 2,0,3,1.
        /// </summary>
        public override string Describe(int seed)
        {
            Code code = For(seed);
            return string.Format("{0}{1}{2}{3} notes {4},{5},{6},{7}",
                code.digits[0], code.digits[1], code.digits[2], code.digits[3],
                code.spot[0], code.spot[1], code.spot[2], code.spot[3]);
        }

        public override void RoomChecks(MatchManager m)
        {
            // Types one key on the keyboard, facing away from the keypad.
            void Type(char key)
            {
                PlayerCommand c = GameplaySmoke.Idle(m.State.human);
                // Turning 180 degrees shows typing works without the keypad in view.
                c.yaw += 180f;
                c.typed = key;
                m.Tick(c, GameplaySmoke.Idle(m.State.teddy), 0.02f);
            }

            bool tiles = true, leading = true;
            // Over 50 seeds spaced by 7121: four code notes, one per zone, whose positions cover
            // 0-3, and a first digit that is not 0.
            for (int k = 1; k <= 50; k++)
            {
                int seed = k * 7121;
                Code code = For(seed);
                int count = 0;
                var perZone = new int[4];
                var covered = new bool[4];
                for (int n = 0; n < 15; n++)
                {
                    if (!IsCode(seed, n)) continue;
                    count++;
                    perZone[Zone(n)]++;
                }
                foreach (int p in code.zonePos) covered[p] = true;
                tiles &= count == 4 && Array.TrueForAll(perZone, z => z == 1) && Array.TrueForAll(covered, x => x);
                leading &= code.digits[0] != 0;
            }
            GameplaySmoke.Check(tiles, "A1 exactly four code notes, one per zone, giving positions 0-3 once each (50 seeds)");
            GameplaySmoke.Check(leading, "A2 the code never starts with 0");

            var view = FindFirstObjectByType<AdminPuzzleView>();
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            int[] digits = For(m.State.roomSeed).digits;
            bool shown = true;
            // One more than the last digit, wrapped at 10, never equals it, so three right digits
            // plus this one make a wrong code.
            int wrong = (digits[3] + 1) % 10;
            // Each of the first three digits must raise roomStep by one and match the view's
            // display after its LateUpdate.
            foreach (int d in new[] { digits[0], digits[1], digits[2] })
            {
                int before = m.State.roomStep;
                GameplaySmoke.Tap(m, switches[d]);
                view.LateUpdate();
                shown &= m.State.roomStep == before + 1 && view.display.text == Display(m.State);
            }
            GameplaySmoke.Check(shown, "A6/A9 each key tap adds exactly one digit, and the display shows the typed digits");
            GameplaySmoke.Tap(m, switches[wrong]);
            GameplaySmoke.Check(m.State.roomStep == 0 && m.State.roomEvent == EvFail && !m.State.roomSolved,
                "A3 a wrong 4-digit code buzzes and clears the entry");
            GameplaySmoke.Tap(m, switches[digits[0]]);
            GameplaySmoke.Tap(m, switches[digits[1]]);
            GameplaySmoke.Tap(m, switches[Clear]);
            GameplaySmoke.Check(m.State.roomStep == 0 && m.State.roomBits == 0, "A4 CLR clears the entry");
            foreach (int d in digits) GameplaySmoke.Tap(m, switches[d]);
            GameplaySmoke.Check(m.State.roomSolved, "A5 the right code solves the room");

            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            digits = For(m.State.roomSeed).digits;
            Transform pad = switches[5].transform;
            GameplaySmoke.Place(m, Role.Human,
                new Vector3(pad.position.x, 0.05f, pad.position.z) + GameplaySmoke.Flat(pad.forward) * 1.4f);
            // Two digits then three backspaces: two remove the digits and the third meets an empty
            // entry, which must stay empty.
            Type((char)('0' + wrong));
            Type((char)('0' + digits[0]));
            Type('\b');
            Type('\b');
            Type('\b');
            bool erased = m.State.roomStep == 0 && m.State.roomBits == 0;
            Type((char)('0' + digits[0]));
            Type((char)('0' + digits[1]));
            Type('\b');
            view.LateUpdate();
            erased &= m.State.roomStep == 1 && Typed(m.State, 0) == digits[0] && view.display.text == Display(m.State);
            // A wrong digit then DEL must leave only the first digit, so roomBits equals digits[0]
            // on its own.
            GameplaySmoke.Tap(m, switches[wrong]);
            GameplaySmoke.Tap(m, switches[Back]);
            GameplaySmoke.Check(erased & (m.State.roomStep == 1 && m.State.roomBits == digits[0]),
                "A13 Backspace and the DEL key remove only the last digit (and do nothing on an empty entry)");
            Type((char)('0' + digits[1]));
            Type((char)('0' + digits[2]));
            Type((char)('0' + digits[3]));
            GameplaySmoke.Check(m.State.roomSolved,
                "A14 typing the code on the keyboard at the keypad, facing away from it, solves the room");

            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            // One metre past interactionRange in front of the pad, so the typed key must be
            // ignored.
            GameplaySmoke.Place(m, Role.Human, new Vector3(pad.position.x, 0.05f, pad.position.z)
                + GameplaySmoke.Flat(pad.forward) * (m.settings.interactionRange + 1f));
            Type('1');
            GameplaySmoke.Check(m.State.roomStep == 0, "A14 typing out of reach of the keypad does nothing");

            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            bool hidden = true;
            // Notes 0-7 pair up by k ^ 1 (0 with 1, 2 with 3 and so on), and each note must not
            // count as looked at from its neighbour's reading point.
            for (int k = 0; k < 8; k++)
            {
                Readable note = readables[k];
                Vector3 from = HumanBot.ReadPoint(readables[k ^ 1].transform);
                Vector3 aim = GameplaySmoke.Aim(from + Vector3.up * 1.6f, note.Center);
                hidden &= !note.LookedAt(new ActorState { position = from, yaw = aim.y, pitch = aim.x },
                    m.settings.interactionRange);
            }
            GameplaySmoke.Check(hidden, "A7 no cubicle note can be read from the neighbouring cubicle");

            Interactable key = switches[5];
            Readable moved = readables[0];
            Vector3 oldPosition = moved.transform.position;
            Quaternion oldRotation = moved.transform.rotation;
            // Note 0 is moved 5 cm behind key 5 to see that aiming at the key opens no read view;
            // its pose is restored and colliders resynced afterwards.
            moved.transform.SetPositionAndRotation(key.transform.position - key.transform.forward * 0.05f,
                key.transform.rotation);
            Physics.SyncTransforms();
            GameplaySmoke.Place(m, Role.Human, new Vector3(key.transform.position.x, 0.05f, key.transform.position.z)
                + GameplaySmoke.Flat(key.transform.forward) * 1.4f);
            bool noRead = GameplaySmoke.Look(m, GameplaySmoke.Aim(m.State.human.position + Vector3.up * 1.6f,
                    key.GetComponentInChildren<Collider>().bounds.center)) == key
                && LocalPlayerInput.ReadableToOpen(m) == null;
            moved.transform.SetPositionAndRotation(oldPosition, oldRotation);
            Physics.SyncTransforms();
            GameplaySmoke.Check(noRead, "A8 E on a keypad key never opens a read view, even with a note right behind it");

            // A seed near int.MaxValue makes note + seed wrap in NoteText, and every note must
            // still get text.
            var edge = new MatchSnapshot { roomSeed = int.MaxValue - 3 };
            Setup(edge);
            bool texts = true;
            for (int k = 0; k < 15; k++) texts &= NoteText(edge.roomSeed, k).Length > 0;
            GameplaySmoke.Check(texts, "seed int.MaxValue - 3 sets up and every note has text");

            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            GameplaySmoke.SyncViews(m.world);
            var monitors = new List<Bounds>();
            int touching = 0, signed = 0, codes = 0;
            // Collects bounds of every renderer under objects whose name starts with CRTMonitor.
            foreach (Transform part in m.world.GetComponentsInChildren<Transform>())
            {
                if (!part.name.StartsWith("CRTMonitor")) continue;
                foreach (Renderer r in part.GetComponentsInChildren<Renderer>()) monitors.Add(r.bounds);
            }
            for (int k = 0; k < readables.Length; k++)
            {
                bool code = IsCode(m.State.roomSeed, k);
                codes += code ? 1 : 0;
                // A signed memo adds 100, so signed == 4 holds only when just the four code notes
                // carry the signature.
                if (readables[k].worldText.text.Contains(Signature)) signed += code ? 1 : 100;
                if (!code) continue;
                Bounds paper = readables[k].hitArea.GetComponent<Renderer>().bounds;
                foreach (Bounds monitor in monitors)
                    if (monitor.Intersects(paper)) touching++;
            }
            GameplaySmoke.Check(touching == 0, "A10 no code note touches a CRT monitor");
            GameplaySmoke.Check(signed == 4 && codes == 4, "A12 the red signature is on exactly the four code notes");
        }
    }
}

using UnityEngine;

namespace TeddyGame
{
    // "QA TESTING". Full cycle = four lit Stations in sequence: STRETCH,
    // X-RAY, DROP and CRUSH, in a fresh permutation per attempt. Hold E at the
    // Test Console to start an attempt; each lit Station is passed with its
    // PASS panel, CRUSH by running through the crusher gap. A wrong Station
    // only clunks; the leg timer running out, or the Human dying, fails the
    // attempt and sends the Human back to the Console.
    public sealed class QAPuzzle : RoomPuzzle
    {
        public const int Stations = 4;

        /// The Test Console's switch index.
        public const int Console = 3;

        /// The CRUSH Station's index.
        public const int Crush = 3;

        /// Station order: 0 stretch, 1 x-ray, 2 drop, 3 crush (the "Test N/4" banner).
        public static readonly string[] Names = { "STRETCH", "X-RAY", "DROP", "CRUSH" };

        /// Where each Station is - the Station banner points the player here.
        public static readonly string[] Where = { "SOUTH-WEST CORNER", "SOUTH-EAST CORNER", "NORTH-WEST CORNER", "NORTH GAP" };

        private static readonly string[] PassLit = System.Array.ConvertAll(Names, n => "HOLD E — PASS (" + n + ")");
        private static readonly string[] PassDark = System.Array.ConvertAll(Names, n => n + " — PASS (NOT LIT)");

        /// The crusher pad is the first hazard.
        public RoomHazard[] hazards;

        public override string LockedHint => "PASS A FULL TEST CYCLE";

        public override string StartText(MatchSnapshot s) =>
            "1. Hold E at the TEST CONSOLE\n" +
            "    in the middle of the room.\n" +
            "2. Reach each lit station and\n" +
            "    press PASS before time runs out.\n" +
            "3. CRUSH: run through the\n" +
            "    crusher while it's green.";

        /// <summary>
        /// This is a single-entry cache shared by every instance. Current runs several times per
        /// frame, and this keeps the permutation from being rebuilt each time.
        /// </summary>
        private static int cachedSeed, cachedAttempt;
        private static int[] cachedOrder;

        /// The attempt's Station order - a full permutation of the four
        /// Stations, fresh per attempt within a match.
        public static int[] Order(int seed, int attempt)
        {
            if (cachedOrder != null && cachedSeed == seed && cachedAttempt == attempt)
                return cachedOrder;
            cachedSeed = seed;
            cachedAttempt = attempt;
            // Each attempt number gives its own RNG seed, so a restart within a match normally
            // deals a different order. The array is cached and shared, so callers must not change
            // it.
            return cachedOrder = new SeedRng(seed ^ (attempt * 40503)).Permutation(Stations);
        }

        /// <summary>
        /// Maps the running step 1..4 onto the attempt's order. It returns -1 while no cycle runs,
        /// so callers must not index with it unguarded.
        /// </summary>
        public static int Current(MatchSnapshot s) =>
            s.roomStep > 0 && s.roomStep <= Stations ? Order(s.roomSeed, s.roomBits)[s.roomStep - 1] : -1;

        /// <summary>
        /// This rounds up, so 4.2 s left shows 5. It is clamped to 0 once the deadline has passed.
        /// </summary>
        public static int SecondsLeft(MatchSnapshot s) =>
            s.roomStep > 0 ? Mathf.Max(0, Mathf.CeilToInt(s.roomTimer - s.time)) : 0;

        public override void Setup(MatchSnapshot s)
        {
            s.roomBits = 0;             // attempts started = the next attempt's index
            s.roomStep = 0;             // 0 = awaiting a Console start; 1..4 = in progress
            s.roomTimer = 0f;
            padEntry = 0f;
        }

        public override bool Available(int index, MatchSnapshot s)
        {
            // The Console starts a cycle; the Stations' PASS panels work while
            // one is running.
            if (index == Console)
                return !s.roomSolved && s.roomStep == 0;
            return !s.roomSolved && s.roomStep > 0;
        }

        public override string Prompt(int index, MatchSnapshot s)
        {
            if (index == Console)
                return s.roomSolved ? "CYCLE PASSED"
                    : s.roomStep != 0 ? "TEST CYCLE RUNNING" : "HOLD E — START TEST CYCLE";
            return index == Current(s) ? PassLit[index] : PassDark[index];
        }

        // Station passes are quick; the Console start is a deliberate gesture.
        public override float Seconds(int index) => index == Console ? 2f : 1f;

        public override void Use(MatchManager m, int index)
        {
            var s = m.State;
            // The Console shares index 3 with CRUSH, so this check must come first. CRUSH has no
            // PASS panel and is passed only by the pad crossing in Step.
            if (index == Console)
            {
                // roomBits goes up before Order reads it, so the first attempt is attempt 1.
                // Describe and the Q1/Q8 checks depend on that.
                s.roomBits++;
                s.roomStep = 1;
                // roomTimer holds an absolute deadline on the match clock, not a countdown.
                s.roomTimer = s.time + m.settings.qaLegSeconds;
                padEntry = 0f;
                Event(s, 2);
            }
            else if (index != Current(s))
            {
                Event(s, 5);   // wrong Station - the panel clunks, nothing else
            }
            else
            {
                Passed(m);
            }
        }

        private void Passed(MatchManager m)
        {
            var s = m.State;
            s.roomStep++;
            // padEntry is not part of the snapshot. It is cleared at every step change so a
            // half-crossing can't carry over to a later CRUSH leg.
            padEntry = 0f;
            Event(s, 2);
            // Passing the fourth Station finishes the cycle. roomStep returns to 0 and roomSolved
            // takes over, so no panel stays available.
            if (s.roomStep > Stations)
            {
                s.roomStep = 0;
                s.roomTimer = 0f;
                s.roomSolved = true;
            }
            else
            {
                // Each leg gets the full qaLegSeconds again, so unused time does not carry over.
                s.roomTimer = s.time + m.settings.qaLegSeconds;
            }
        }

        // The side of the pad the Human stepped onto it from (0 = not on it).
        private float padEntry;

        public override void Step(MatchManager m, float dt)
        {
            // The hazards hurt whoever is on them, cycle or not.
            foreach (var hazard in hazards)
                hazard.Hurt(m);
            var s = m.State;
            if (m.State.state != MatchState.PLAYING || s.roomStep == 0)
                return;
            // Running out the leg deadline fails the attempt. This is checked only while PLAYING
            // with a cycle running.
            if (s.time >= s.roomTimer)
            {
                Fail(s);
                return;
            }
            // The pad crossing is tracked only on the CRUSH leg. On other legs the gap is just a
            // shortcut.
            if (Current(s) != Crush || s.human.dead)
                return;
            // Stepping off the pad on the other side from where the Human
            // stepped on passes CRUSH; stepping back off the same side doesn't.
            var h = hazards[0];
            // This is the Human's depth in the pad's local frame, and its sign picks the side.
            // Mathf.Sign returns 1 for 0, so a stored padEntry is never 0 while on the pad.
            var z = h.transform.InverseTransformPoint(s.human.position).z;
            var over = h.Overlaps(s.human.position, 0.05f);
            if (over && padEntry == 0f)
                padEntry = Mathf.Sign(z);
            else if (!over && padEntry != 0f)
            {
                // Leaving on the opposite side passes CRUSH. Backing off the entry side only
                // clears padEntry, ready for the next try.
                if (Mathf.Sign(z) != padEntry) Passed(m);
                else padEntry = 0f;
            }
        }

        // Dying mid-cycle starts the attempt over.
        public override void OnHumanDied(MatchManager m)
        {
            // A death outside a running cycle raises no failure.
            if (m.State.roomStep > 0)
                Fail(m.State);
        }

        private void Fail(MatchSnapshot s)
        {
            s.roomStep = 0;
            s.roomTimer = 0f;
            padEntry = 0f;
            Event(s, 1);
        }

        /// <summary>
        /// This is the number of Stations completed in the running cycle. It is 0 whenever no cycle
        /// runs.
        /// </summary>
        public override int Progress(MatchSnapshot s) => s.roomStep > 0 ? s.roomStep - 1 : 0;

        public override string Notice(int roomEvent) => roomEvent switch
        {
            Crushed => "THE CRUSHER CAUGHT SOMETHING",
            1 => "TEST CYCLE FAILED",
            _ => null,
        };

        public override string ClickSound => "click";

        public override bool MapMark(MatchSnapshot s, out Vector3 at)
        {
            int current = Current(s);
            // Idle points at the Console. CRUSH has no switch, so it points at the pad. Once the
            // cycle is solved there is no mark.
            at = s.roomSolved ? default
                : current != Crush ? switches[current < 0 ? Console : current].transform.position
                : hazards[0].transform.position;
            return !s.roomSolved;
        }

        // The banner text rebuilds only when its key (step, station, seconds
        // left) changes. Nothing is shown before the first attempt.
        private int bannerKey = -2;
        private string bannerText;

        public override string Banner(MatchSnapshot s)
        {
            if (s.roomSolved)
                return null;
            var cur = Current(s);
            // Step, station and whole seconds are packed into one key. For example, step 2,
            // station 1 and 37 s give 2137. Keys stay distinct while the seconds left stay below
            // 100. -1 means idle after a failed attempt, and -3 means no attempt has started yet.
            var key = s.roomStep == 0 ? (s.roomBits > 0 ? -1 : -3)
                : s.roomStep * 1000 + cur * 100 + SecondsLeft(s);
            if (key == -3)
                return null;
            if (key != bannerKey)
            {
                bannerKey = key;
                bannerText = key == -1 ? "CYCLE FAILED — RESTART IT AT THE TEST CONSOLE (ROOM CENTRE)"
                    : cur == Crush ? $"TEST {s.roomStep}/{Stations} — RUN THROUGH THE CRUSHER IN THE {Where[cur]}, ON GREEN — {SecondsLeft(s)} s"
                    : $"TEST {s.roomStep}/{Stations} — RUN TO THE {Names[cur]} STATION, {Where[cur]} — {SecondsLeft(s)} s";
            }
            return bannerText;
        }

        // The bot uses the Console or the lit Station; for CRUSH it waits at
        // its own side of the pad for the start of green, then runs across.
        public override BotGoal NextBotGoal(MatchManager m, BotMemory memory)
        {
            var s = m.State;
            int cur = Current(s);
            if (cur != Crush)
            {
                memory.value = 0;
                // s.roomStep == 0 is checked before cur is used, because cur is -1 when idle.
                return BotGoal.Use(switches[s.roomStep == 0 ? Console : cur]);
            }
            var pad = hazards[0];
            // Half the pad's depth plus 1.2 puts the bot's start and goal points just off the pad.
            float reach = pad.size.z / 2f + 1.2f;
            if (memory.value == 0)
            {
                float side = Mathf.Sign(pad.transform.InverseTransformPoint(s.human.position).z);
                var start = pad.transform.TransformPoint(0f, 0f, side * reach);
                var offset = start - s.human.position;
                offset.y = 0f;
                // The bot waits until it stands within 0.6 of its start point and the pad is early
                // in its cycle. That gives it most of green to cross.
                if (offset.magnitude > 0.6f || pad.Phase(s.time) > 0.6f)
                    return BotGoal.Wait(start);
                // The bot commits to the far side; from here on, memory.value is ±1. Other legs
                // reset it to 0.
                memory.value = (int)(-side);
            }
            return BotGoal.Cross(pad.transform.TransformPoint(0f, 0f, memory.value * reach));
        }

        public override string Describe(int seed)
        {
            // This describes the first attempt's order, the same one a fresh match starts with.
            var order = Order(seed, 1);
            return Names[order[0]] + "," + Names[order[1]] + "," + Names[order[2]] + "," + Names[order[3]];
        }

        public override void RoomChecks(MatchManager m)
        {
            var settings = m.settings;
            var view = Object.FindFirstObjectByType<QAPuzzleView>();
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);

            // Q1 START: the Console hold. New attempt, roomStep 1, timer on.
            GameplaySmoke.Tap(m, switches[Console]);
            var s = m.State;
            // Every Station index must appear once for the order to count as a permutation.
            var order = Order(s.roomSeed, 1);
            var permuted = true;
            var seen = new bool[Stations];
            foreach (var o in order) seen[o] = true;
            foreach (var found in seen) permuted &= found;
            GameplaySmoke.Check(s.roomBits == 1 && s.roomStep == 1 && Mathf.Abs(s.roomTimer - (s.time + settings.qaLegSeconds)) < 0.5f && permuted,
                $"Q1 the console starts attempt 1: a permutation order, roomStep 1, {settings.qaLegSeconds:0} s on the clock");
            GameplaySmoke.Check(Banner(s) != null
                    && Banner(s).Contains(Current(s) == Crush ? "THROUGH THE CRUSHER IN THE NORTH GAP" : Names[Current(s)] + " STATION, " + Where[Current(s)]),
                "Q14 the HUD banner names the current test and where it is: " + Banner(s));

            // Q2 wrong Station: a wrong-index use clunks exactly once.
            int wrong = Current(s) == 0 ? 1 : 0;
            int ev = s.roomEventSerial;
            GameplaySmoke.Tap(m, switches[wrong]);
            GameplaySmoke.Check(m.State.roomStep == 1 && m.State.roomEventSerial == ev + 1 && m.State.roomEvent == 5,
                "Q2/Q13 a PASS that isn't lit only clunks (event 5) and doesn't advance");

            // Q9 lighting: only the current Station carries the lit material;
            // Q12: every repeater shows "--" except the current one, which
            // counts the leg down.
            view.LateUpdate();
            var onlyCur = true;
            var showsTimer = true;
            for (int i = 0; i < Stations; i++)
            {
                bool cur = i == Current(m.State);
                // This compares (material is lit) with (is current), so a lit non-current panel or
                // a dark current one both fail.
                onlyCur &= view.passButtons[i].sharedMaterial == view.buttonLit == cur;
                showsTimer &= cur
                    ? Mathf.Abs(int.Parse(view.repeaters[i].text) - (m.State.roomTimer - m.State.time)) <= 1f
                    : view.repeaters[i].text == "--";
            }
            GameplaySmoke.Check(onlyCur, "Q9 only the current station's PASS (or the crusher's lamp bar) glows");
            GameplaySmoke.Check(showsTimer, "Q12 each station repeater shows -- unless current, and the current one the seconds left");

            // Q2 good Station: advances, leg timer resets.
            PassLeg(m);
            GameplaySmoke.Check(m.State.roomStep == 2, "passing the current test moves to the next leg");

            // Q3 timer: letting the leg run out fails the attempt; restart works.
            GameplaySmoke.Advance(m, settings.qaLegSeconds + 0.2f);
            GameplaySmoke.Check(m.State.roomStep == 0 && m.State.roomEvent == 1 && Banner(m.State).Contains("TEST CONSOLE"),
                "Q3 letting the leg timer run out fails the cycle, and the banner sends the Human back to the console");
            GameplaySmoke.Tap(m, switches[Console]);
            GameplaySmoke.Check(m.State.roomBits == 2 && m.State.roomStep == 1, "a new attempt can start straight away");

            // Q4 death: the Human dying mid-cycle fails the attempt.
            m.DebugCommand(RoomDebugCommand.KillHuman);
            GameplaySmoke.Check(m.State.roomStep == 0 && m.State.roomEvent == 1, "Q4 the Human dying mid-cycle fails it");

            // Q5: a reset usually brings a different order - never "reset =
            // retry the same guess".
            int seedDiffers = 0;
            foreach (int seed in GameplaySmoke.Seeds)
            {
                var a = Order(seed, 1);
                var b = Order(seed, 2);
                bool same = true;
                for (int i = 0; i < Stations; i++) same &= a[i] == b[i];
                if (!same) seedDiffers++;
            }
            GameplaySmoke.Check(seedDiffers >= 3, $"Q5 attempt 2's order differs from attempt 1's for {seedDiffers} of 5 seeds");

            // Q6 crusher: on the pad at phase 3.49 (through red) is lethal.
            var pad = hazards[0];
            var padMid = pad.transform.position + Vector3.up * 0.05f;
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            GameplaySmoke.Place(m, Role.Human, padMid);
            SetPhase(m, pad, 3.49f);
            m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
            GameplaySmoke.Check(m.State.human.dead, "Q6 a Human on the pad at phase 3.5 is crushed");

            // Q6: green at 1.0 is safe; standing on it from phase 3.62
            // (the damage window has closed) is safe too.
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            GameplaySmoke.Place(m, Role.Human, padMid);
            SetPhase(m, pad, 1.0f);
            for (int i = 0; i < 10; i++)
                m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
            GameplaySmoke.Check(!m.State.human.dead, "Q6 a Human on the pad at phase 1.0 is safe");
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            GameplaySmoke.Place(m, Role.Human, padMid);
            SetPhase(m, pad, 3.62f);
            for (int i = 0; i < 10; i++)
                m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
            GameplaySmoke.Check(!m.State.human.dead, "Q6b the damage window ends as the platen starts rising: a Human on the pad from phase 3.62 is safe");

            // Q7 Teddy on the pad in red: a life lost, but NO Focus hit.
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            GameplaySmoke.Place(m, Role.Teddy, padMid);
            int before = m.State.teddyLives, hit = m.State.hitSerial;
            SetPhase(m, pad, 3.49f);
            m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
            GameplaySmoke.Check(m.State.teddyLives == before - 1 && m.State.hitSerial == hit && m.State.roomEvent == Crushed && Notice(Crushed) == "THE CRUSHER CAUGHT SOMETHING",
                "Q7 a Teddy on the pad at phase 3.5 loses a life, but it isn't a Focus hit (no hitSerial), only a neutral crusher notice");

            // Q15 the gap is a shortcut: crossings on another leg neither pass nor fail.
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            GameplaySmoke.Tap(m, switches[Console]);
            // If CRUSH came first, it is passed here so the crossing below happens on a non-CRUSH
            // leg.
            if (Current(m.State) == Crush)
                PassLeg(m);
            int safeSteps = m.State.roomStep;
            Cross(m, pad);
            GameplaySmoke.Check(m.State.roomStep == safeSteps && !m.State.human.dead, "Q15 crossing the crusher on another leg is only a shortcut");

            // The CRUSH pass: through the gap on green (the same crossing the
            // AI Human does). Stepping on and back off the same side is no pass.
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            GameplaySmoke.Tap(m, switches[Console]);
            while (Current(m.State) != Crush) PassLeg(m);
            int crushStep = m.State.roomStep;
            float pz = pad.size.z / 2f;
            GameplaySmoke.Place(m, Role.Human, pad.transform.TransformPoint(0, 0.05f, -pz - 0.6f));
            SetPhase(m, pad, 0.2f);
            var walk = new PlayerCommand { move = Vector2.up, yaw = pad.transform.eulerAngles.y };
            // Walk up to the pad's edge, step a little onto it, then back off the way the Human
            // came.
            for (int i = 0; i < 150 && !pad.Overlaps(m.State.human.position, 0.05f); i++)
                m.Tick(walk, GameplaySmoke.Idle(m.State.teddy), 0.02f);
            for (int i = 0; i < 5; i++)           // a short step onto the pad
                m.Tick(walk, GameplaySmoke.Idle(m.State.teddy), 0.02f);
            for (int i = 0; i < 150 && pad.transform.InverseTransformPoint(m.State.human.position).z > -pz - 0.4f; i++)
                m.Tick(new PlayerCommand { move = Vector2.down, yaw = walk.yaw }, GameplaySmoke.Idle(m.State.teddy), 0.02f);
            GameplaySmoke.Check(m.State.roomStep == crushStep && !m.State.human.dead, "Q15 stepping onto the pad and back off the same side doesn't pass the CRUSH test");
            Cross(m, pad);
            GameplaySmoke.Check((m.State.roomStep == crushStep + 1 || (crushStep == Stations && m.State.roomSolved)) && !m.State.human.dead && m.State.roomEvent == 2,
                $"Q15 running through the crusher on green passes the CRUSH test (step {m.State.roomStep}/{crushStep + 1}, event {m.State.roomEvent}, dead {m.State.human.dead}, z {pad.transform.InverseTransformPoint(m.State.human.position).z:0.00}, left {m.State.roomTimer - m.State.time:0.0})");

            // Q11 a Human entering on the last of green at walking speed
            // gets across alive.
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            GameplaySmoke.Place(m, Role.Human, pad.transform.position + pad.transform.rotation * new Vector3(0, 0.05f, -pad.size.z / 2f - 0.35f));
            // 2.39 is just before green ends at 2.4, which is the latest safe entry.
            SetPhase(m, pad, 2.39f);
            for (int i = 0; i < 75; i++)          // ~1.5s
                m.Tick(new PlayerCommand { move = Vector2.up, yaw = pad.transform.eulerAngles.y }, GameplaySmoke.Idle(m.State.teddy), 0.02f);
            GameplaySmoke.Check(!m.State.human.dead && pad.transform.InverseTransformPoint(m.State.human.position).z > pad.size.z / 2f,
                "Q11 a Human who enters on the last of green at walking speed gets across alive");

            // Q10 light schedule: green dark red dark.
            bool lights = true;
            for (int i = 0; i < 40; i++)          // every 0.1s across the cycle
            {
                // The 0.05 offset samples mid-interval, away from the 2.4/2.9/3.4 edges.
                float phase = i * 0.1f + 0.05f;
                SetPhase(m, pad, phase);
                view.LateUpdate();
                var want = phase < 2.4f ? view.lightGreen
                    : phase < 2.9f ? view.lightOff
                    : phase < 3.4f ? view.lightRed : view.lightOff;
                foreach (var r in view.signals)
                    lights &= r.sharedMaterial == want;
            }
            GameplaySmoke.Check(lights, "Q10 the crusher lights: green until 2.4, dark to 2.9, red to 3.4, dark to 4.0 (40 samples)");

            // Q8 the bot: every seed escapes, crossing the pad only for CRUSH.
            var exit = m.world.roomExit.GetComponent<RoomExitDoors>();
            foreach (int seed in GameplaySmoke.Seeds)
            {
                m.StartMatch();
                GameplaySmoke.Advance(m, 1.6f);
                // The seed is overridden after StartMatch, so Setup runs again to clear the
                // attempt state for it.
                m.State.roomSeed = seed;
                Setup(m.State);
                var bot = new HumanBot();
                float t0 = m.State.time;
                bool onWrong = false, died = false;
                while (m.State.state == MatchState.PLAYING && m.State.time < t0 + 180f)
                {
                    m.Tick(bot.Think(m, 0.02f), GameplaySmoke.Idle(m.State.teddy), 0.02f);
                    exit.Step(0.02f);
                    Physics.SyncTransforms();
                    onWrong |= pad.Overlaps(m.State.human.position, 0.05f) && Current(m.State) != Crush;
                    died |= m.State.human.dead;
                }
                // roomBits == 1 means the bot never failed and restarted.
                GameplaySmoke.Check(m.State.escaped && !onWrong && !died && m.State.roomBits == 1, $"Q8 the AI Human crosses the pad only for the CRUSH test, survives and passes on its first attempt for seed {seed}, in {m.State.time - t0:0}s");
            }
        }

        private void PassLeg(MatchManager manager)
        {
            if (Current(manager.State) == Crush)
                Cross(manager, hazards[0]);
            else
                GameplaySmoke.Tap(manager, switches[Current(manager.State)]);
        }

        private static void Cross(MatchManager manager, RoomHazard pad)
        {
            GameplaySmoke.Place(manager, Role.Human, pad.transform.TransformPoint(0f, 0.05f, -pad.size.z / 2f - 0.6f));
            SetPhase(manager, pad, 0.2f);
            var run = new PlayerCommand { move = Vector2.up, yaw = pad.transform.eulerAngles.y };
            for (int i = 0; i < 150 && pad.transform.InverseTransformPoint(manager.State.human.position).z < pad.size.z / 2f + 0.6f; i++)
                manager.Tick(run, GameplaySmoke.Idle(manager.State.teddy), 0.02f);
        }

        /// <summary>
        /// This moves the clock forward to the next period boundary plus phase, and never rewinds.
        /// For example, with a period of 4, time 9.3 and phase 1.0, time becomes 13.0.
        /// </summary>
        private static void SetPhase(MatchManager manager, RoomHazard pad, float phase) =>
            manager.State.time = Mathf.Floor(manager.State.time / pad.period + 1f) * pad.period + phase;
    }
}

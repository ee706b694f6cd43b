/*
 * Runs a pipe puzzle with four hoppers. A seed picks one full hopper and one of four crossing
 * layouts. The player opens the valve that hopper's pipe leads down to, then runs the stuffer.
 * Interactable indices are hoppers 0-3, valves 4-7 and the stuffer 8. roomBits holds the crossing
 * mask in bits 0-2 and the blowback flag in bit 3, and roomStep goes from 0 to 1 once the line is
 * fed. Available gates each index by that state, Use moves it on and raises event 2 for progress
 * or 4 for blowback, and the bot and the self-checks drive the same path.
 */
using UnityEngine;

namespace TeddyGame
{
    public sealed class StuffingPuzzle : RoomPuzzle
    {
        /// <summary>
        /// Stuffer and BlownBit are both 8, but they are unrelated: one is an interactable index
        /// and the other is the roomBits mask for bit 3, just above the three crossing bits.
        /// </summary>
        public const int Hoppers = 4, Valve0 = 4, Stuffer = 8, BlownBit = 8;  // bits 0-2 are the three crossings
        // Which two LINES cross — lines 1&2, 2&3 or 3&4. The picture is four pipes from the hoppers
        // down to the valve tags, some of them going to valves other than their own.
        public static readonly int[,] Joins = { { 0, 1 }, { 1, 2 }, { 2, 3 } };
        // 1&2 only, 2&3 only, 3&4 only, or 1&2 together with 3&4.
        static readonly int[] Layouts = { 1, 2, 4, 5 };
        /// <summary>
        /// XORed into the room seed so Full and Crossings both start from the same generator state;
        /// Crossings relies on this to skip past Full's draw.
        /// </summary>
        const int Salt = 1407;
        public override string LockedHint => "FEED THE STUFFER";

        public static int Full(int seed) => new SeedRng(seed ^ Salt).Range(Hoppers);
        /// <summary>
        /// Masks off the blowback bit, so only the crossing mask decides the valve.
        /// </summary>
        public static int TargetValve(MatchSnapshot s) => Target(Full(s.roomSeed), s.roomBits & 7);
        // The full hopper's line ends at the valve it crosses to; a line that crosses nothing goes
        // straight down to its own valve.
        public static int Target(int full, int crossed)
        {
            // No layout puts one line in two crossings, so at most one set bit can name the full
            // line, and the first match is the answer. Example: full 2 with mask 5 skips pair
            // {0,1}, passes clear bit 1, then matches pair {2,3} and returns 3, shown as valve 4.
            for (int i = 0; i < 3; i++)
                if ((crossed >> i & 1) != 0)
                {
                    if (full == Joins[i, 0]) return Joins[i, 1];
                    if (full == Joins[i, 1]) return Joins[i, 0];
                }
            // Example: full 1 with mask 4 matches no pair and returns 1, its own valve.
            return full;
        }
        public static int Crossings(int seed)
        {
            SeedRng rng = new SeedRng(seed ^ Salt);
            // Throws away the draw Full uses, so the layout always comes from the generator's
            // second value for the same seed.
            rng.Range(Hoppers);
            // The shifted value, taken modulo 4, picks one of the four masks in Layouts.
            return Layouts[(int)(rng.Next() >> 8) % Layouts.Length];
        }
        public static bool Blown(MatchSnapshot s) => (s.roomBits & BlownBit) != 0;

        public override void Setup(MatchSnapshot s)
        {
            // Writing the mask outright also clears any blowback bit left from an earlier run.
            s.roomBits = Crossings(s.roomSeed);
            s.roomStep = 0;
        }

        // The full hopper only while the line is blown back, a valve while nothing flows yet, then
        // the stuffer once the line is fed.
        public override bool Available(int index, MatchSnapshot s)
        {
            if (s.roomSolved) return false;
            // Hoppers matter only for recovery: the full one is usable only while the line is
            // blown, and the empty ones never are.
            if (index < Hoppers) return Blown(s) && index == Full(s.roomSeed);
            // Valves close for good once a line is fed, because nothing here sets roomStep back to
            // 0.
            if (index < Stuffer) return !Blown(s) && s.roomStep == 0;
            return s.roomStep == 1;
        }

        public override string Prompt(int index, MatchSnapshot s)
        {
            if (index < Hoppers)
            {
                bool full = index == Full(s.roomSeed);
                return full && Blown(s) ? $"HOLD E — RE-PRIME HOPPER {index + 1}"
                    : full ? $"HOPPER {index + 1} — FULL (LINE {index + 1})" : $"HOPPER {index + 1} — EMPTY";
            }
            if (index < Stuffer)
            {
                // line is 1-based: index 5 gives valve 2.
                int line = index - Valve0 + 1;
                if (Blown(s)) return "NO PRESSURE — RE-PRIME THE FULL HOPPER";
                // After feeding, each valve reports whether it is the one carrying flow.
                return s.roomStep == 1 ? $"VALVE {line} — " + (index - Valve0 == TargetValve(s) ? "FLOWING" : "SHUT")
                    : $"HOLD E — OPEN VALVE {line}";
            }
            return s.roomSolved ? "STUFFER — DONE" : s.roomStep == 1 ? "HOLD E — RUN STUFFER" : "STUFFER — NO FEED";
        }

        /// <summary>
        /// The hold times are 2 s for hoppers, 2.5 s for valves and 3 s for the stuffer; RoomChecks
        /// holds each one for its time plus 0.2 s.
        /// </summary>
        public override float Seconds(int index) => index < Valve0 ? 2f : index < Stuffer ? 2.5f : 3f;

        public override void Use(MatchManager m, int index)
        {
            MatchSnapshot s = m.State;
            // The hopper index isn't checked here, because Available limits hoppers to the full
            // one while the line is blown. This only clears bit 3 and keeps the crossing mask.
            if (index < Hoppers) { s.roomBits &= ~BlownBit; Event(s, 2); return; }
            if (index < Stuffer)
            {
                // The right valve feeds the line. Any other valve sets bit 3, which makes every
                // valve unavailable until the full hopper is re-primed.
                if (index - Valve0 == TargetValve(s)) { s.roomStep = 1; Event(s, 2); }
                else { s.roomBits |= BlownBit; Event(s, 4); }
                return;
            }
            s.roomSolved = true; Event(s, 2);
        }

        /// <summary>
        /// Reports 3 once the line is fed and 0 before; the hopper and valve steps give no partial
        /// value.
        /// </summary>
        public override int Progress(MatchSnapshot s) => s.roomStep == 1 ? 3 : 0;

        public override string Notice(int roomEvent)
        {
            // Events 2 and 4 are the only ones this room raises; any other event gets no notice.
            if (roomEvent == 2) return "FLOWING";
            if (roomEvent == 4) return "BLOWBACK — RE-PRIME THE FULL HOPPER";
            return null;
        }

        public override string ClickSound => "lever";

        const string Rules = "1. Find the FULL hopper (red light).\n2. Follow its pipe: some pipes cross!\n3. Open the valve it comes down to.\n4. Run the stuffer by the exit.\nWrong valve = blowback.";

        public override string WorldText(Readable r, MatchSnapshot s) => Rules;
        public override void DrawRead(Rect page, Readable r, MatchSnapshot s) => Write(page, "FOLLOW THE FLUFF", Rules);

        public override BotGoal NextBotGoal(MatchManager m, BotMemory memory)
        {
            MatchSnapshot s = m.State;
            int full = Full(s.roomSeed);
            // Bit 1 of memory.value records that a blowback happened, and it also ends the
            // deliberate mistake made under forceWrongValve below.
            if (Blown(s)) { memory.value |= 1; return BotGoal.Use(switches[full]); }
            if (s.roomStep == 1) return BotGoal.Use(switches[Stuffer]);
            // Stand at the full hopper for a beat before reading the crossings.
            if ((memory.value & 2) == 0)
            {
                Vector3 reading = HumanBot.StandPoint(switches[full], s.human.position);
                // Distance is measured on the ground plane only, so a difference in height can't
                // keep the bot from passing the 0.6 m check.
                if (Vector3.Distance(new Vector3(reading.x, 0, reading.z), new Vector3(s.human.position.x, 0, s.human.position.z)) < 0.6f)
                {
                    // A timer of 0 means not started. The bot must stay near the hopper for 1 s of
                    // match time before bit 2 is set.
                    if (memory.timer == 0) memory.timer = s.time;
                    if (s.time - memory.timer >= 1f) memory.value |= 2;
                }
                if ((memory.value & 2) == 0) return BotGoal.Wait(reading);
            }
            int valve = TargetValve(s);
            // With forceWrongValve the bot first picks the next valve round. For example, target 3
            // becomes 0, so the line blows back once; after bit 1 is set the bot goes to the right
            // valve.
            if (memory.forceWrongValve && (memory.value & 1) == 0) valve = (valve + 1) % Hoppers;
            return BotGoal.Use(switches[Valve0 + valve]);
        }

        public override string Describe(int seed)
        {
            int c = Crossings(seed);
            // Example output: "full 3, crossed 3&4 -> valve 4".
            return $"full {Full(seed) + 1}, crossed{((c & 1) != 0 ? " 1&2" : "")}{((c & 2) != 0 ? " 2&3" : "")}{((c & 4) != 0 ? " 3&4" : "")} -> valve {Target(Full(seed), c) + 1}";
        }

        public override void RoomChecks(MatchManager m)
        {
            // Every (layout, full) pair: crossing exactly the lines the layout names, from the
            // full hopper's own line.
            bool swaps = true;
            int[] gives = { 1, 0, 2, 3, 0, 2, 1, 3, 0, 1, 3, 2, 1, 0, 3, 2 };  // Target(layout, full)
            for (int l = 0; l < 4; l++)
                for (int f = 0; f < 4; f++)
                    swaps &= Target(f, Layouts[l]) == gives[l * 4 + f];
            GameplaySmoke.Check(swaps, "F1 TargetValve swaps exactly the crossed lines, for all 16 (layout x full) cases");

            bool layoutsOk = true;
            int together = 0;
            for (int n = 1; n <= 400; n++)
            {
                int c = Crossings(n * 9973);
                layoutsOk &= System.Array.IndexOf(Layouts, c) >= 0;
                // Sets bit layoutIndex*4+full, so 0xffff means that all 16 pairs turned up among
                // the 400 seeds.
                together |= 1 << (System.Array.IndexOf(Layouts, c) * 4 + Full(n * 9973));
            }
            GameplaySmoke.Check(layoutsOk && together == 0xffff, "F2 only lines 1&2, 2&3, 3&4 or 1&2+3&4 cross, and every hopper is full with every layout (400 seeds)");

            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            MatchSnapshot s = m.State;
            // The wrong valve is the next one round from the target, the same choice the bot makes
            // under forceWrongValve.
            int target = TargetValve(s), wrong = (target + 1) % Hoppers, full = Full(s.roomSeed);
            GameplaySmoke.Check(!Available(Stuffer, s), "F5 the stuffer is unavailable until the line is fed");

            GameplaySmoke.Hold(m, switches[Valve0 + wrong], Seconds(Valve0) + 0.2f);
            m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
            bool allDead = true;
            for (int i = 0; i < Hoppers; i++) allDead &= !Available(Valve0 + i, m.State);
            GameplaySmoke.Check(Blown(m.State) && m.State.roomEvent == 4 && allDead, "F3 a wrong valve blows back and every valve goes dead");

            // F8: while the line is blown, every valve lamp is red and the full hopper's lamp blinks.
            StuffingPuzzleView vw = FindFirstObjectByType<StuffingPuzzleView>();
            bool steadyRed = true, blink = false;
            vw.LateUpdate();
            foreach (Renderer v in vw.valveLamps) steadyRed &= v.sharedMaterial == vw.lampRed;
            Material fullLamp = vw.hopperLamps[full].sharedMaterial;
            // 60 ticks of 0.02 s cover 1.2 s, which is longer than the 1 s blink cycle, so a
            // blinking lamp must change at least once.
            for (int i = 0; i < 60; i++)
            {
                m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
                vw.LateUpdate();
                blink |= vw.hopperLamps[full].sharedMaterial != fullLamp;
            }
            GameplaySmoke.Check(steadyRed & blink, "F8/F9 while blown back every valve lamp is red and the full hopper's lamp blinks");

            // Holding an EMPTY hopper does nothing; the full one re-primes.
            GameplaySmoke.Hold(m, switches[(full + 1) % Hoppers], Seconds(0) + 0.2f);
            m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
            GameplaySmoke.Check(Blown(m.State), "F4 holding an empty hopper does nothing");
            GameplaySmoke.Hold(m, switches[full], Seconds(0) + 0.2f);
            m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
            GameplaySmoke.Check(!Blown(m.State), "F4 holding the full hopper re-primes the line");

            GameplaySmoke.Tap(m, switches[Valve0 + target]);
            vw.LateUpdate();
            bool litOwn = true;
            for (int i = 0; i < Hoppers; i++)
                litOwn &= (vw.valveLamps[i].sharedMaterial == vw.lampGreen) == (i == target);
            GameplaySmoke.Check(m.State.roomStep == 1 && litOwn && Available(Stuffer, m.State), "F9 the right valve feeds the line: only its lamp is green, and the stuffer is ready");
            GameplaySmoke.Tap(m, switches[Stuffer]);
            GameplaySmoke.Check(m.State.roomSolved, "running the fed stuffer solves the room");

            // F8: only the full hopper's lamp is red at the start.
            // F7: the crossings shown match the layout, for every test seed.
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            vw.LateUpdate();
            bool onlyFull = true;
            for (int i = 0; i < Hoppers; i++)
                onlyFull &= (vw.hopperLamps[i].sharedMaterial == vw.lampRed) == (i == Full(m.State.roomSeed));
            GameplaySmoke.Check(onlyFull, "F8 only the full hopper's FULL lamp is lit at the start");

            bool visual = true;
            foreach (int seed in GameplaySmoke.Seeds)
            {
                // Setup is run again for each seed, so roomBits holds that seed's layout before
                // the view redraws.
                m.State.roomSeed = seed; Setup(m.State);
                vw.LateUpdate();
                int c = m.State.roomBits & 7;
                for (int i = 0; i < 3; i++) visual &= vw.crossings[i].activeSelf == ((c >> i & 1) != 0);
                for (int i = 0; i < Hoppers; i++) visual &= vw.straights[i].activeSelf == (Target(i, c) == i);
            }
            GameplaySmoke.Check(visual, "F7 the visible pipe crossings match roomBits for 5 seeds");

            // The AI Human recovers from a wrong valve and escapes, for every test seed.
            RoomExitDoors doors = m.world.roomExit.GetComponent<RoomExitDoors>();
            foreach (int seed in GameplaySmoke.Seeds)
            {
                m.StartMatch(); GameplaySmoke.Advance(m, 1.6f); m.State.roomSeed = seed; Setup(m.State);
                HumanBot human = new HumanBot { forceWrongValve = true };
                float start = m.State.time;
                bool recovered = false;
                // Bounded at 180 s of match time. recovered becomes true if the line was blown at
                // any tick, which shows the forced mistake really happened before the escape.
                while (m.State.state == MatchState.PLAYING && m.State.time < start + 180f)
                {
                    m.Tick(human.Think(m, 0.02f), GameplaySmoke.Idle(m.State.teddy), 0.02f);
                    doors.Step(0.02f);
                    Physics.SyncTransforms();
                    recovered |= Blown(m.State);
                }
                GameplaySmoke.Check(m.State.escaped && recovered, $"F6 the AI Human recovers from a wrong valve and escapes for seed {seed}, in {m.State.time - start:0}s (last: {human.Activity})");
            }
        }
    }
}

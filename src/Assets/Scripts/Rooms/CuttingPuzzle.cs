/*
 * Runs a four-press dial puzzle whose whole state is one int, roomBits, which holds a 3-bit die
 * value for each press. Clue derives each press's target piece and starting die from the room
 * seed. Setup packs the starts into roomBits, and Use turns one die and then re-tests all four
 * presses. The pattern-sheet text, the bot planner and the view all read targets through the
 * seed-keyed Targets cache. CuttingPuzzleView polls the match state every LateUpdate to turn
 * dials, recolour bulbs and drive the rams, and RoomChecks runs the C-series smoke checks against
 * a live match.
 */
using System;
using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// The Cutting Room: four DIE PRESSES, A-D. Each press has a die that must show the piece the
    /// pattern sheet gives for that press. Every tap turns a die one notch on, through the six pieces,
    /// and no die starts on its own piece. The room is solved once all four presses match.
    /// </summary>
    public sealed class CuttingPuzzle : RoomPuzzle
    {
        /// <summary>
        /// The piece index is the die value: 0 is HEAD through 5 is PAW. The view's iconMats and
        /// its 60-degree dial steps follow this order.
        /// </summary>
        public static readonly string[] Pieces = { "HEAD", "EAR", "ARM", "LEG", "BODY", "PAW" };
        public const int Presses = 4;
        /// <summary>
        /// XORed into the seed so this room draws a different random sequence from the same match
        /// seed than DesignPuzzle, which uses its own salt.
        /// </summary>
        private const int Salt = 0xC07;

        public override string LockedHint => "SET THE DIE PRESSES";

        /// <summary>target[i] is the piece press i needs; start[i] is where its die is at the door.</summary>
        public static void Clue(int seed, out int[] target, out int[] start)
        {
            // The draw order matters: the permutation is drawn first, then four Range draws, so
            // reordering them changes every seed's layout.
            var rng = new SeedRng(seed ^ Salt);
            var pieces = rng.Permutation(Pieces.Length);
            target = new int[Presses];
            start = new int[Presses];
            // Targets are the first four entries of the permutation, so as long as its entries are
            // distinct, no two presses need the same piece.
            for (int i = 0; i < Presses; i++) target[i] = pieces[i];
            // The offset 1 + Range(5) is 1 to 5 when Range(5) yields 0-4, never a multiple of 6,
            // so no die starts on its target. For example, target 4 (BODY) with a draw of 4 gives
            // (4+1+4)%6 = 3, which is LEG.
            for (int i = 0; i < Presses; i++) start[i] = (target[i] + 1 + rng.Range(5)) % Pieces.Length;
        }

        /// <summary>
        /// One-entry cache keyed by seed. cachedTargets starts null, so the first call always
        /// computes, whatever cachedSeed holds.
        /// </summary>
        private static int cachedSeed;
        private static int[] cachedTargets;
        /// <summary>
        /// Returns the shared cached array, so callers must only read it; a call with another seed
        /// overwrites it.
        /// </summary>
        public static int[] Targets(int seed)
        {
            if (cachedTargets == null || cachedSeed != seed)
            { Clue(seed, out cachedTargets, out _); cachedSeed = seed; }
            return cachedTargets;
        }

        /// <summary>
        /// Press p owns bits 3p to 3p+2, so four presses use the low 12 bits. For example, roomBits
        /// 26 (binary 011 010) gives press 0 = 2 (ARM) and press 1 = 3 (LEG). A field can hold 6 or
        /// 7, which name no piece.
        /// </summary>
        public static int Value(int bits, int press) { return (bits >> (press * 3)) & 7; }

        public static bool Matches(MatchSnapshot s, int press)
        { return Value(s.roomBits, press) == Targets(s.roomSeed)[press]; }

        /// <summary>
        /// Press 0 gives "A" and press 3 gives "D".
        /// </summary>
        public static string Letter(int press) { return ((char)('A' + press)).ToString(); }

        public override void Setup(MatchSnapshot s)
        {
            // Only the start positions are kept. roomBits is zeroed first so bits left from a
            // previous round cannot leak into the OR.
            Clue(s.roomSeed, out _, out var start);
            s.roomBits = 0;
            for (int i = 0; i < Presses; i++) s.roomBits |= start[i] << (i * 3);
        }

        /// <summary>
        /// Names only the press letter, never the piece, which check C7 relies on.
        /// </summary>
        public override string Prompt(int index, MatchSnapshot s)
        { return "TAP E — TURN DIE " + Letter(index); }
        public override string ClickSound => "dial";
        public override float Seconds(int index) { return 0.3f; }

        public override void Use(MatchManager m, int index)
        {
            var s = m.State;
            // Wraps from PAW (5) back to HEAD (0), so six taps return a die to where it began.
            int turned = (Value(s.roomBits, index) + 1) % Pieces.Length;
            // Clears this press's three bits with the inverted mask before writing, which leaves
            // the other presses untouched.
            s.roomBits = (s.roomBits & ~(7 << (index * 3))) | (turned << (index * 3));
            // Every tap re-tests all four presses. The first mismatch raises event 5 and returns,
            // leaving roomSolved as it was.
            for (int i = 0; i < Presses; i++) if (!Matches(s, i)) { Event(s, 5); return; }
            s.roomSolved = true;
            Event(s, 2);
        }

        public override void DrawRead(Rect page, Readable r, MatchSnapshot s)
        {
            var t = Targets(s.roomSeed);
            var sheet = "";
            for (int i = 0; i < Presses; i++)
                sheet += "PRESS " + Letter(i) + "   —   " + Pieces[t[i]] + "\n";
            Write(page, "PATTERN SHEET", sheet + "\nTap E on each press until its dial shows this piece.\nA green light on the status board = set.");
        }

        public override string WorldText(Readable r, MatchSnapshot s)
        {
            var t = Targets(s.roomSeed);
            // Indexes targets 0-3 directly, which matches Presses = 4.
            return "A:         " + Pieces[t[0]] + "\nB:         " + Pieces[t[1]] + "\nC:         " + Pieces[t[2]]
                + "\nD:         " + Pieces[t[3]] + "\n\nTap E on each press until\nits dial shows this piece.";
        }

        public override BotGoal NextBotGoal(MatchManager m, BotMemory memory)
        {
            // The bot reads the first readable before it touches any press.
            if (!memory.read.Contains(readables[0])) return BotGoal.Read(readables[0]);
            var s = m.State;
            Interactable go = null; float d = float.MaxValue;
            for (int i = 0; i < Presses; i++)
            {
                // Presses that already match are skipped, so the bot never turns a correct die
                // away.
                if (Matches(s, i)) continue;
                // Squared distance orders the presses the same way real distance does, without a
                // square root; the unmatched press nearest to s.human wins.
                float v = (switches[i].transform.position - s.human.position).sqrMagnitude;
                if (v < d) { d = v; go = switches[i]; }
            }
            // When every press matches, go stays null and a default goal is returned.
            return go ? BotGoal.Use(go) : default(BotGoal);
        }

        public override string Describe(int seed)
        {
            Clue(seed, out var t, out var st);
            // Produces text such as "HEAD,LEG,ARM,PAW from 1,5,0,2": the target names, then the
            // raw start indices.
            return string.Join(",", Array.ConvertAll(t, i => Pieces[i])) + " from " + string.Join(",", st);
        }

        public override void RoomChecks(MatchManager m)
        {
            bool allStartWrong = true;
            // Fifty spread-out seeds are each run through Setup, and every press must start off
            // its target.
            for (int seed = 1; seed <= 50; seed++)
            {
                var s = new MatchSnapshot { roomSeed = seed * 104729 };
                Setup(s);
                for (int i = 0; i < Presses; i++) allStartWrong &= !Matches(s, i);
            }
            GameplaySmoke.Check(allStartWrong, "C1 no press starts correct (50 seeds)");

            // Each check restarts the match and advances 1.6 s of play before tapping.
            m.StartMatch(); GameplaySmoke.Advance(m, 1.6f);
            int start = Value(m.State.roomBits, 0);
            for (int i = 0; i < 6; i++) GameplaySmoke.Tap(m, switches[0]);
            GameplaySmoke.Check(Value(m.State.roomBits, 0) == start, "C2 six taps bring a selector back to where it started");

            m.StartMatch(); GameplaySmoke.Advance(m, 1.6f);
            int die = Value(m.State.roomBits, 1);
            GameplaySmoke.Hold(m, switches[1], 2f);
            GameplaySmoke.Check(Value(m.State.roomBits, 1) == (die + 1) % 6, "C3 holding E for 2 s turns the die only once");

            // Solved only when ALL FOUR presses match.
            m.StartMatch(); GameplaySmoke.Advance(m, 1.6f);
            var target = Targets(m.State.roomSeed);
            bool triedEarly = false;
            for (int i = 0; i < Presses; i++)
            {
                // triedEarly samples roomSolved before every tap, so a solve that appears before
                // the last press matches is caught. The final tap's outcome is read after the
                // loop.
                while (Value(m.State.roomBits, i) != target[i]) { triedEarly |= m.State.roomSolved; GameplaySmoke.Tap(m, switches[i]); }
            }
            GameplaySmoke.Check(!triedEarly && m.State.roomSolved, "C4 solved only once all four presses match, not before");

            m.StartMatch(); GameplaySmoke.Advance(m, 1.6f);
            while (!Matches(m.State, 2)) GameplaySmoke.Tap(m, switches[2]);
            var view = FindFirstObjectByType<CuttingPuzzleView>();
            // LateUpdate is called directly so the bulbs reflect the taps without waiting for a
            // frame.
            view.LateUpdate();
            var bulbsRight = true;
            for (int i = 0; i < Presses; i++)
                bulbsRight &= (view.bulbs[i].sharedMaterial == view.bulbSet) == Matches(m.State, i);
            GameplaySmoke.Check(bulbsRight, "C5 every status-board bulb is green exactly when its press matches");

            bool labelsHidden = true;
            foreach (var sw in switches) foreach (var p in Pieces)
                labelsHidden &= !Prompt(sw.index, m.State).Contains(p);
            GameplaySmoke.Check(labelsHidden, "C7 no die prompt names a piece");

            var easel = GameObject.Find("Pattern easel");
            var easelZone = new Bounds(easel.transform.position, Vector3.zero);
            foreach (var r in easel.GetComponentsInChildren<Renderer>()) easelZone.Encapsulate(r.bounds);
            // Expand grows the box's total size by 0.6, which is 0.3 m on each side, the margin
            // the message reports.
            easelZone.Expand(0.6f);
            int onIt = 0;
            foreach (var t in m.world.PropBears)
                if (t.baked.GetComponent<Renderer>().bounds.Intersects(easelZone)) onIt++;
            GameplaySmoke.Check(onIt == 0, $"C8 no prop bear within 0.3 m of the pattern easel ({onIt})");
        }
    }

    /// <summary>
    /// Shows each press's die, its bulb and its ram: the dials turn to the die's piece, the bulbs
    /// show whether a press matches, and the rams thump on a beat, faster just after the room is solved.
    /// </summary>
    public sealed class CuttingPuzzleView : MonoBehaviour
    {
        public Transform[] dials;
        public TextMesh[] dialLabels;
        public Renderer[] dialIcons;
        public Renderer[] sheetIcons;
        [Tooltip("One material per piece (CuttingPuzzle.Pieces order).")] public Material[] iconMats;
        public Renderer[] bulbs;
        public Material bulbSet;
        public Material bulbWrong;
        [Tooltip("Per press: the DiePress's Ram (may be empty), and where its stroke is heard.")] public Transform[] rams;
        public AudioSource[] pressSounds;
        /// <summary>
        /// The displayed dial angle for each press, eased toward the die's target angle each frame.
        /// </summary>
        private float[] dialAngle;
        private Vector3[] ramHome;
        /// <summary>
        /// The last die value written to each label and icon. Start sets these to -1, which forces
        /// the first write.
        /// </summary>
        private int[] shown;
        /// <summary>
        /// Whether each ram was pressed last frame, so the thump plays only on the rising edge.
        /// </summary>
        private bool[] down;
        private AudioClip thump;
        private bool wasSolved;
        /// <summary>
        /// Set far in the past so age starts above 3 s and the rams run their normal staggered
        /// beat.
        /// </summary>
        private float solvedAt = -99f;
        /// <summary>
        /// The round and seed last seen. A round change resets the solve tracking, and a seed
        /// change refreshes the sheet icons.
        /// </summary>
        private int round = -1;
        private int shownSeed = -1;

        void Start()
        {
            dialAngle = new float[dials.Length];
            shown = new int[dials.Length];
            for (int i = 0; i < shown.Length; i++) shown[i] = -1;
            down = new bool[rams.Length];
            ramHome = new Vector3[rams.Length];
            // Rams may be empty; their home positions stay zero and are never used.
            for (int i = 0; i < rams.Length; i++) if (rams[i]) ramHome[i] = rams[i].localPosition;
            thump = GameAudio.Synth("Press hiss and thump", 0.45f, 60f, 0.7f);
        }

        public void LateUpdate()
        {
            var s = MatchManager.Instance.State;
            // Covers LateUpdate being called before Start, as RoomChecks does.
            if (dialAngle == null) Start();
            if (round != s.round)
            { round = s.round; wasSolved = s.roomSolved; solvedAt = -99f; }
            // The rising edge of roomSolved starts the three-second burst.
            if (s.roomSolved && !wasSolved) solvedAt = Time.time;
            wasSolved = s.roomSolved;
            if (shownSeed != s.roomSeed)
            {
                shownSeed = s.roomSeed;
                var t = CuttingPuzzle.Targets(s.roomSeed);
                // Sheet icons index into the four targets, so there can be at most Presses of
                // them.
                for (int i = 0; i < sheetIcons.Length; i++) sheetIcons[i].sharedMaterial = iconMats[t[i]];
            }
            for (int p = 0; p < dials.Length; p++)
            {
                int value = CuttingPuzzle.Value(s.roomBits, p);
                // Turns 60 degrees per piece (360 / 6) at up to 300 degrees a second, so HEAD to
                // ARM (120 degrees) takes 0.4 s. MoveTowardsAngle takes the short way, so PAW
                // (300) to HEAD (0) turns +60 degrees.
                dialAngle[p] = Mathf.MoveTowardsAngle(dialAngle[p], value * 60f, 300f * Time.deltaTime);
                dials[p].localRotation = Quaternion.Euler(0f, 0f, dialAngle[p]);
                // Skips the values 6 and 7 that a 3-bit field can hold, since they have no piece
                // or icon.
                if (shown[p] != value && value < CuttingPuzzle.Pieces.Length)
                {
                    shown[p] = value;
                    dialLabels[p].text = CuttingPuzzle.Pieces[value];
                    dialIcons[p].sharedMaterial = iconMats[value];
                }
                var mat = CuttingPuzzle.Matches(s, p) ? bulbSet : bulbWrong;
                // The material is reassigned only when it changes.
                if (bulbs[p].sharedMaterial != mat) bulbs[p].sharedMaterial = mat;
            }
            for (int p = 0; p < rams.Length; p++)
            {
                float age = Time.time - solvedAt;
                // For 3 s after a solve, every ram strokes once a second in step. Otherwise each
                // ram runs a 3 s cycle offset by 0.75 s per press, so A to D fire one after
                // another.
                float t = age < 3f ? (age % 1f) : ((Time.time + p * 0.75f) % 3f);
                bool pressed = t < 0.15f;
                // pressSounds is indexed by ram, so it needs at least as many entries as rams.
                if (pressed && !down[p] && pressSounds[p]) pressSounds[p].PlayOneShot(thump, 0.6f);
                down[p] = pressed;
                // The ram drops 0.35 m over the first 0.15 s, rises back linearly over the next
                // second, then rests; at t = 0.65 it is 0.35 × 0.5 = 0.175 m down. During the
                // burst t stays below 1, so the ram is still about 0.05 m low when the next stroke
                // begins.
                if (rams[p])
                    rams[p].localPosition = ramHome[p] +
                        Vector3.down * 0.35f * (t < 0.15f ? t / 0.15f : t < 1.15f ? 1f - (t - 0.15f) : 0f);
            }
        }
    }
}

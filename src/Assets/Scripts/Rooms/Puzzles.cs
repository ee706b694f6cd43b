/*
 * Room puzzles built on a shared base class that a MatchManager drives through the synced
 * MatchSnapshot. Setup clears the room fields. Available and Prompt decide what each switch slot
 * offers, and Use changes roomStep, roomBits and roomSolved, recording each outcome with Event so
 * views can spot new events by roomEventSerial. The Sewing Room takes the first four stations of a
 * seeded permutation, and roomStep counts how many have been started in order. SewingPuzzleView
 * reads MatchManager.Instance.State every LateUpdate to drive lamps, needles, wheels, hums and
 * signs. The Shipping Room uses roomStep for the carried parcel plus one and roomBits for
 * delivered parcels, and both puzzles cache their seeded draws in static one-entry caches and test
 * themselves in RoomChecks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace TeddyGame
{
    // One room's challenge. Each concrete puzzle is a small, mostly stateless class working off the
    // synced MatchSnapshot.
    public abstract class RoomPuzzle : MonoBehaviour
    {
        /// <summary>
        /// Use, Available, Prompt and Seconds receive this slot number as their index argument.
        /// </summary>
        [Tooltip("Puzzle switches; each one's Interactable.index is its slot here.")]
        public Interactable[] switches;
        [Tooltip("Clue boards and sheets; each one's Readable.index is its slot here.")]
        public Readable[] readables;

        public const int Crushed = 6;
        public const int Rattle = 7;
        public abstract string LockedHint { get; }
        public abstract void Setup(MatchSnapshot s);
        /// <summary>
        /// By default every switch is usable until the room is solved; subclasses add their own
        /// conditions on top of the solved check.
        /// </summary>
        public virtual bool Available(int index, MatchSnapshot s) => !s.roomSolved;
        public abstract string Prompt(int index, MatchSnapshot s);
        /// <summary>How long E must be held on one switch to use it.</summary>
        public virtual float Seconds(int index) => 0.25f;
        /// <summary>
        /// Implementations change m.State directly and report the outcome through Event, so
        /// presentation code can react to the serial bump.
        /// </summary>
        public abstract void Use(MatchManager m, int index);
        /// <summary>
        /// Does nothing by default, and neither puzzle here overrides it.
        /// </summary>
        public virtual void Step(MatchManager m, float dt)
        {
        }
        public abstract BotGoal NextBotGoal(MatchManager m, BotMemory memory);
        public abstract string Describe(int seed);
        /// <summary>
        /// Sewing reports roomStep (0 to 4) and Shipping reports twice the loaded count (0, 2, 4 or
        /// 6).
        /// </summary>
        public virtual int Progress(MatchSnapshot s) => 0;
        public virtual bool ExitBulbs => true;
        public virtual string WorldText(Readable r, MatchSnapshot s) => null;
        public virtual string StartText(MatchSnapshot s) => null;
        public virtual string ClickSound => "click";
        /// <summary>
        /// Event codes 1 and 4 dip lamps by default; the Shipping Room narrows this to code 4 only.
        /// </summary>
        public virtual bool DipsLamps(int roomEvent) => roomEvent == 1 || roomEvent == 4;
        /// <summary>Whether the Human's footsteps count as heavy noise.</summary>
        public virtual bool HeavySteps(MatchSnapshot s) => false;
        public virtual void DrawRead(Rect page, Readable r, MatchSnapshot s)
        {
        }
        public virtual void FilterHumanCommand(MatchManager m, ref PlayerCommand c)
        {
        }
        public virtual void OnHumanDied(MatchManager m)
        {
        }
        /// <summary>
        /// The default reports no mark and leaves the out position at the zero vector.
        /// </summary>
        public virtual bool MapMark(MatchSnapshot s, out Vector3 at) { at = default; return false; }
        public virtual string Banner(MatchSnapshot s) => null;
        /// <summary>
        /// Only event code 1 has a default notice; any other code shows nothing unless a subclass
        /// maps it.
        /// </summary>
        public virtual string Notice(int roomEvent) => roomEvent == 1 ? "WRONG" : null;
        public virtual void RoomChecks(MatchManager m)
        {
        }
        /// <summary>
        /// An empty enumerator: iterating it finishes at once without yielding a frame.
        /// </summary>
        public virtual IEnumerator FrameChecks(MatchManager m)
        {
            yield break;
        }
        /// <summary>Records a room event (roomEvent, roomEventSerial++).</summary>
        public static void Event(MatchSnapshot s, int code) { s.roomEvent = code; s.roomEventSerial++; }
        protected static void Write(Rect page, string title, string text) => Notes.Write(page, title, text);
    }

    // The Sewing Room. Four of the six stations must be started one at a time
    // in the seeded order. A wrong one trips the line (roomStep is reset) and
    // the order starts again; a right one runs its needle (roomStep advances).
    public sealed class SewingPuzzle : RoomPuzzle
    {
        /// <summary>
        /// Indexed by station slot 0 to 5, so Prompt and the clue texts use Parts[index] directly.
        /// </summary>
        public static readonly string[] Parts = { "HEAD", "EAR", "ARM", "LEG", "BODY", "PAW" };
        /// <summary>
        /// XORed into the room seed before seeding the generator in Order.
        /// </summary>
        private const int Salt = 1507;
        /// <summary>
        /// The length of the stitch order; roomStep reaching this value solves the room.
        /// </summary>
        private const int Steps = 4;
        public SewingPuzzle()
        {
        }

        public override string LockedHint => "START THE STITCH LINE";

        /// <summary>
        /// One-entry cache shared by every instance. Order hands out the cached array itself, so
        /// callers must treat it as read-only.
        /// </summary>
        static int cachedSeed;
        static int[] cachedOrder;

        public static int[] Order(int seed)
        {
            // A repeat call with the same seed returns the same array without drawing again.
            if (cachedOrder != null && cachedSeed == seed) {
                return cachedOrder;
            }
            // The order is the first four entries of a six-element permutation; RoomChecks S1
            // checks over 50 seeds that this gives four distinct stations in 0 to 5.
            int[] pick = new SeedRng(seed ^ Salt).Permutation(6);
            cachedSeed = seed;
            // For example, a permutation {3,0,5,1,4,2} gives the order {3,0,5,1}: LEG, HEAD, BODY,
            // EAR.
            int[] r = { pick[0], pick[1], pick[2], pick[3] };
            cachedOrder = r;
            return r;
        }

        /// <summary>
        /// A station counts as running if it is among the first roomStep entries of the order. With
        /// the order {3,0,5,1} and roomStep 2, stations 3 and 0 are running. The i &lt; Steps bound
        /// keeps the lookup inside the four-entry array.
        /// </summary>
        public static bool Running(MatchSnapshot s, int station)
        {
            var order = Order(s.roomSeed);
            for (int i = 0; i < s.roomStep && i < Steps; i++) {
                if (order[i] == station) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only roomStep is reset; roomSolved is left for the caller.
        /// </summary>
        public override void Setup(MatchSnapshot s)
        {
            s.roomStep = 0;
        }
        /// <summary>
        /// A station that is already running is refused here, so holding or re-tapping a done
        /// station never reaches Use (checked by S2 and S5).
        /// </summary>
        public override bool Available(int index, MatchSnapshot s) => !s.roomSolved && !Running(s, index);
        public override string Prompt(int index, MatchSnapshot s) =>
            $"{(Running(s, index) ? $"STATION {index + 1} ({Parts[index]}) — RUNNING" : $"HOLD E — START STATION {index + 1} ({Parts[index]})")}";

        public override float Seconds(int index) => 1.5f;

        /// <summary>
        /// Only the station at ord[roomStep] advances the line. With the order {3,0,5,1} and
        /// roomStep 1, using station 0 moves roomStep to 2, while using station 4 drops it back to
        /// 0. Indexing needs roomStep below 4; the fourth correct station sets roomSolved, and
        /// Available then refuses every switch.
        /// </summary>
        public override void Use(MatchManager m, int index)
        {
            var s = m.State;
            int[] ord = Order(s.roomSeed);
            if (ord[s.roomStep] == index) {
                s.roomStep++;
                Event(s, 2);
                // The room is solved by exactly the fourth correct start, never by a partial run.
                if (s.roomStep == Steps) {
                    s.roomSolved = true;
                }
            } else {
                // A wrong station throws away all progress, so the player must start the order
                // again from the first station.
                s.roomStep = 0;
                Event(s, 1);
            }
        }

        public override int Progress(MatchSnapshot s) => s.roomStep;
        public override string Notice(int roomEvent) =>
            roomEvent == 2 ? "STATION RUNNING" :
            roomEvent == 1 ? "WRONG STATION — THE LINE TRIPPED" :
            null;

        public override void DrawRead(Rect page, Readable r, MatchSnapshot s)
        {
            // Builds a numbered list from the same cached order that decides Use, so the sheet
            // always matches the rules for this seed.
            int[] ord = Order(s.roomSeed);
            string seq = "";
            for (int i = 0; i < Steps; i++) {
                seq += $"{i + 1}.   {Parts[ord[i]]}\n";
            }
            Write(page, "STITCH ORDER", seq + "\nHold E on each station in this order." +
                "\nA wrong one trips the line: start again from 1.");
        }

        public override string WorldText(Readable r, MatchSnapshot s)
        {
            int[] ord = Order(s.roomSeed);
            return $"1.         {Parts[ord[0]]}\n2.         {Parts[ord[1]]}\n3.         {Parts[ord[2]]}\n" +
                $"4.         {Parts[ord[3]]}\n\nStart the stations in this order.\nWrong one? Start again from 1.";
        }

        /// <summary>
        /// The bot first reads the clue board, then heads for the next station in the order, using
        /// roomStep as the index. This assumes the room is still unsolved, because roomStep 4 would
        /// index past the order.
        /// </summary>
        public override BotGoal NextBotGoal(MatchManager m, BotMemory memory)
        {
            if (!memory.read.Contains(readables[0])) {
                return BotGoal.Read(readables[0]);
            }
            return BotGoal.Use(switches[Order(m.State.roomSeed)[m.State.roomStep]]);
        }

        /// <summary>
        /// Gives the order as part names separated by commas, such as "LEG,HEAD,BODY,EAR".
        /// </summary>
        public override string Describe(int seed) => string.Join(",", Array.ConvertAll(Order(seed), i => Parts[i]));

        /// <summary>
        /// Self-tests drive a live match through GameplaySmoke. Each StartMatch begins a fresh
        /// attempt. The 50-seed loop replaces the static order cache, and later Order calls rebuild
        /// it from m.State.roomSeed.
        /// </summary>
        public override void RoomChecks(MatchManager m)
        {
            // S1 — the four stations are distinct and in range over 50 seeds.
            bool distinct = true;
            for (int seed = 1; seed <= 50; seed++) {
                // Multiplying by 7919 spreads the 50 test seeds apart instead of testing 1 to 50.
                int[] o = Order(seed * 7919);
                distinct = distinct && o[0] != o[1] && o[0] != o[2] && o[0] != o[3] && o[1] != o[2] && o[1] != o[3] && o[2] != o[3] &&
                           Array.TrueForAll(o, i => i >= 0 && i < 6);
            }
            GameplaySmoke.Check(distinct, "S1 the stitch order is 4 distinct stations (50 seeds)");

            // S2 — the right station in the right order; a repeat of a done station does nothing.
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            int[] ord = Order(m.State.roomSeed);
            GameplaySmoke.Tap(m, switches[ord[0]]);
            GameplaySmoke.Check(m.State.roomStep == 1 && !Available(ord[0], m.State),
                "S2 the right first station starts (roomStep 1) and can't be used again");

            // S3 — a wrong station resets the line.
            int wrong = 0;
            // After the first correct start, ord[1] is the expected next station and ord[0] is
            // running and so unavailable. The lowest station that is neither is therefore a usable
            // wrong choice.
            while (wrong == ord[0] || wrong == ord[1]) {
                wrong++;
            }
            // Recording the serial lets the check confirm that exactly one event fired.
            int tripped = m.State.roomEventSerial;
            GameplaySmoke.Tap(m, switches[wrong]);
            GameplaySmoke.Check(m.State.roomStep == 0 && m.State.roomEventSerial == tripped + 1 && m.State.roomEvent == 1,
                "S3 a wrong station trips the line (roomStep 0, wrong event)");

            // S4 — four correct stations solve it.
            for (int i = 0; i < Steps; i++) {
                // The loop starts from roomStep 0 because S3 reset the line; progress is checked
                // just before the fourth tap.
                if (i == Steps - 1) {
                    GameplaySmoke.Check(Progress(m.State) == 3 && !m.State.roomSolved, "S4 three stations in: progress 3, not solved yet");
                }
                GameplaySmoke.Tap(m, switches[ord[i]]);
            }
            GameplaySmoke.Check(m.State.roomSolved && Progress(m.State) == 4,
                "S4 four correct stations in order solve the room (progress 4)");

            // S5 — holding ONE station longer than its 1.5 s dwell advances only once.
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            ord = Order(m.State.roomSeed);
            // A 5 s hold covers more than three 1.5 s dwells, but after the first use the station
            // is running, so Available blocks any further uses.
            GameplaySmoke.Hold(m, switches[ord[0]], 5.0f);
            GameplaySmoke.Check(m.State.roomStep == 1, "S5 holding E for 5 s on one station advances only once");

            // S6 — every station sign's text fits its plate.
            var view = UnityEngine.Object.FindFirstObjectByType<SewingPuzzleView>();
            bool fits = true;
            for (int i = 0; i < view.signText.Length; i++) {
                // Each sign's rendered width must stay within the plate width minus 0.1 m, with
                // 0.001 m tolerance; a 1.2 m plate allows up to 1.101 m.
                fits = fits && view.signText[i].GetComponent<Renderer>().bounds.size.x <= view.plateWidth - 0.1f + 0.001f;
            }
            GameplaySmoke.Check(fits, "S6 every station sign's text fits its plate (width - 0.1 m)");

            // S7 — after a wrong start, every sign plate stays red for at least 1 s.
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            ord = Order(m.State.roomSeed);
            view.LateUpdate();
            int wrong7 = 0;
            // At roomStep 0 only ord[0] is correct, so any other station trips the line.
            while (wrong7 == ord[0]) {
                wrong7++;
            }
            GameplaySmoke.Tap(m, switches[wrong7]);
            // Ticks idle commands in 0.02 s steps for 1 s of match time. The view keeps the trip
            // window open for 1.5 s, so every plate should show signTripped on each frame.
            float start = m.State.time;
            view.LateUpdate();
            bool red = true;
            while (m.State.time < start + 1.0f) {
                m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
                view.LateUpdate();
                foreach (var plate in view.signPlates) {
                    red = red && plate.sharedMaterial == view.signTripped;
                }
            }
            GameplaySmoke.Check(red, "S7 after a wrong start every sign plate stays red for at least 1 s");
        }
    }

    // Presentation for the Sewing Room, applied every frame off synced state:
    // each station's lamp shows it running (flashing red after a trip), its
    // NeedleBar bobs, Handwheel spins and Hum plays while running, and every
    // sign card rocks on its own slow phase.
    public sealed class SewingPuzzleView : MonoBehaviour
    {
        /// <summary>
        /// Per-station arrays: the loop over lamps also indexes lights, signPlates, needles, wheels
        /// and hums with the same i, so each needs at least as many entries as lamps.
        /// </summary>
        public Renderer[] lamps;
        public Light[] lights;
        [Tooltip("Per station: the machine's NeedleBar and Handwheel (may be empty).")]
        public Transform[] needles;
        [Tooltip("Per station: the machine's NeedleBar and Handwheel (may be empty).")]
        public Transform[] wheels;
        public Transform[] signs;
        public Renderer[] signPlates;
        public TextMesh[] signText;
        public AudioSource[] hums;
        [Tooltip("The four pictograms written on the whiteboard, and the material for each piece " +
                 "(indexed like SewingPuzzle.Parts).")]
        public Renderer[] boardIcons;
        public Material[] iconMats;
        public Material lampOff;
        public Material lampRunning;
        public Material lampTripped;
        public Material signLit;
        public Material signTripped;
        /// <summary>
        /// Used here only by the S6 check on sign text width.
        /// </summary>
        public float plateWidth = 1.2f;

        /// <summary>
        /// Rest positions recorded once, so the needle bob is added to a fixed home each frame
        /// instead of building up.
        /// </summary>
        Vector3[] needleHome;
        Quaternion[] signHome;
        /// <summary>
        /// The starting values of -1 make the first LateUpdate take the current round and seed as
        /// changes and refresh.
        /// </summary>
        int round = -1;
        int shownSeed = -1;
        int serial;
        /// <summary>
        /// A starting value of -99 keeps the trip window closed, since it would only last until
        /// time -97.5.
        /// </summary>
        float trippedAt = -99f;

        void Start()
        {
            // A null entry means the station has no needle, so its home stays at zero and its bob
            // is skipped.
            needleHome = new Vector3[needles.Length];
            for (int i = 0; i < needles.Length; i++) {
                if (needles[i]) {
                    needleHome[i] = needles[i].localPosition;
                }
            }
            signHome = new Quaternion[signs.Length];
            for (int i = 0; i < signs.Length; i++) {
                signHome[i] = signs[i].localRotation;
            }
            // One synthesized clip is shared by every hum source, and each source is set to loop.
            var clip = GameAudio.Synth("Sewing machine", 1f, 48f, 0.35f, true);
            foreach (var h in hums) {
                h.clip = clip;
                h.loop = true;
            }
        }

        public void LateUpdate()
        {
            MatchSnapshot s = MatchManager.Instance.State;
            // LateUpdate can be called directly, as RoomChecks does, before Unity has run Start,
            // so initialization happens here lazily.
            if (needleHome == null) {
                Start();
            }
            // A new round resets the serial baseline to the current value, so an event left from
            // the previous round is not read as a fresh trip.
            if (round != s.round) {
                round = s.round;
                serial = s.roomEventSerial;
                trippedAt = -99f;
            }
            // A changed serial means at least one new event. Only code 1 starts the trip window,
            // and if several events land between frames only the latest code is seen.
            if (serial != s.roomEventSerial) {
                serial = s.roomEventSerial;
                if (s.roomEvent == 1) {
                    trippedAt = s.time;
                }
            }

            // Board icons are reassigned only when the seed changes, not every frame.
            if (shownSeed != s.roomSeed) {
                shownSeed = s.roomSeed;
                int[] order = SewingPuzzle.Order(s.roomSeed);
                for (int i = 0; i < boardIcons.Length; i++) {
                    boardIcons[i].sharedMaterial = iconMats[order[i]];
                }
            }
            // The trip window runs for 1.5 s of match time: a trip at time 10.0 shows until 11.5.
            bool tripped = s.time < trippedAt + 1.5f;
            // Flashes at 4 Hz on wall-clock time: on for 0.125 s out of every 0.25 s.
            bool flash = Mathf.Repeat(Time.time * 4.0f, 1.0f) < 0.5f;
            for (int i = 0; i < lamps.Length; i++) {
                bool running = SewingPuzzle.Running(s, i);
                // While tripped, every lamp flashes red regardless of running state; otherwise
                // running stations are lit and the rest are off.
                Material lampMat = tripped ? (flash ? lampTripped : lampOff) : (running ? lampRunning : lampOff);
                if (lamps[i].sharedMaterial != lampMat) {
                    lamps[i].sharedMaterial = lampMat;
                }
                // A light is on whenever its lamp is not off: red for the tripped material, green
                // for running.
                lights[i].enabled = lampMat != lampOff;
                lights[i].color = lampMat == lampTripped ? new Color(1.0f, 0.1f, 0.05f) : new Color(0.3f, 1.0f, 0.4f);
                Material plateMat = tripped ? signTripped : signLit;
                if (signPlates[i].sharedMaterial != plateMat) {
                    signPlates[i].sharedMaterial = plateMat;
                }
                if (needles[i]) {
                    // The sine of t·12·2π bobs the needle 12 times a second, 0.015 m either side
                    // of its home.
                    needles[i].localPosition = needleHome[i] + (running ? Vector3.up * Mathf.Sin(Time.time * 12.0f * Mathf.PI * 2.0f) * 0.015f : Vector3.zero);
                }
                if (wheels[i] && running) {
                    // Two full turns per second around local Z, applied only while the station
                    // runs.
                    wheels[i].Rotate(0f, 0f, -720f * Time.deltaTime, Space.Self);
                }
                // Play and Stop are called only when the wanted state differs, so a running loop
                // is not restarted every frame.
                if (hums[i] && hums[i].isPlaying != running) {
                    if (running) {
                        hums[i].Play();
                    } else {
                        hums[i].Stop();
                    }
                }
            }
            for (int i = 0; i < signs.Length; i++) {
                // Each sign rocks ±3° about Z with a period of about 7.85 s (2π/0.8), offset by
                // 1.7 rad per sign so they move out of step.
                signs[i].localRotation = signHome[i] * Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 0.8f + i * 1.7f) * 3f);
            }
        }
    }

    // The Shipping Room. A manifest lists three parcels to load: 24 parcel switches (0..23),
    // 6 colour-coded pallets (24..29) and the trailer (30). roomStep is the hands: 0 empty,
    // k > 0 carrying parcel k-1.
    public sealed class ShippingPuzzle : RoomPuzzle
    {
        /// <summary>
        /// Parcel p belongs to group p / 4. Switch 24 + g is group g's pallet, and 30 is the
        /// trailer.
        /// </summary>
        public const int Parcels = 24;
        public const int Groups = 6;
        public const int PerGroup = 4;
        public const int Pallet0 = 24;
        public const int Trailer = 30;
        public const int Manifest = 3;
        /// <summary>
        /// XORed into the room seed before the manifest draw.
        /// </summary>
        const int Salt = 1441;
        public static readonly string[] Colours = { "RED", "ORANGE", "YELLOW", "GREEN", "BLUE", "PURPLE" };

        // The six groups' stripe colours — shared with the view.
        public static readonly Color[] Albedo =
        {
            new Color(0.90f, 0.08f, 0.05f),
            new Color(0.95f, 0.45f, 0.00f),
            new Color(0.95f, 0.80f, 0.00f),
            new Color(0.10f, 0.75f, 0.10f),
            new Color(0.05f, 0.30f, 0.95f),
            new Color(0.75f, 0.10f, 0.80f),
        };

        // The 24 parcels' label numbers, drawn from 10..99 by a fixed shuffle. Shared with the view.
        public static readonly int[] Labels = LabelTable();
        /// <summary>
        /// One-entry manifest cache, kept apart from the Sewing Room's cache.
        /// </summary>
        static int cachedSeed;
        static int[] cached;

        /// <summary>
        /// Shuffles the 90 numbers 10 to 99 with a fixed seed and keeps the first 24. The labels
        /// are therefore distinct and the same in every match.
        /// </summary>
        static int[] LabelTable()
        {
            var all = new int[90];
            for (int i = 0; i < 90; i++) {
                all[i] = 10 + i;
            }
            new SeedRng(911).Shuffle(all);
            var t = new int[Parcels];
            Array.Copy(all, t, Parcels);
            return t;
        }

        /// <summary>
        /// For example, parcel 13 is in group 3, GREEN.
        /// </summary>
        public static int Group(int parcel) => parcel / PerGroup;

        /// <summary>
        /// The number is padded to two digits, so if parcel 13's label were 47 its name would be
        /// "GREEN 47".
        /// </summary>
        public static string Name(int parcel) => $"{Colours[Group(parcel)]} {Labels[parcel]:00}";
        public override string LockedHint => "LOAD THE TRAILER";

        // Manifest parcels drawn from three DISTINCT pallet groups, cached on (seed).
        public static int[] ManifestFor(int seed)
        {
            if (cached != null && cachedSeed == seed) {
                return cached;
            }
            var rng = new SeedRng(seed ^ Salt);
            // The first three entries of a group permutation are three distinct groups. Within
            // each, rng.Range(PerGroup) picks the parcel: group 4 with a pick of 2 gives parcel
            // 4·4 + 2 = 18.
            int[] groups = rng.Permutation(Colours.Length);
            var r = new int[Manifest];
            for (int i = 0; i < Manifest; i++) {
                r[i] = groups[i] * PerGroup + rng.Range(PerGroup);
            }
            cachedSeed = seed;
            cached = r;
            return r;
        }

        public static bool OnManifest(int seed, int parcel) => Array.IndexOf(ManifestFor(seed), parcel) >= 0;

        // Delivered set, packed in roomBits bits 0..23.
        public static bool Delivered(MatchSnapshot s, int parcel) => (s.roomBits & (1 << parcel)) != 0;

        /// <summary>
        /// Gives -1 when the hands are empty, so callers check roomStep &gt; 0 first.
        /// </summary>
        public static int Carried(MatchSnapshot s) => s.roomStep - 1;
        /// <summary>
        /// Counts manifest parcels whose delivered bit is set, from 0 to 3; parcels outside the
        /// manifest never count.
        /// </summary>
        public static int Loaded(MatchSnapshot s)
        {
            int n = 0;
            foreach (int p in ManifestFor(s.roomSeed)) {
                if (Delivered(s, p)) {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Clears both the hands and the delivered bits, so a new attempt starts with nothing
        /// loaded.
        /// </summary>
        public override void Setup(MatchSnapshot s)
        {
            s.roomStep = 0;
            s.roomBits = 0;
        }

        /// <summary>
        /// Parcels can be taken only with empty hands and while not yet loaded. Only the pallet for
        /// the carried parcel's group accepts it back, and the trailer accepts anything carried.
        /// Carrying parcel 13 leaves just pallet switch 27 and the trailer usable.
        /// </summary>
        public override bool Available(int index, MatchSnapshot s)
        {
            if (s.roomSolved) {
                return false;
            }
            if (index < Pallet0) {
                return s.roomStep == 0 && !Delivered(s, index);
            }
            if (index < Trailer) {
                return s.roomStep > 0 && Group(Carried(s)) == index - Pallet0;
            }
            return s.roomStep > 0;
        }

        /// <summary>
        /// Built once when the type initializes. It relies on Colours and Labels, whose
        /// initializers appear earlier in the class and so run first.
        /// </summary>
        static readonly string[] PickUp = BuildPrompts("HOLD E — PICK UP ");

        static string[] BuildPrompts(string prefix)
        {
            var a = new string[Parcels];
            for (int i = 0; i < Parcels; i++) {
                a[i] = $"{prefix}{Name(i)}";
            }
            return a;
        }

        public override string Prompt(int index, MatchSnapshot s)
        {
            if (index < Pallet0) {
                if (Delivered(s, index)) {
                    return "LOADED";
                }
                // Once a parcel is in hand, every other parcel shows HANDS FULL instead of its
                // pick-up prompt (H2).
                return s.roomStep <= 0 ? PickUp[index] : "HANDS FULL";
            }
            if (index < Trailer) {
                return s.roomStep > 0 && Group(Carried(s)) == index - Pallet0
                    ? "HOLD E — PUT PARCEL BACK"
                    : $"PALLET G{index - Pallet0 + 1} — {Colours[index - Pallet0]}";
            }
            return s.roomStep <= 0 ? "TRAILER 7" : "HOLD E — LOAD PARCEL";
        }

        public override float Seconds(int index) => 1.0f;

        /// <summary>
        /// Pick-up and put-back record event 5. At the trailer, a parcel not on the manifest
        /// records event 1 and stays in hand; a manifest parcel sets its bit, empties the hands,
        /// records event 2 and solves the room on the third delivery. Use does not recheck
        /// conditions; Available guards them.
        /// </summary>
        public override void Use(MatchManager m, int index)
        {
            var s = m.State;
            if (index < Pallet0) {
                // Storing the parcel plus one keeps 0 free to mean empty hands, so parcel 0 is
                // stored as 1.
                s.roomStep = index + 1;
                Event(s, 5);
                return;
            }
            if (index < Trailer) {
                s.roomStep = 0;
                Event(s, 5);
                return;
            }
            int parcel = Carried(s);
            if (!OnManifest(s.roomSeed, parcel)) {
                Event(s, 1);
                return;
            }
            // For example, delivering parcel 18 sets bit 1 << 18; all 24 parcels fit in the low
            // bits.
            s.roomBits |= 1 << parcel;
            s.roomStep = 0;
            Event(s, 2);
            if (Loaded(s) == Manifest) {
                s.roomSolved = true;
            }
        }

        // Carriers do not sprint.
        public override void FilterHumanCommand(MatchManager m, ref PlayerCommand c)
        {
            // Clears the sprint request before it is applied, for as long as a parcel is carried
            // (H3).
            if (m.State.roomStep > 0) {
                c.sprint = false;
            }
        }

        public override void OnHumanDied(MatchManager m)
        {
            // The carried parcel's bit was never set, so emptying the hands makes it available
            // again on its pallet (H6).
            if (m.State.roomStep > 0) {
                m.State.roomStep = 0;
                Event(m.State, 5);
            }
        }

        public override bool DipsLamps(int roomEvent) => roomEvent == 4;

        // A carried parcel makes the Human's steps heavy.
        public override bool HeavySteps(MatchSnapshot s) => s.roomStep > 0;

        /// <summary>
        /// Reports 0, 2, 4 or 6 for zero to three parcels loaded.
        /// </summary>
        public override int Progress(MatchSnapshot s) => Loaded(s) * 2;
        public override string Notice(int roomEvent) =>
            roomEvent == 2 ? "LOADED" :
            roomEvent == 1 ? "NOT ON THE MANIFEST" :
            null;
        public override string ClickSound => "click";

        public override string WorldText(Readable r, MatchSnapshot s)
        {
            var m = ManifestFor(s.roomSeed);
            return $"Load these 3 parcels:\n{Name(m[0])}\n{Name(m[1])}\n{Name(m[2])}\n\n" +
                $"Find each pallet by its colour,\ncarry it to the trailer.";
        }

        public override void DrawRead(Rect page, Readable r, MatchSnapshot s)
        {
            var m = ManifestFor(s.roomSeed);
            Write(page, "MANIFEST — TRAILER 7", $"STILL TO LOAD TONIGHT:\n\n{Name(m[0])}\n{Name(m[1])}\n{Name(m[2])}\n\n" +
                "Find the pallet by its colour, then the number.");
        }

        /// <summary>
        /// The bot reads the manifest first. With a parcel in hand it goes to the trailer if the
        /// parcel is on the manifest, and otherwise to that parcel's pallet to put it back. With
        /// empty hands it picks the nearest undelivered manifest parcel, and returns the default
        /// goal when none are left.
        /// </summary>
        public override BotGoal NextBotGoal(MatchManager m, BotMemory memory)
        {
            var s = m.State;
            if (!memory.read.Contains(readables[0])) {
                return BotGoal.Read(readables[0]);
            }
            if (s.roomStep > 0) {
                int c = Carried(s);
                return BotGoal.Use(OnManifest(s.roomSeed, c) ? switches[Trailer] : switches[Pallet0 + Group(c)]);
            }
            Interactable best = null;
            float bestD = float.MaxValue;
            foreach (int p in ManifestFor(s.roomSeed)) {
                if (Delivered(s, p)) {
                    continue;
                }
                // Squared distance gives the same nearest parcel as true distance without a square
                // root.
                float d = (switches[p].transform.position - s.human.position).sqrMagnitude;
                if (d < bestD) {
                    bestD = d;
                    best = switches[p];
                }
            }
            return best ? BotGoal.Use(best) : default;
        }

        public override string Describe(int seed)
        {
            var m = ManifestFor(seed);
            return $"{Name(m[0])}, {Name(m[1])}, {Name(m[2])}";
        }

        /// <summary>
        /// Self-tests through GameplaySmoke on a live match, run in order: H3 to H6 build on the
        /// hands and events left by the steps before them.
        /// </summary>
        public override void RoomChecks(MatchManager m)
        {
            // H1 — the manifest draws 3 parcels from 3 distinct pallet groups over 50 seeds.
            bool distinct = true;
            for (int seed = 1; seed <= 50; seed++) {
                // Multiplying by 4093 spreads the 50 test seeds; like the Sewing test, this
                // replaces the static cache.
                var man = ManifestFor(seed * 4093);
                distinct = distinct && Group(man[0]) != Group(man[1]) && Group(man[1]) != Group(man[2]) && Group(man[0]) != Group(man[2]);
            }
            GameplaySmoke.Check(distinct, "H1 the manifest is 3 parcels in 3 different pallet groups (50 seeds)");

            // H2 — pick-up: parcel + 1, and every other parcel says HANDS FULL instead of pickup.
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            int[] manifest = ManifestFor(m.State.roomSeed);
            int held = manifest[0];
            GameplaySmoke.Tap(m, switches[held]);
            bool handsFull = true;
            for (int i = 0; i < Pallet0; i++) {
                if (i != held) {
                    handsFull = handsFull && Prompt(i, m.State) == "HANDS FULL" && !Available(i, m.State);
                }
            }
            GameplaySmoke.Check(m.State.roomStep == held + 1 && handsFull, "H2 picking up sets roomStep to the parcel + 1, and every other parcel says HANDS FULL");

            // H3 — carrying a parcel blocks sprinting.
            for (int i = 0; i < 60; i++) {
                var run = new PlayerCommand();
                run.move = Vector2.up;
                run.sprint = true;
                run.yaw = m.State.human.yaw;
                m.Tick(run, GameplaySmoke.Idle(m.State.teddy), 0.02f);
            }
            GameplaySmoke.Check(!m.State.human.sprinting, "H3 carrying a parcel blocks sprinting");

            // H5 — a matching pallet takes the parcel back and empties the hands.
            GameplaySmoke.Tap(m, switches[Pallet0 + Group(held)]);
            GameplaySmoke.Check(m.State.roomStep == 0, "H5 putting a parcel back at its own pallet empties the hands");

            // H4 — the trailer refuses a parcel not on the manifest (still carried).
            int off = 0;
            // Takes the lowest parcel not on the manifest. The hands are empty after H5, so it can
            // be picked up.
            while (OnManifest(m.State.roomSeed, off)) {
                off++;
            }
            GameplaySmoke.Tap(m, switches[off]);
            // Recording the serial lets the check confirm that the trailer raised exactly one
            // event.
            int offered = m.State.roomEventSerial;
            GameplaySmoke.Tap(m, switches[Trailer]);
            GameplaySmoke.Check(m.State.roomStep == off + 1 && m.State.roomEvent == 1 &&
                                m.State.roomEventSerial == offered + 1 && !Delivered(m.State, off),
                             "H4/H12 the trailer refuses a parcel not on the manifest (authority event 1, still carrying)");

            // H6 — the carrier dies, the parcel goes back on its pallet.
            m.DebugCommand(RoomDebugCommand.KillHuman);
            GameplaySmoke.Check(m.State.roomStep == 0 && Available(off, m.State), "H6 the Human dying while carrying drops the parcel back on its pallet");
            // Waits out the respawn time with 0.2 s to spare before the deliveries.
            GameplaySmoke.Advance(m, m.settings.respawnSeconds + 0.2f);

            // H7/H8 — load and check the tally, the board strikes three times.
            var view = UnityEngine.Object.FindFirstObjectByType<ShippingPuzzleView>();
            bool tallyOk = true;
            bool boardOk = true;
            // Delivers each manifest parcel in turn. After delivery got, the tally should read got
            // + 1 of 3 and strikes 0 to got should be shown.
            for (int got = 0; got < Manifest; got++) {
                GameplaySmoke.Tap(m, switches[manifest[got]]);
                GameplaySmoke.Tap(m, switches[Trailer]);
                view.LateUpdate();
                tallyOk = tallyOk && view.tally.text == $"LOADED {got + 1}/3";
                for (int k = 0; k < Manifest; k++) {
                    boardOk = boardOk && view.strikes[k].enabled == (k <= got);
                }
            }
            GameplaySmoke.Check(m.State.roomSolved, "H7 three deliveries solve the room");
            GameplaySmoke.Check(tallyOk && boardOk, "H8/H11 the trailer tally and the dispatch board's strike-throughs follow each delivery");

            // H9 — all 72 label numbers match the label table.
            bool numbers = view.labelNumbers.Length == Parcels * 3;
            for (int i = 0; i < view.labelNumbers.Length; i++) {
                numbers = numbers && view.labelNumbers[i].text == Labels[i / 3].ToString("00");
            }
            GameplaySmoke.Check(numbers, "H9 every parcel's label number matches the label table");

            // H10 — each parcel's stripe carries its group's colour; the six are far apart in hue.
            bool stripes = view.labelStripes.Length == Parcels * 3;
            for (int i = 0; i < view.labelStripes.Length; i++) {
                // Stripes use the same three-per-parcel layout, each needing its parcel's group
                // colour.
                stripes = stripes && view.labelStripes[i].sharedMaterial.color == Albedo[Group(i / 3)];
            }
            bool contrast = true;
            for (int a = 0; a < Groups; a++) {
                for (int b = a + 1; b < Groups; b++) {
                    Color.RGBToHSV(Albedo[a], out float h1, out _, out _);
                    Color.RGBToHSV(Albedo[b], out float h2, out _, out _);
                    // DeltaAngle measures the short way round the hue circle, so hues of 342° and
                    // 18° are 36° apart, not 324°.
                    float hue = Mathf.Abs(Mathf.DeltaAngle(h1 * 360f, h2 * 360f));
                    // Rec. 709 luminance weights. A pair close in hue still passes if their
                    // luminances differ by at least 0.2.
                    float lum1 = 0.2126f * Albedo[a].r + 0.7152f * Albedo[a].g + 0.0722f * Albedo[a].b;
                    float lum2 = 0.2126f * Albedo[b].r + 0.7152f * Albedo[b].g + 0.0722f * Albedo[b].b;
                    contrast = contrast && (hue >= 60f || Mathf.Abs(lum1 - lum2) >= 0.2f);
                }
            }
            GameplaySmoke.Check(stripes && contrast, "H10 each parcel's stripe is its group colour, and the 6 group colours are far apart in hue");

            // H13 — the Human's own held parcel in first person: small, low right, label readable.
            var cam = UnityEngine.Object.FindFirstObjectByType<PlayerView>().cameraView;
            var held13 = view.carriedFirstPerson;
            // Uses the bounds of the held parcel's first child renderer; the loop projects its
            // eight corners into the viewport.
            var ob = held13.GetChild(0).GetComponent<Renderer>().bounds;
            float minX = 1f, maxX = 0f, minY = 1f, maxY = 0f;
            for (int i = 0; i < 8; i++) {
                // The three low bits of i pick a sign per axis: i = 5 (binary 101) gives the
                // corner (+x, −y, +z).
                Vector3 v = cam.WorldToViewportPoint(ob.center + Vector3.Scale(ob.extents,
                    new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1)));
                minX = Mathf.Min(minX, v.x);
                maxX = Mathf.Max(maxX, v.x);
                minY = Mathf.Min(minY, v.y);
                maxY = Mathf.Max(maxY, v.y);
            }
            // The share of the screen covered by the projected box after clamping to the viewport:
            // a box 0.3 wide and 0.3 tall covers 0.09.
            float cover = (Mathf.Clamp01(maxX) - Mathf.Clamp01(minX)) * (Mathf.Clamp01(maxY) - Mathf.Clamp01(minY));
            var labelT = view.carriedLabelFirst.transform;
            Vector3 c0 = cam.WorldToViewportPoint(labelT.position);
            // Points 5 cm along the label's right and up axes. For readable text, right must
            // project further right and up must project higher (checked in H13).
            Vector3 cR = cam.WorldToViewportPoint(labelT.position + labelT.right * 0.05f);
            Vector3 cU = cam.WorldToViewportPoint(labelT.position + labelT.up * 0.05f);
            // H14 — the trailer's LOADED n/3 tally, seen from a stand point 1.4 m in front of the trailer.
            var dock = switches[Trailer].transform;
            // The stand point is the trailer's position dropped to the floor, moved 1.4 m along
            // its flattened forward and raised to 1.6 m.
            Vector3 at14 = new Vector3(dock.position.x, 0f, dock.position.z) + GameplaySmoke.Flat(dock.forward) * 1.4f + Vector3.up * 1.6f;
            // The camera pose is saved and restored around the H14 projection so the player's view
            // is left as it was.
            Vector3 keep = cam.transform.position;
            Quaternion keep14 = cam.transform.rotation;
            cam.transform.SetPositionAndRotation(at14, Quaternion.LookRotation(switches[Trailer].GetComponentInChildren<Collider>().bounds.center - at14));
            Vector3 tv = cam.WorldToViewportPoint(view.tally.transform.position);
            cam.transform.SetPositionAndRotation(keep, keep14);
            // A positive z means the tally is in front of the camera, and it must sit within the
            // middle 80% of the viewport on both axes.
            GameplaySmoke.Check(tv.z > 0f && tv.x > 0.1f && tv.x < 0.9f && tv.y > 0.1f && tv.y < 0.9f,
                $"H14 the LOADED n/3 tally is in view from the trailer stand point (viewport {tv.x:0.00}, {tv.y:0.00})");
            // The held parcel must be parented to the camera and cover no more than 12% of the
            // screen. Its label origin must sit in the lower-right quarter, reading left to right
            // and upright.
            GameplaySmoke.Check(held13.parent == cam.transform && cover <= 0.12f && c0.x > 0.5f && c0.y < 0.5f && cR.x > c0.x && cU.y > c0.y,
                $"H13 the held parcel covers {cover:P0} of the view (<= 12%), low right, and its label reads left to right and upright");
        }
    }
}

using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// Engine-side for PackagingPuzzle's props: the lever panels and their overhead
    /// gate signs, the diverter gates and lever arms, the screen above SEND, the dock
    /// lamps, the belt's cartons and the parcel riding to its dock.
    /// MonoBehaviour belongs here, never in the rules file.
    /// </summary>
    public sealed class PackagingPuzzleView : MonoBehaviour
    {
        public TextMesh[] leverPanels;                // one panel per lever, both outcomes with the live one lit
        public TextMesh[] gateSigns;                  // the arrow over each gate, following its bit
        public Transform[] paddles;                   // the diverter gates, turned ±35° from their authored pose by their bit
        public Transform[] leverArms;                 // the lever handles, thrown the same way
        public TextMesh screen;                       // the board above SEND — the customer, or the committed dock during the ride
        public Transform[] cartons;                   // the belt's filler cartons, routed by the gates as they pass
        public Transform orderBox;                    // the parcel — shown only during the ride
        public float beltY = 3.3f;                    // the belt's height
        public float cartonEvery = 3f;
        public float beltSpeed = 1.2f;

        float[] paddleAngle;    // the gates' current turn, eased toward -35 / +35
        Quaternion[] paddleHome; // the gates' authored rotation, read once at Start
        float[] leverAngle;     // the handles' current throw, same as the paddles
        Quaternion[] leverHome;
        int shownGates = -1;
        int shownSeed = -1;
        int shownScreen = -1;
        int round = -1;
        int serial;
        int lastBeep = -1;            // the jam's last five seconds beep once each
        public AudioSource beeper;    // the diverter's speaker — null means no beep
        int lampDock = -1;            // the dock the last verdict concerned
        bool lampGood;                // true = the parcel landed, false = wrong dock
        float lampUntil;
        public Renderer[] dockLamps;  // one lamp per dock
        public Material lampOff, lampRed, lampGreen;
        AudioClip beep;
        float[] cartonBorn;     // when each carton entered the belt
        int[] cartonEast, cartonSouth; // each carton's route, read from the gates as it passes each diverter; -1 = not yet
        /// <summary>
        /// Path length by the final leg: 17 along the belt and cross rail, then 13 north or 11
        /// south, then a 1.5 drop. North gives 31.5 and south 29.5; Point uses the same
        /// breakpoints.
        /// </summary>
        static float Length(bool north) => 17 + (north ? 13 : 11) + 1.5f; // belt, side rail, then the drop
        void Start()
        {
            paddleAngle = new float[paddles.Length];
            leverAngle = new float[leverArms.Length];
            paddleHome = new Quaternion[paddles.Length];
            for (var i = 0; i < paddles.Length; i++) if (paddles[i]) paddleHome[i] = paddles[i].localRotation;
            leverHome = new Quaternion[leverArms.Length];
            for (var i = 0; i < leverArms.Length; i++) if (leverArms[i]) leverHome[i] = leverArms[i].localRotation;
            cartonBorn = new float[cartons.Length];
            cartonEast = new int[cartons.Length];
            cartonSouth = new int[cartons.Length];
            for (var i = 0; i < cartons.Length; i++)
            {
                // Births are staggered back in time so the belt starts full. With 3 cartons and
                // cartonEvery 3 they are -9, -6 and -3, so at 1.2 speed they start at 10.8, 7.2
                // and 3.6 along the path.
                cartonBorn[i] = -cartonEvery * (cartons.Length - i); // already running before the player walked in
                cartonEast[i] = cartonSouth[i] = -1;
            }
            beep = GameAudio.Synth("Jam beep", 0.12f, 1400f, 0.05f, false);
        }
        public void LateUpdate()
        {
            var s = MatchManager.Instance.State;
            // LateUpdate is public and can run before Start, so the arrays are built on demand.
            if (paddleAngle == null) Start();
            // On a new round, the current serial is adopted without reacting, so an event from the
            // previous round can't light a lamp.
            if (round != s.round) { round = s.round; serial = s.roomEventSerial; lampUntil = 0; }
            // The committed dock is in roomBits bits 3–4. A wrong dock (event 1) lights red. Event
            // 2 lights green only once the room is solved. Either way the lamp holds for 3 s.
            if (serial != s.roomEventSerial) { serial = s.roomEventSerial; if (s.roomEvent == 1 || (s.roomEvent == 2 && s.roomSolved)) { lampDock = s.roomBits >> 3 & 3; lampGood = s.roomEvent == 2; lampUntil = s.time + 3f; } }
            var gates = s.roomBits & 0b111;
            if (gates != shownGates)
            {
                shownGates = gates;  // a flip is on screen the same frame it's heard
                for (var i = 0; i < leverPanels.Length; i++)
                {
                    var g = gates >> i & 1;
                    leverPanels[i].text = PackagingPuzzle.PanelText(i, g);
                    gateSigns[i].text = PackagingPuzzle.SignText(i, g);
                }
            }
            // Stored as dock + 1 so 0 can mean "not in transit" and the screen redraws when either
            // the seed or the transit state changes.
            var transit = PackagingPuzzle.InTransit(s) ? 1 + (s.roomBits >> 3 & 3) : 0;
            if (shownSeed != s.roomSeed || shownScreen != transit)
            {
                shownSeed = s.roomSeed;
                shownScreen = transit;
                screen.text = transit > 0 ? PackagingPuzzle.ScreenInTransit(s.roomSeed, transit - 1) : PackagingPuzzle.Screen(s.roomSeed);
            }
            // Lever arms share the paddles' index, so leverArms needs at least as many entries as
            // paddles.
            for (var i = 0; i < paddles.Length; i++)
            {
                var want = (gates >> i & 1) == 0 ? -35f : 35f;
                // At 233.33°/s, a full -35° to +35° swing takes 0.3 s.
                paddleAngle[i] = Mathf.MoveTowards(paddleAngle[i], want, 233.33333f * Time.deltaTime);
                leverAngle[i] = Mathf.MoveTowards(leverAngle[i], want, 233.33333f * Time.deltaTime);
                if (paddles[i]) paddles[i].localRotation = paddleHome[i] * Quaternion.Euler(0, paddleAngle[i], 0);
                if (leverArms[i]) leverArms[i].localRotation = leverHome[i] * Quaternion.Euler(leverAngle[i], 0, 0);
            }
            for (var i = 0; i < dockLamps.Length; i++)
            {
                var want = s.time < lampUntil && i == lampDock ? (lampGood ? lampGreen : lampRed) : lampOff;
                if (dockLamps[i].sharedMaterial != want) dockLamps[i].sharedMaterial = want;
            }
            // Cartons run on the local clock and read the gates live. They are scenery, not synced
            // state.
            var t = Time.time;
            for (var i = 0; i < cartons.Length; i++)
            {
                var d = (t - cartonBorn[i]) * beltSpeed;
                // When a carton passes its path's end, it is pushed one full cycle (cartonEvery ×
                // count) into the future. That keeps the spacing. The recomputed d can be
                // negative, which hides the carton until its slot comes round. Its route is
                // cleared so the gates can be read again.
                if (d > Length(cartonSouth[i] == 0)) { cartonBorn[i] += cartonEvery * cartons.Length; cartonEast[i] = cartonSouth[i] = -1; d = (t - cartonBorn[i]) * beltSpeed; }
                var on = d >= 0;
                cartons[i].gameObject.SetActive(on);
                if (on)
                {
                    // The route is latched when the carton reaches each junction: bit 0 at 7, then
                    // bit 1 (west) or bit 2 (east) at 17. A gate flipped afterwards doesn't move a
                    // carton already past it.
                    if (cartonEast[i] < 0 && d >= 7f) cartonEast[i] = gates & 1;
                    if (cartonSouth[i] < 0 && d >= 17f) cartonSouth[i] = cartonEast[i] == 0 ? gates >> 1 & 1 : gates >> 2 & 1;
                    // An unset route (-1) reads as west and north, but Point ignores those flags
                    // before the junction where they get set.
                    cartons[i].localPosition = Point(d, cartonEast[i] == 1, cartonSouth[i] != 1);
                }
            }
            var show = PackagingPuzzle.InTransit(s);
            orderBox.gameObject.SetActive(show);
            if (show)
            {
                var dock = s.roomBits >> 3 & 3;
                // Dock numbering: bit 1 picks east (2, 3), and even docks go north (0 west-north,
                // 1 west-south, 2 east-north, 3 east-south).
                var east = dock >= 2; var north = dock == 0 || dock == 2;
                // roomTimer is when the ride ends, so the ride began Ride seconds earlier. For
                // example, with Ride 4 and roomTimer 20, time 18 gives p = 0.5.
                var p = Mathf.Clamp01((s.time - (s.roomTimer - PackagingPuzzle.Ride)) / PackagingPuzzle.Ride);
                orderBox.localPosition = Point(p * Length(north), east, north);
            }
            if (PackagingPuzzle.Jammed(s))
            {
                // Whole seconds left, rounded up. For example, 4.3 s left gives 5, so one beep
                // sounds as each of 5, 4, 3, 2, 1 is reached.
                var n = Mathf.CeilToInt(s.roomTimer - s.time);
                if (n <= 5 && n != lastBeep && beeper) { lastBeep = n; beeper.PlayOneShot(beep, 0.7f); }
            }
            else lastBeep = -1; // re-armed for the next jam
        }
        /// <summary>
        /// Maps distance along the path to a belt-local position: z 7→14 on the inbound belt, then
        /// x out to ±10 on the cross rail, then z ±len along the side, then a 1.5 drop with a 0.6
        /// forward drift. For example, dist 20 going east-north gives (10, beltY, 17).
        /// </summary>
        Vector3 Point(float dist, bool east, bool north)
        {
            if (dist < 7f) return new Vector3(0, beltY, 7 + dist);
            var x = east ? 1f : -1f;
            if (dist < 17f) return new Vector3(x * (dist - 7), beltY, 14);
            var len = north ? 13f : 11f;
            var rest = dist - 17;
            var z = north ? 14 + Mathf.Min(rest, len) : 14 - Mathf.Min(rest, len);
            if (rest <= len) return new Vector3(x * 10, beltY, z);
            var fall = Mathf.Min(rest - len, 1.5f);
            return new Vector3(x * 10, beltY - fall, z + (north ? fall : -fall) * 0.6f);
        }
    }
}

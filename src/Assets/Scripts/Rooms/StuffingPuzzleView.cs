/*
 * Draws the stuffing puzzle from MatchSnapshot on each LateUpdate. Home poses are cached in Start,
 * and the pipe pieces are rebuilt only when the crossing mask changes. Lamps, needles, shaking,
 * wheel turns and hum are then set from the full hopper, the blowback bit and roomStep. Blowback
 * (event 4) plays one burst per new roomEventSerial, at the valve nearest the Human.
 */
using UnityEngine;

namespace TeddyGame
{
    // Four hoppers with red FULL lamps and gauge needles, straight or crossing pipes, four valves
    // with lamps and wheels, and a ready lamp.
    public sealed class StuffingPuzzleView : MonoBehaviour
    {
        /// <summary>
        /// needles and hoppers are read per hopper index; lanes, wheels and valves are read per
        /// valve-lamp index. Each must be at least as long as the array its loop runs over.
        /// </summary>
        public Transform[] needles, hoppers, lanes, wheels;
        public Renderer[] hopperLamps, valveLamps;
        public Renderer readyLamp;
        public GameObject[] straights, crossings;
        public SynthLoop[] rumbles;              // hum while a hopper is full
        public ParticleSystem[] bursts;          // blowback spill, at the valve nearest the Human
        public Interactable[] valves;            // the valve switches, in order
        public Material lampOff, lampRed, lampGreen;

        Vector3[] hopperHome, laneHome;
        Quaternion[] wheelHome;

        /// <summary>
        /// Home poses are cached so that shaking and wheel turns are offsets from a fixed base
        /// instead of building up frame after frame.
        /// </summary>
        void Start()
        {
            hopperHome = new Vector3[hoppers.Length];
            for (int i = 0; i < hoppers.Length; i++) hopperHome[i] = hoppers[i].localPosition;
            laneHome = new Vector3[lanes.Length];
            for (int i = 0; i < lanes.Length; i++) laneHome[i] = lanes[i].localPosition;
            wheelHome = new Quaternion[wheels.Length];
            for (int i = 0; i < wheels.Length; i++)
                if (wheels[i]) wheelHome[i] = wheels[i].localRotation;
        }

        int shownBits = -1, round = -1;
        int serial;

        public void LateUpdate()
        {
            MatchManager m = MatchManager.Instance;
            MatchSnapshot s = m.State;
            // RoomChecks also calls LateUpdate directly, so this makes sure the home poses exist
            // first.
            if (hopperHome == null) Start();
            // A new round takes the current serial without reacting to it, so an event from the
            // previous round doesn't replay.
            if (round != s.round) { round = s.round; serial = s.roomEventSerial; }
            if (serial != s.roomEventSerial)
            {
                serial = s.roomEventSerial;
                if (s.roomEvent == 4)
                {
                    int at = Nearest(s.human.position);
                    if (bursts[at]) bursts[at].Play();
                }
            }
            // Masked with 7 so that setting or clearing the blowback bit doesn't rebuild the
            // pipes.
            if (shownBits != (s.roomBits & 7))
            {
                shownBits = s.roomBits & 7;
                ShowCrossings(shownBits);
            }
            int full = StuffingPuzzle.Full(s.roomSeed), valve = StuffingPuzzle.TargetValve(s);
            // half is true for the first 0.5 s of every second, so while blown the full hopper's
            // lamp blinks once a second.
            bool blown = StuffingPuzzle.Blown(s), half = Mathf.Repeat(s.time, 1f) < 0.5f;
            for (int i = 0; i < hoppers.Length; i++)
            {
                bool isFull = i == full;
                Set(hopperLamps[i], isFull && (!blown || half) ? lampRed : lampOff);
                // The full hopper's needle sits near 300 degrees with a 4 degree flutter; the
                // others rest at 20.
                if (needles[i]) needles[i].localRotation = Quaternion.Euler(0, 0, -(isFull ? 300 + Mathf.Sin(Time.time * 23 + i) * 4 : 20));
                hoppers[i].localPosition = hopperHome[i] + (isFull ? new Vector3(Mathf.Sin(Time.time * 126), 0, Mathf.Cos(Time.time * 131)) * 0.003f : Vector3.zero);
                // Only the full hopper's loop plays.
                if (rumbles[i] && rumbles[i].Source && rumbles[i].Source.isPlaying != isFull)
                {
                    if (isFull) rumbles[i].Source.Play(); else rumbles[i].Source.Stop();
                }
            }
            // A wheel turns with the hold progress while its valve is the interaction target, and
            // stays turned once its valve feeds the line.
            Interactable held = m.interaction.Target(m);
            for (int i = 0; i < valveLamps.Length; i++)
            {
                Set(valveLamps[i], blown ? lampRed : s.roomStep == 1 && i == valve ? lampGreen : lampOff);
                if (wheels[i])
                {
                    // A finished hold gives 720 degrees, two full turns, and the feeding valve's
                    // wheel stays there.
                    float along = held == valves[i] ? s.interactionProgress : s.roomStep == 1 && i == valve ? 1 : 0;
                    wheels[i].localRotation = wheelHome[i] * Quaternion.Euler(0, along * 720, 0);
                }
                // Only lanes carrying flow from the full hopper vibrate, and only once the line is
                // fed.
                lanes[i].localPosition = laneHome[i] + (s.roomStep == 1 && Lane(i, full, s.roomBits) ? Vector3.up * Mathf.Sin(Time.time * 90 + i) * 0.005f : Vector3.zero);
            }
            Set(readyLamp, s.roomStep == 1 ? lampGreen : lampOff);
        }

        void ShowCrossings(int bits)
        {
            for (int i = 0; i < straights.Length; i++)
                straights[i].SetActive(StuffingPuzzle.Target(i, bits) == i);
            for (int i = 0; i < crossings.Length; i++)
                crossings[i].SetActive((bits >> i & 1) != 0);
        }

        // Whether a lane carries flow from the full hopper: its own line or the one it crosses to.
        static bool Lane(int lane, int full, int bits)
        {
            return lane == full || lane == StuffingPuzzle.Target(full, bits & 7);
        }

        int Nearest(Vector3 p)
        {
            int at = 0;
            float best = float.MaxValue;
            for (int i = 0; i < valves.Length; i++)
            {
                float d = (valves[i].transform.position - p).sqrMagnitude;
                // Strict less-than keeps the earlier valve on a tie, and with no valves the result
                // is 0.
                if (d < best) { best = d; at = i; }
            }
            return at;
        }

        static void Set(Renderer r, Material m)
        {
            // A null renderer is skipped, and a material is assigned only when it differs.
            if (r && r.sharedMaterial != m) r.sharedMaterial = m;
        }
    }
}

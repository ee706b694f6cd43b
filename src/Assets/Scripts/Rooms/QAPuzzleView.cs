/*
 * Drives the QA room's props, lights and sounds from the match snapshot each frame. LateUpdate
 * reads MatchManager.Instance.State and the crusher's phase to set lamp materials, the platen's
 * height and one-shot sounds. It then uses QAPuzzle.Current and SecondsLeft to light the current
 * station's beacon and PASS button, fill the repeaters and screen, and tick through the last five
 * seconds. A new room event 1 starts a two-second red flash on every beacon. LateUpdate builds its
 * clips by calling Start if they are missing, so it can be called directly before Start has run,
 * as QAPuzzle's room checks do.
 */
using UnityEngine;

namespace TeddyGame
{
    public sealed class QAPuzzleView : MonoBehaviour
    {
        /// <summary>
        /// Prebuilds the strings "0" to "99", so a repeater can show its seconds by lookup rather
        /// than by formatting a new string on each change.
        /// </summary>
        static string[] BuildNumbers()
        {
            var numbers = new string[100];
            for (int i = 0; i < numbers.Length; i++)
                numbers[i] = i.ToString();
            return numbers;
        }

        static readonly string[] Numbers = BuildNumbers();

        public RoomHazard crusher;
        public Renderer[] signals;                  // the crusher's lamps
        public Material lightGreen, lightRed, lightOff;
        public Transform platen;
        public ParticleSystem sparks;
        public AudioSource crusherSound;
        public AudioSource tickSound;

        public Renderer[] beaconDomes;              // one per station (stretch, xray, drop, crush)
        public Renderer[] passButtons;
        public Light[] beaconLights;
        public Material beaconAmber, beaconRed, beaconOff;
        public Material buttonLit, buttonDark;
        public TextMesh[] repeaters;
        public TextMesh screen;

        [Tooltip("Station props animated for life (may be empty): the stretch rig's clamps.")]
        public Transform clampL, clampR;
        /// <summary>
        /// Authored local positions, captured in Start; the animations offset from these, so the
        /// motion never drifts.
        /// </summary>
        Vector3 platenHome, clampLHome, clampRHome;
        /// <summary>
        /// Crusher phase from the previous frame, so a sound fires only on the frame the phase
        /// crosses its threshold.
        /// </summary>
        float lastPhase;
        /// <summary>
        /// Last roomEventSerial handled; any difference means a new room event has arrived.
        /// </summary>
        int serial;
        AudioClip whine, slam, tick;

        void Start()
        {
            if (platen) platenHome = platen.localPosition;
            if (clampL) clampLHome = clampL.localPosition;
            if (clampR) clampRHome = clampR.localPosition;
            whine = GameAudio.Synth("Hydraulic whine", 0.5f, 520f, 0.20f, false);
            slam = GameAudio.Synth("Crusher slam", 0.5f, 45f, 0.85f, false);
            tick = GameAudio.Synth("Timer tick", 0.06f, 2000f, 0.1f, false);
        }

        public void LateUpdate()
        {
            var s = MatchManager.Instance.State;
            // A null clip means Start has not run yet, so it runs here first.
            if (whine == null) Start();
            // New match: forget the previous round's fail flash.
            if (round != s.round)
            {
                // On a new round, adopt the current serial so the old round's last event is not
                // replayed as a fresh fail.
                round = s.round;
                serial = s.roomEventSerial;
                failedAt = -99f;
            }
            if (serial != s.roomEventSerial)
            {
                serial = s.roomEventSerial;
                if (s.roomEvent == 1)      // QA test failed: the lamps flash red for a beat
                    failedAt = s.time;
            }
            // The lamp schedule matches QAPuzzle's Q10 check: green below 2.4, dark to 2.9, red to
            // 3.4, then dark. For example, phase 3.0 shows red.
            float phase = crusher.Phase(s.time);
            Material show = phase < 2.4f ? lightGreen
                : phase < 2.9f ? lightOff
                : phase < 3.4f ? lightRed : lightOff;
            foreach (var r in signals)
                if (r.sharedMaterial != show) r.sharedMaterial = show;
            if (platen)
            {
                // Shakes through red, slams down by 3.45, holds until 3.6,
                // then rises back by 4.
                float r = phase < 2.9f ? 0f
                    : phase < 3.4f ? 0.02f * Mathf.Abs(Mathf.Sin(phase * 60f))
                    : phase < 3.45f ? Mathf.InverseLerp(3.4f, 3.45f, phase)
                    : phase < 3.6f ? 1f : 1f - Mathf.InverseLerp(3.6f, 4f, phase);
                // r = 0 holds the platen up at y 3.27, and r = 1 brings it down to 0.52. At phase
                // 3.425, r is 0.5, which gives y ≈ 1.895.
                platen.localPosition = new Vector3(platenHome.x, Mathf.Lerp(3.27f, 0.52f, r), platenHome.z);
            }
            // When the phase wraps from near 4 back to 0, lastPhase is still above 2.6, so each
            // sound plays once per cycle.
            if (lastPhase < 2.6f && phase >= 2.6f && crusherSound)      // the whine with the surge
                crusherSound.PlayOneShot(whine, 0.6f);
            if (lastPhase < 3.45f && phase >= 3.45f)                    // the slam and its sparks
            {
                if (crusherSound) crusherSound.PlayOneShot(slam, 1f);
                if (sparks) sparks.Play();
            }
            lastPhase = phase;
            // Stations: beacon + passbutton pairs - amber lit / red flash on a
            // fail / dark off; the repeater numbers the current test's
            // remaining seconds; the screen paraphrases the room banner.
            int cur = QAPuzzle.Current(s);
            // With failedAt at -99, this stays false until the first fail.
            bool failed = s.time < failedAt + 2f;
            // Toggles every 0.25 s, so the fail flash blinks twice a second.
            bool flash = Mathf.Repeat(s.time, 0.5f) < 0.25f;
            for (int i = 0; i < beaconDomes.Length; i++)
            {
                // During a fail flash, all beacons blink red together. Otherwise only the current
                // station glows amber, and with cur at -1 (no cycle running) all of them stay
                // dark.
                var mat = failed ? (flash ? beaconRed : beaconOff) : i == cur ? beaconAmber : beaconOff;
                if (beaconDomes[i].sharedMaterial != mat) beaconDomes[i].sharedMaterial = mat;
                var light = beaconLights[i];
                light.enabled = mat != beaconOff;
                light.color = failed ? Color.red : new Color(1f, 0.65f, 0.15f);
                // Sweeps one full turn per second of Time.time, not match time, with the beacons
                // 90° apart.
                light.transform.localRotation = Quaternion.Euler(20f, Time.time * 360f + i * 90, 0f);
                var button = i == cur ? buttonLit : buttonDark;
                if (passButtons[i].sharedMaterial != button) passButtons[i].sharedMaterial = button;
            }
            int sec = QAPuzzle.SecondsLeft(s);
            // The texts are rebuilt only when the step or the shown second changes. Because
            // shownStep starts at -2, the first frame always rebuilds them.
            if (s.roomStep != shownStep || sec != shownSecond)
            {
                shownStep = s.roomStep;
                shownSecond = sec;
                for (int i = 0; i < repeaters.Length; i++)
                    repeaters[i].text = i == cur ? Numbers[Mathf.Min(sec, 99)] : "--";
                screen.text = s.roomSolved ? "CYCLE PASSED"
                    : s.roomStep == 0 ? "READY\nHOLD E TO START"
                    : cur == QAPuzzle.Crush
                        ? $"TEST {s.roomStep}/{QAPuzzle.Stations}: CRUSH TEST\nRUN THROUGH THE CRUSHER\nNORTH GAP, ON GREEN — {sec} s"
                        : $"TEST {s.roomStep}/{QAPuzzle.Stations}: GO TO {QAPuzzle.Names[cur]}\n{QAPuzzle.Where[cur]}\n{sec} s";
            }
            // Ticks once per second from 5 down to 0. Resetting lastTick to -1 while idle lets the
            // next attempt tick again.
            if (s.roomStep > 0 && sec <= 5 && sec != lastTick)
            {
                lastTick = sec;
                if (tickSound) tickSound.PlayOneShot(tick, 0.7f);
            }
            if (s.roomStep == 0) lastTick = -1;
            // The stretch rig's clamps breathe.
            float clamp = Mathf.Abs(Mathf.Sin(s.time * Mathf.PI / 5f)) * 0.12f;
            // The offset swings between 0 and 0.12 and repeats every 5 s of match time.
            if (clampL) clampL.localPosition = clampLHome + Vector3.left * clamp;
            if (clampR) clampR.localPosition = clampRHome + Vector3.right * clamp;
        }

        float failedAt = -99f;
        int round = -1;
        /// <summary>
        /// -2 can never equal a real roomStep, which guarantees the first LateUpdate writes the
        /// texts.
        /// </summary>
        int shownStep = -2, shownSecond = -1;
        int lastTick = -1;
    }
}

/*
 * Each frame compares the match's room event serial with the last one seen; when it changes and
 * the event dips the lamps, a timer restarts. Level then stays at low, flickers back, and holds at
 * 1.
 */
using UnityEngine;

namespace TeddyGame
{
    /// Darkens its lights when a room event dips the room, and flickers back up.
    public sealed class RoomLampDip : MonoBehaviour
    {
        public float dipSeconds = 0.4f;
        public float recoverSeconds = 0.6f;
        public float low = 0.2f;

        public float Level { get; private set; } = 1f;

        int round = -1, serial;
        float dippedAt = -99f;

        void Update()
        {
            var s = MatchManager.Instance.State;
            // A new round adopts the current serial, so an event from before the round starts no
            // dip.
            if (round != s.round) { round = s.round; serial = s.roomEventSerial; }
            if (serial != s.roomEventSerial)
            {
                serial = s.roomEventSerial;
                var puzzle = MatchManager.Instance.world.puzzle;
                // Without a puzzle, a fixed pair of event codes dips the lamps.
                if (puzzle ? puzzle.DipsLamps(s.roomEvent) : s.roomEvent == 1 || s.roomEvent == 4)
                    dippedAt = Time.time;
            }
            float t = Time.time - dippedAt;
            // Recovery compares Perlin noise with a threshold rising from 0.2 to 1.2, so flicker
            // steadies; halfway the threshold is 0.7.
            Level = t < dipSeconds ? low
                : t < dipSeconds + recoverSeconds
                    ? (Mathf.PerlinNoise(t * 30f, 3.7f) < ((t - dipSeconds) / recoverSeconds) + 0.2f ? 1f : low)
                    : 1f;
        }
    }
}

using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// The teddy nudges a door open <i>just a crack</i>, from either side, via the SwingDoors
    /// component on the door fixture. The crack lasts a few seconds and is dropped once the
    /// doors are opened fully.
    /// </summary>
    public static class TeddyDoors
    {
        private static SwingDoors Doors(MatchManager match)
        {
            var fixture = match.world.doors;
            return fixture ? fixture.GetComponent<SwingDoors>() : null;
        }

        public static bool CanNudge(MatchManager match)
        {
            var s = match.State;
            var teddy = s.teddy;
            var doors = Doors(match);
            if (!doors || s.doorsOpen || s.doorCrack != 0 || teddy.dead || teddy.playingDead || s.time < teddy.wakeAt) return false;

            var pos = doors.Locate(teddy.position);
            return pos.x > -0.05f && pos.x < 1.05f && Mathf.Abs(pos.y) < match.settings.doorCrackReach;
        }

        public static void Step(MatchManager match, bool interact)
        {
            var s = match.State;
            var doors = Doors(match);
            if (!doors || s.doorsOpen) { s.doorCrack = 0; return; }

            var at = doors.Locate(s.teddy.position);
            if (interact && CanNudge(match))
            {
                s.doorCrack = (at.x < 0.5f ? 1 : 2) * (at.y > 0f ? -1 : 1);
                s.doorCrackUntil = s.time + match.settings.doorCrackSeconds;
            }
            if (s.doorCrack == 0) return;

            // Standing in the doorway keeps the crack open a little longer.
            if (Mathf.Abs(at.y) < 0.6f && at.x > -0.05f && at.x < 1.05f)
                s.doorCrackUntil = Mathf.Max(s.doorCrackUntil, s.time + 0.25f);
            if (s.time >= s.doorCrackUntil) s.doorCrack = 0;
        }
    }
}

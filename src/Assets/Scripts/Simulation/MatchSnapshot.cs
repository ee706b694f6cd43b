/*
 * Holds the data that defines a match: two ActorStates, the round-wide fields in MatchSnapshot,
 * and one tick's PlayerCommand. The snapshot and actors are classes shared by reference. The
 * command is a struct, copied on each hand-off.
 */
using UnityEngine;

namespace TeddyGame
{
    [System.Serializable]
    public sealed class ActorState
    {
        public Vector3 position;
        /// <summary>
        /// respawnAt and the other *At fields are absolute match times, compared with
        /// MatchSnapshot.time; for example, respawnAt is time + respawnSeconds.
        /// </summary>
        public float yaw, pitch, verticalSpeed, respawnAt, wakeAt, attackAt, swapAt, stamina = 1f;
        public bool dead, playingDead, sprinting, sprintExhausted, grounded, swapped, flashlight = true;
        public int pose;
    }

    [System.Serializable]
    public sealed class MatchSnapshot
    {
        public MatchState state;
        public ActorState human = new(), teddy = new();
        /// <summary>
        /// The serial counters only increase. Viewers react to a change in value rather than to any
        /// particular number.
        /// </summary>
        public int humanLives, teddyLives, charges, shotSerial, hitSerial, attackSerial, round;
        public bool generator, escaped, doorsOpen, hasKey;
        public int keyCrate, searchedCrates, doorCrack;
        public float doorCrackUntil;
        public float time, rechargeAt, interactionProgress, stateUntil;
        public int swapSerial;
        public Vector3 swapBearPosition;
        public float swapBearYaw;
        public int swapBear;
        public int swapBearPose;
        public int roomSeed, roomStep, roomBits, roomEvent, roomEventSerial;
        public float roomTimer;
        public bool roomSolved, exitOpen;
    }

    [System.Serializable]
    public struct PlayerCommand
    {
        public Vector2 move;
        public float yaw, pitch;
        public bool sprint, jump, playDead, attack, soulSwap, flashlight, focus, interact;
        public char typed;

        // One-shot presses are cleared once sent; held keys and the look stay.
        public void ClearEdges()
        {
            jump = playDead = attack = soulSwap = flashlight = focus = false;
            typed = '\0';
        }
    }
}

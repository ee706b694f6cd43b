/*
 * Declares shared game data: a bear pose that Unity can save, enums for pose kinds, bot actions,
 * match states, roles and interactable kinds, and the interface through which the rest of the code
 * reaches the online layer.
 */
using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// Serializable lets Unity save and edit these fields when a pose is held in an
    /// inspector-visible field or array.
    /// </summary>
    [System.Serializable]
    public struct BearPose
    {
        public string name;
        public BearPoseKind kind;
        public Vector3 offset;
        public Quaternion tilt;
        [Tooltip("Head, left arm, right arm, left leg, right leg.")]
        public Quaternion[] joints;
        public Mesh baked;
    }

    public enum BearPoseKind { Stand, Sit, Slump, Sprawl }

    public enum BotAction { None, Read, Use, Wait, Walk, Cross }

    // The online layer, as the rest of the code sees it.

    public interface INetworkSession
    {
        bool IsHost { get; }
        void Initialize(SessionManager session);
        void Connect(bool host, string code, string appId);
        void StartRound();
        void Disconnect();
    }

    public enum MatchState { LOBBY, STARTING, PLAYING, HUMAN_WIN, TEDDY_WIN, ROUND_END, RESETTING }
    public enum Role { Human, Teddy }
    public enum InteractKind { Generator, Doors, Crate, Exit, Puzzle, RoomExit }
}

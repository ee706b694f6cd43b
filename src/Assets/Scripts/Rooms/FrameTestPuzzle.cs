using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// The facility's test switch: one press, held, turns it ON and never off, and does nothing
    /// else. Held for a full second so it can only be answered for, never tapped by accident.
    /// </summary>
    public sealed class FrameTestPuzzle : RoomPuzzle
    {
        public override string LockedHint { get { return "HOLD THE TEST SWITCH"; } }

        public override void Setup(MatchSnapshot s) { }

        public override string Prompt(int index, MatchSnapshot s)
        { return s.roomSolved ? "TEST SWITCH — DONE" : "HOLD E — TEST SWITCH"; }
        /// <summary>
        /// Every index takes the same one-second hold.
        /// </summary>
        public override float Seconds(int index) { return 1f; }

        /// <summary>
        /// Nothing here clears roomSolved, so a repeated press leaves it true.
        /// </summary>
        public override void Use(MatchManager m, int index) { m.State.roomSolved = true; Event(m.State, 2); }

        /// <summary>
        /// Progress is all or nothing: 0 until the one press, then 6.
        /// </summary>
        public override int Progress(MatchSnapshot s) { return s.roomSolved ? 6 : 0; }

        public override BotGoal NextBotGoal(MatchManager m, BotMemory memory)
        { return BotGoal.Use(switches[0]); }

        public override string Describe(int seed) { return "seed " + seed; }
    }
}

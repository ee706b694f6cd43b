/*
 * BotGoal describes one step a bot takes: an action plus the one field that action needs, either
 * an Interactable, a Readable or a point. Its factory methods set only that field. Same treats two
 * goals as equal when everything matches and their points lie within 0.1 units of each other.
 * BotMemory holds what a bot keeps through a round. In QAPuzzle, value records the crusher
 * crossing: 0 means not yet committed, and ±1 gives the side to run to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TeddyGame
{
    // One step of a puzzle-solving plan.
    public struct BotGoal
    {
        public BotAction action;
        public Interactable target;
        public Readable readable;
        public Vector3 point;

        public static BotGoal Use(Interactable t) => new() { action = BotAction.Use, target = t };
        public static BotGoal Read(Readable r) => new() { action = BotAction.Read, readable = r };
        public static BotGoal Wait(Vector3 at) => new() { action = BotAction.Wait, point = at };
        public static BotGoal Walk(Vector3 to) => new() { action = BotAction.Walk, point = to };
        public static BotGoal Cross(Vector3 to) => new() { action = BotAction.Cross, point = to };

        /// <summary>
        /// A sqrMagnitude below 0.01 means the points are less than 0.1 apart.
        /// </summary>
        public bool Same(BotGoal o) => action == o.action && target == o.target && readable == o.readable
            && (point - o.point).sqrMagnitude < 0.01f;
        /// <summary>
        /// Use and Read dereference target or readable, so those goals must carry a non-null one;
        /// other actions print the point.
        /// </summary>
        public string Name => action switch
        {
            BotAction.Use => target.name,
            BotAction.Read => readable.name,
            BotAction.None => "nothing",
            _ => point.ToString("0.0"),
        };
    }

    // What the bot has figured out this round.
    public sealed class BotMemory
    {
        public readonly HashSet<Readable> read = new();
        public int value;
        public float timer;
        public bool forceWrongValve;
    }
}

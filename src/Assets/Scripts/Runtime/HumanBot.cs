/*
 * Produces one PlayerCommand per Think call for the computer-run human. After resetting per-round
 * state, a moving bear seen within the last second takes priority: the bot turns toward it and
 * fires once it has reacted and lined up. Otherwise it picks a goal from the match state and walks
 * the baked nav mesh toward it, then reads, waits or holds interact on arrival. Yaw and pitch live
 * in the bot, are eased by Turn and are stamped onto each live command by Finish. The nav mesh is
 * static, so all bots share it, and it is rebuilt only when the world changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace TeddyGame
{
    /// The human's AI: walks the nav mesh to one goal at a time, reads the key map when it
    /// can, and shoots at the bear when it catches it moving.
    public sealed class HumanBot
    {
        /// <summary>
        /// Degrees per second; Turn receives it multiplied by dt.
        /// </summary>
        const float TurnSpeed = 300f;
        const float CombatTurnSpeed = 520f;
        /// <summary>
        /// Seconds between first noticing a moving bear and being allowed to fire.
        /// </summary>
        const float Reaction = 0.45f;
        /// <summary>
        /// Seconds a moving sighting keeps the bot in combat after the bear stops or leaves sight.
        /// </summary>
        const float Memory = 1f;
        /// <summary>
        /// Flat distance in metres that counts as reaching a corner or goal.
        /// </summary>
        const float Arrive = 0.35f;

        /// <summary>
        /// Shared by every bot; navWorld records which world the current mesh was baked for.
        /// </summary>
        static NavMeshDataInstance navMesh;
        static FactoryWorld navWorld;

        NavMeshPath path;
        float yaw, pitch;
        /// <summary>
        /// repathAt, stuckAt and unstickUntil are match times compared with s.time; side is -1 or
        /// 1; reading sums seconds spent facing the current readable.
        /// </summary>
        float repathAt, stuckAt, unstickUntil, side, reading;
        Vector3 goal, stuckFrom, lastTeddy, lastSeen, aimOffset;
        BotGoal current;
        int corner;
        bool alive;

        [Tooltip("Smoke checks only: copied into each round's BotMemory.")]
        public bool forceWrongValve;

        /// <summary>
        /// A fixed seed makes aim jitter and sidestep choices repeat from run to run.
        /// </summary>
        readonly System.Random random = new System.Random(17);
        /// <summary>
        /// Starting far in the past keeps the combat branch closed until a real sighting, and makes
        /// the first sighting count as a fresh notice.
        /// </summary>
        float seenMovingAt = -99f;
        float noticedAt = -1f;
        BotMemory memory = new BotMemory();
        int round = -1;

        public string Activity { get; private set; } = "";

        public string Diagnostics => path != null
            ? string.Format("goal {0} path {1} corner {2}/{3} next {4}", goal, path.status, corner, path.corners.Length,
                corner < path.corners.Length ? path.corners[corner] : goal)
            : "no path";

        /// Bakes the nav mesh for this world once; the doors are left out, since they open and
        /// shut during play, and the hazards are marked unwalkable.
        public static void EnsureNavMesh(FactoryWorld world)
        {
            // An existing mesh for another world is removed before baking again, so only one is
            // ever registered.
            if (navMesh.valid && navWorld == world) return;
            if (navMesh.valid) NavMesh.RemoveNavMeshData(navMesh);
            navWorld = world;

            // A zero-size navBounds falls back to a fixed box.
            Bounds bounds = world.navBounds.size != Vector3.zero ? world.navBounds
                : new Bounds(new Vector3(10f, 4f, -3f), new Vector3(90f, 14f, 60f));
            var sources = new List<NavMeshBuildSource>();
            NavMeshBuilder.CollectSources(bounds, FactoryWorld.SolidMask, NavMeshCollectGeometry.PhysicsColliders, 0, new List<NavMeshBuildMarkup>(), sources);

            Transform[] moving =
            {
                world.doors ? world.doors.transform : null,
                world.roomExit ? world.roomExit.transform : null,
            };
            // Door colliders are removed so a shut door does not split the mesh; the bot can still
            // path through doorways.
            foreach (var doors in moving)
                if (doors) sources.RemoveAll(s => s.component && s.component.transform.IsChildOf(doors));

            // Each hazard adds a box in area 1 (Unity's built-in Not Walkable area), so paths
            // route around the trap volumes.
            foreach (var hazard in world.GetComponentsInChildren<RoomHazard>())
                sources.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Box,
                    size = hazard.size,
                    transform = Matrix4x4.TRS(hazard.WorldBounds.center, hazard.transform.rotation, Vector3.one),
                    area = 1,
                });

            // Agent settings are overridden locally; other users of settings ID 0 are not changed.
            var settings = NavMesh.GetSettingsByID(0);
            settings.agentRadius = 0.5f;
            settings.agentHeight = 1.8f;
            settings.agentClimb = 0.2f;
            settings.agentSlope = 30f;
            navMesh = NavMesh.AddNavMeshData(NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity));
        }

        public PlayerCommand Think(MatchManager match, float dt)
        {
            var s = match.State;
            var me = s.human;

            // A new round or a respawn snaps the view to the actor's yaw and clears goal,
            // sightings and replanning.
            if (round != s.round || !alive)
            {
                yaw = me.yaw; pitch = 0f;
                current = default;
                seenMovingAt = -99f; noticedAt = -1f;
                repathAt = 0f;
                lastTeddy = s.teddy.position;
            }
            // Read memory and reading progress survive a respawn and are wiped only on a new
            // round.
            if (round != s.round) { memory = new BotMemory { forceWrongValve = forceWrongValve }; reading = 0f; }
            round = s.round; alive = !me.dead;
            // Dead or outside PLAYING, the bot holds the actor's current look and does nothing
            // else.
            if (me.dead || s.state != MatchState.PLAYING)
            {
                Activity = me.dead ? "Dead" : "Waiting";
                return new PlayerCommand { yaw = me.yaw, pitch = me.pitch };
            }

            EnsureNavMesh(match.world);
            path ??= new NavMeshPath();

            var command = default(PlayerCommand);
            // Sight and aim are measured from a point 1.6 m above the feet.
            Vector3 eye = me.position + Vector3.up * 1.6f;
            bool seen = SeesTeddy(match, eye, out Vector3 visible);
            Vector3 moved = s.teddy.position - lastTeddy;
            // Only a step between 0.01 m and 1 m per think counts as motion, so a jump of a metre
            // or more between calls is ignored.
            bool inMotion = seen && !s.teddy.playingDead && moved.magnitude > 0.01f && moved.magnitude < 1f;
            lastTeddy = s.teddy.position;
            if (inMotion)
            {
                // The Reaction delay restarts only after losing track for over Memory: at time 10
                // with seenMovingAt 8.5, noticedAt becomes 10 and firing opens after 10.45.
                if (s.time - seenMovingAt > Memory) noticedAt = s.time;
                seenMovingAt = s.time; lastSeen = visible;
            }

            // With no charges left, the bot ignores the bear and keeps working on its goals.
            if (s.time - seenMovingAt < Memory && s.charges > 0)
            {
                // A bear in sight is led by its last step.
                if (seen) lastSeen = visible + (inMotion ? moved : Vector3.zero);
                Vector3 at = Aim(eye, lastSeen + aimOffset);
                Turn(at.y, at.x, CombatTurnSpeed * dt);
                // Fires only when both yaw and pitch are within 3 degrees of the aim point.
                if (s.time - noticedAt > Reaction && Mathf.Abs(Mathf.DeltaAngle(yaw, at.y)) < 3f && Mathf.Abs(pitch - at.x) < 3f)
                {
                    command.focus = true;
                    // After each shot the next aim is jittered by up to 5 cm sideways and 3 cm
                    // vertically.
                    aimOffset = new Vector3((float)random.NextDouble() * 0.1f - 0.05f,
                        (float)random.NextDouble() * 0.06f - 0.03f,
                        (float)random.NextDouble() * 0.1f - 0.05f);
                }
                Activity = "Shooting at a moving bear";
                return Finish(command);
            }

            // A changed goal forces an immediate replan and restarts the reading timer.
            BotGoal next = Goal(match);
            if (!next.Same(current))
            {
                current = next;
                repathAt = 0f;
                reading = 0f;
            }
            if (current.action == BotAction.None)
            {
                Activity = "Nothing left to do";
                return Finish(command);
            }

            // Replans every 0.75 s, so a target that moves is followed with at most that delay.
            if (s.time >= repathAt)
            {
                goal = GoalPoint(current, me.position);
                // Cross goals have no path, so the bot walks straight at the raw point.
                if (current.action == BotAction.Cross) path.ClearCorners();
                else Repath(me.position);
                repathAt = s.time + 0.75f;
            }
            Vector3 toGoal = Flat(goal - me.position);
            if (current.action == BotAction.Read && toGoal.magnitude < Arrive)
            {
                Vector3 at = Aim(eye, current.readable.Center);
                Turn(at.y, at.x, TurnSpeed * dt);
                // After over a second of reading, the map goes into memory and Goal moves on next
                // call.
                if ((reading += dt) > 1f) memory.read.Add(current.readable);
                Activity = "Reading " + current.readable.name;
                return Finish(command);
            }
            if (current.action == BotAction.Wait && toGoal.magnitude < Arrive)
            {
                Activity = "Waiting";
                return Finish(command);
            }
            if (current.action == BotAction.Use && toGoal.magnitude < Arrive)
            {
                Interactable target = current.target;
                Collider body = target.GetComponentInChildren<Collider>();
                Vector3 at = Aim(eye, body.bounds.center);
                Turn(at.y, at.x, TurnSpeed * dt);
                // interact is pressed only while the interaction system targets this object and
                // has not latched yet.
                bool holding = match.interaction.Target(match) == target;
                command.interact = holding && !match.interaction.Latched;
                // When not yet targeted but roughly facing (within 10 degrees), the bot creeps
                // toward the collider at 40% speed.
                if (!holding && Mathf.Abs(Mathf.DeltaAngle(yaw, at.y)) < 10f)
                    Steer(ref command, Flat(body.bounds.center - me.position), 0.4f);
                Activity = (holding ? "Holding E on " : "Lining up ") + target.name;
                return Finish(command);
            }

            // Walk the path corner by corner; with no path, head straight for the goal.
            Vector3 waypoint = goal;
            while (corner < path.corners.Length && Flat(path.corners[corner] - me.position).magnitude < Arrive) corner++;
            // With no path corners left, the waypoint stays the goal itself.
            if (corner < path.corners.Length) waypoint = path.corners[corner];
            Vector3 direction = Flat(waypoint - me.position).normalized;
            // A waypoint straight above or below gives a zero flat direction; the goal direction
            // is used then.
            if (direction == Vector3.zero) direction = toGoal.normalized;

            // Every 1.5 s, moving under 0.4 m counts as stuck: the bot jumps, replans and
            // sidesteps for 0.6 s.
            if (s.time >= stuckAt)
            {
                if (Vector3.Distance(stuckFrom, me.position) < 0.4f)
                {
                    unstickUntil = s.time + 0.6f;
                    side = random.Next(2) == 0 ? -1 : 1;
                    command.jump = true;
                    repathAt = 0f;
                }
                stuckFrom = me.position;
                stuckAt = s.time + 1.5f;
            }
            if (s.time < unstickUntil)
                direction = (direction + Vector3.Cross(Vector3.up, direction) * side * 1.5f).normalized;

            Turn(Quaternion.LookRotation(direction).eulerAngles.y, 0f, TurnSpeed * dt);
            Activity = "Walking to " + current.Name;
            Steer(ref command, direction, 1f);
            // Sprints only with stamina above 0.6 and more than 10 m from the goal.
            command.sprint = me.stamina > 0.6f && Vector3.Distance(me.position, goal) > 10f;
            return Finish(command);
        }

        PlayerCommand Finish(PlayerCommand command)
        {
            command.yaw = yaw;
            command.pitch = pitch;
            return command;
        }

        void Steer(ref PlayerCommand command, Vector3 direction, float speed)
        {
            // Rotates the world direction into the bot's yaw frame; x becomes strafe and z
            // forward.
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * direction.normalized * speed;
            command.move = new Vector2(local.x, local.z);
        }

        void Turn(float toYaw, float toPitch, float step)
        {
            yaw = Mathf.MoveTowardsAngle(yaw, toYaw, step);
            // The same step limits pitch, which is clamped to plus or minus 80 degrees.
            pitch = Mathf.Clamp(Mathf.MoveTowards(pitch, toPitch, step), -80f, 80f);
        }

        void Repath(Vector3 from)
        {
            // Corner 0 is the start position, so walking begins at the next corner.
            corner = 1;
            // The start is snapped within 2 m of the nav mesh; on failure the path is cleared and
            // Think walks straight at the goal.
            if (!NavMesh.SamplePosition(from, out NavMeshHit start, 2f, NavMesh.AllAreas)
                || !NavMesh.CalculatePath(start.position, goal, NavMesh.AllAreas, path))
                path.ClearCorners();
        }

        BotGoal Goal(MatchManager match)
        {
            var s = match.State;
            var world = match.world;
            if (world.puzzle)
            {
                // In puzzle rooms an open exit sends the bot to a point 2.5 m along the exit's
                // local -z.
                if (s.exitOpen) return BotGoal.Walk(world.roomExit.transform.TransformPoint(0f, 0f, -2.5f));
                if (s.roomSolved) return BotGoal.Use(world.roomExit);
                return world.puzzle.NextBotGoal(match, memory);
            }
            KeyMap map = world.keyMap;
            // The key map is read only after the doors open, before the key is found, and once per
            // round.
            if (map && s.doorsOpen && !s.hasKey && !memory.read.Contains(map)) return BotGoal.Read(map);
            Interactable target = Objective(match, map && memory.read.Contains(map));
            // With no objective left, the default goal has action None and Think idles.
            return target ? BotGoal.Use(target) : default;
        }

        static Vector3 GoalPoint(BotGoal g, Vector3 from)
        {
            switch (g.action)
            {
                case BotAction.Use: return StandPoint(g.target, from);
                case BotAction.Read: return ReadPoint(g.readable.transform);
                case BotAction.Cross: return g.point;
                // Walk and Wait points are snapped within 2 m of the nav mesh, else used as given.
                default: return NavMesh.SamplePosition(g.point, out NavMeshHit hit, 2f, NavMesh.AllAreas) ? hit.position : g.point;
            }
        }

        static Interactable Objective(MatchManager match, bool readMap)
        {
            var s = match.State;
            var world = match.world;
            // Objectives run in order: generator, doors, exit once the key is held, then crates.
            if (!s.generator) return world.generatorRoot.GetComponent<Interactable>();
            if (!s.doorsOpen) return world.doors;
            if (s.hasKey) return world.exitRoot.GetComponent<Interactable>();

            // Once the map is read, crates outside the marked crate's group count as far away.
            Transform marked = readMap && s.keyCrate >= 0 && s.keyCrate < world.crates.Length
                ? world.crates[s.keyCrate].transform.parent : null;
            Interactable best = null;
            float bestScore = float.MaxValue;
            foreach (var crate in world.crates)
            {
                if (crate.Searched(s)) continue;
                // Crates outside the marked group get a 1e6 penalty, so the nearest marked crate
                // wins while one is unsearched. All searched returns null.
                float score = (crate.transform.position - s.human.position).sqrMagnitude
                    + (marked && crate.transform.parent != marked ? 1e6f : 0f);
                if (score < bestScore) { bestScore = score; best = crate; }
            }
            return best;
        }

        public static Vector3 StandPoint(Interactable target, Vector3 from) =>
            TryStandPoint(target, from, out Vector3 point) ? point : target.transform.position;

        /// A reachable spot in front of or behind the target.
        public static bool TryStandPoint(Interactable target, Vector3 from, out Vector3 point)
        {
            Transform t = target.transform;
            point = t.position;
            // The start sample's result is not checked; a failed sample leaves start at its
            // default.
            NavMesh.SamplePosition(from, out NavMeshHit start, 2f, NavMesh.AllAreas);
            // Tries 1.4 m in front of the target first, then behind, accepting only a complete
            // route.
            foreach (float sign in new[] { 1f, -1f })
            {
                if (!NavMesh.SamplePosition(Flat(t.position) + Flat(t.forward) * 1.4f * sign, out NavMeshHit hit, 1f, NavMesh.AllAreas)) continue;
                var route = new NavMeshPath();
                if (NavMesh.CalculatePath(start.position, hit.position, NavMesh.AllAreas, route) && route.status == NavMeshPathStatus.PathComplete)
                {
                    point = hit.position;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stands 1.2 m in front of the map, or under its centre if no mesh is within 2 m.
        /// </summary>
        public static Vector3 ReadPoint(Transform map) =>
            NavMesh.SamplePosition(Flat(map.position) + Flat(map.forward).normalized * 1.2f, out NavMeshHit hit, 2f, NavMesh.AllAreas)
                ? hit.position : Flat(map.position);

        bool SeesTeddy(MatchManager match, Vector3 eye, out Vector3 point)
        {
            var teddy = match.State.teddy;
            // point is filled before any early return, so the caller's out value is always a
            // position.
            point = Center(match.teddy.visual);
            if (!match.TeddyEnabled || teddy.dead) return false;
            Vector3 to = point - eye;
            // Sight is limited to focusRange and 60 degrees each side of the yaw, measured on the
            // flat.
            if (to.magnitude > match.settings.focusRange
                || Vector3.Angle(Quaternion.Euler(0f, yaw, 0f) * Vector3.forward, Flat(to)) > 60f) return false;
            // Any solid collider on the line blocks sight; triggers are ignored.
            return !Physics.Linecast(eye, point, FactoryWorld.SolidMask, QueryTriggerInteraction.Ignore);
        }

        static Vector3 Center(TeddyVisual bear)
        {
            var box = bear.GetComponentInChildren<BoxCollider>();
            // Without a box collider, a point 0.1 m above the bear's pivot is used.
            return box ? box.transform.TransformPoint(box.center) : bear.transform.position + Vector3.up * 0.1f;
        }

        /// Pitch and yaw, in degrees, that look from one point to the other.
        static Vector3 Aim(Vector3 from, Vector3 to)
        {
            Vector3 euler = Quaternion.LookRotation(to - from).eulerAngles;
            // DeltaAngle maps a pitch such as 350 to -10, matching the signed pitch Turn clamps.
            return new Vector3(Mathf.DeltaAngle(0f, euler.x), euler.y, 0f);
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}

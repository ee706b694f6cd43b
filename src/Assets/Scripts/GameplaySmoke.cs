/*
 * Runs a scripted gameplay smoke test inside the running game and quits with exit code 0 when
 * every check passes or 1 at the first failure. With no rooms listed it checks the Factory scene;
 * otherwise it loads each listed room scene in turn and runs that room's checks, then the puzzle's
 * own per-frame checks. Every check goes through Check, which throws on failure and counts passes
 * in the shared static counter that the pass log lines report. Most checks drive MatchManager
 * directly in fixed Tick steps through Advance, Place, Hold and Tap, so simulated time passes
 * without real frames. Only the GUI allocation measurement and the puzzle's frame checks wait on
 * real frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.Universal;

namespace TeddyGame
{
    /// <summary>
    /// Runs while the Factory scene plays and logs TEDDY_SMOKE_PASS, or the exception of the check that failed.
    /// With rooms set it runs each room's checks instead and stops at the first room that fails.
    /// </summary>
    public sealed class GameplaySmoke : MonoBehaviour
    {
        /// <summary>Room scene paths to check one after another; left null or empty, the Factory checks run instead.</summary>
        public string[] rooms;

        /// <summary>
        /// Count of passed checks. It is reset before the Factory run and before each room,
        /// incremented only by Check, and printed in the pass lines. Because it is static, any
        /// public caller of Check adds to the same count.
        /// </summary>
        static int passed;

        /// <summary>
        /// Fixed simulation step in seconds used for every m.Tick here. Advance and Hold turn a
        /// duration into CeilToInt(duration / Tick) steps, so Advance(m, .3f) runs about 15 ticks
        /// and any float excess rounds up to one more whole step.
        /// </summary>
        const float Tick = 0.02f;
        /// <summary>
        /// Solid and Focus layer masks taken from FactoryWorld, so the line-of-sight, capsule and
        /// sphere casts here test against the same layers the game uses.
        /// </summary>
        const int WallMask = FactoryWorld.SolidMask;
        const int FocusMask = FactoryWorld.FocusMask;

        /// <summary>
        /// Start is a coroutine that Unity runs after the component wakes. The first yield lets one
        /// frame pass before any check runs.
        /// </summary>
        IEnumerator Start()
        {
            yield return null;
            // Prop bears register with the pose library in their own Awake, and NavMesh
            // agents register on disable/enable: wait out one of each.
            yield return new WaitForFixedUpdate();
            // A non-empty rooms array selects the room sweep; null or empty falls through to the
            // Factory checks.
            if (rooms != null && rooms.Length > 0)
            {
                // RunRooms calls Finish itself on both pass and failure, so this coroutine just
                // ends after it.
                yield return RunRooms();
                yield break;
            }
            try
            {
                // Reset before Run so the count covers only this run.
                passed = 0;
                Run();
                Debug.Log($"TEDDY_SMOKE_PASS ({passed} checks)");
                // Reached only when Run returns without throwing. That includes the early return
                // that skips the Teddy checks when they are disabled, so a run without them still
                // passes.
                Finish(0);
            }
            catch (Exception e)
            {
                // Any exception counts as a failure here, not only one thrown by Check, for
                // example a null reference inside a check.
                Debug.LogException(e);
                Finish(1);
            }
        }

        /// <summary>
        /// Loads each room, lets it settle, runs the synchronous checks, then the puzzle's
        /// frame-by-frame checks, and finally the GUI allocation check for packaging rooms. The
        /// sweep stops and quits with 1 at the first room that fails.
        /// </summary>
        IEnumerator RunRooms()
        {
            // Loading a room replaces the active scene: a smoke run must outlive the whole sweep.
            DontDestroyOnLoad(gameObject);
            foreach (string path in rooms)
            {
                // The bare scene name labels the log lines and the image files written by
                // GlareChecks and ReadableChecks.
                string room = Path.GetFileNameWithoutExtension(path);
                // A non-additive LoadScene completes on the next frame, so the yield below is what
                // lets the new scene, and its MatchManager.Instance, exist before the checks read
                // it.
                UnityEngine.SceneManagement.SceneManager.LoadScene(path);
                // Let the freshly loaded room settle for a frame and a physics step.
                yield return null;
                yield return new WaitForFixedUpdate();
                // Failures are collected rather than thrown because C# forbids yield return inside
                // a try block that has a catch clause. Each step that can throw is wrapped on its
                // own, and the yields happen outside those blocks.
                Exception failure = null;
                try
                {
                    // Per-room count, reported in that room's pass line.
                    passed = 0;
                    RunRoom(MatchManager.Instance, room);
                }
                catch (Exception e) { failure = e; }
                if (failure == null)
                {
                    // Checks that need real frames yield one frame at a time.
                    var frames = MatchManager.Instance.world.puzzle.FrameChecks(MatchManager.Instance);
                    // The enumerator is stepped by hand so an exception from any step of
                    // FrameChecks is caught and recorded, while whatever it yields, such as null
                    // for a frame, is passed on to Unity outside the try.
                    while (true)
                    {
                        bool more;
                        try { more = frames.MoveNext(); }
                        catch (Exception e) { failure = e; break; }
                        if (!more) break;
                        yield return frames.Current;
                    }
                }
                // Only a PackagingPuzzle room gets the GUI allocation measurement, and only if
                // everything before it passed.
                if (failure == null && MatchManager.Instance.world.puzzle is PackagingPuzzle)
                {
                    yield return GuiAllocations(MatchManager.Instance);
                    try
                    {
                        // Both conditions must hold. If the 20-second limit in GuiAllocations ends
                        // the wait before 120 repaints, the repaint count fails this check even
                        // when nothing was allocated.
                        Check(GameUI.allocatedInGui == 0 && GameUI.guiRepaints >= 120,
                            $"GameUI allocates nothing over {GameUI.guiRepaints} frames with the jam countdown prompt showing ({GameUI.allocatedInGui} B)");
                    }
                    catch (Exception e) { failure = e; }
                }
                // The first failing room logs its name and exception, quits with 1 and skips all
                // rooms after it.
                if (failure != null)
                {
                    Debug.LogError($"TEDDY_ROOM_SMOKE_FAIL {room}");
                    Debug.LogException(failure);
                    Finish(1);
                    yield break;
                }
                Debug.Log($"TEDDY_ROOM_SMOKE_PASS {room} ({passed} checks)");
                failure = null;
            }
            // Printed only after every room passed, with the number of rooms swept.
            Debug.Log("TEDDY_ROOMS_SMOKE_PASS " + rooms.Length);
            Finish(0);
        }

        /// <summary>
        /// Plays the packaging room offline, faces the SEND switch for 20 frames, then lets
        /// GameUI count its allocations over up to 120 repaints (20 s at most).
        /// </summary>
        IEnumerator GuiAllocations(MatchManager m)
        {
            // Both objects are looked up in the loaded scene. The code assumes they exist and
            // dereferences them without a check.
            var session = FindFirstObjectByType<SessionManager>();
            var input = FindFirstObjectByType<LocalPlayerInput>();
            // Starts a local offline match as the Human. The loop then waits at most 5 s of real
            // time for PLAYING and carries on even if that state never arrives.
            session.Offline(Role.Human, false);
            float until = Time.realtimeSinceStartup + 5f;
            while (m.State.state != MatchState.PLAYING && Time.realtimeSinceStartup < until) yield return null;
            // The SEND switch, looked up by the puzzle's switch index.
            var send = m.world.puzzle.switches[PackagingPuzzle.Send];
            // Hold the room at its first step, aiming at SEND, while the prompt settles.
            for (int frame = 0; frame < 20; frame++)
            {
                // Re-pinned every frame while real frames run: roomStep stays 0 and roomTimer
                // stays 30 s beyond the match clock, so the room cannot advance or run its timer
                // out during the 20 frames.
                m.State.roomStep = 0;
                m.State.roomTimer = m.State.time + 30f;
                // Stands 1.4 m in front of the switch along its flattened forward, at floor height
                // 0.05 m. Place runs only on frame 0, so the player is teleported once and then
                // left free.
                Vector3 spot = new Vector3(send.transform.position.x, 0.05f, send.transform.position.z)
                               + Flat(send.transform.forward) * 1.4f;
                if (frame == 0) Place(m, Role.Human, spot);
                // Aims from eye height (1.6 m above the feet) at the switch collider's centre. The
                // angles are written to both the input component and the state, so the next input
                // read keeps facing SEND.
                Vector3 a = Aim(m.State.human.position + Vector3.up * 1.6f, send.GetComponentInChildren<Collider>().bounds.center);
                input.yaw = a.y; input.pitch = a.x;
                m.State.human.yaw = a.y; m.State.human.pitch = a.x;
                yield return null;
            }
            // Counters are zeroed before measuring is switched on, so only the repaints inside the
            // measured window are counted.
            GameUI.allocatedInGui = 0;
            GameUI.guiRepaints = 0;
            GameUI.measureAllocations = true;
            until = Time.realtimeSinceStartup + 20f;
            while (GameUI.guiRepaints < 120 && Time.realtimeSinceStartup < until) yield return null;
            GameUI.measureAllocations = false;
            // Measuring is switched off before leaving, so the session teardown is not counted.
            session.Leave();
        }

        /// <summary>
        /// Ends the player with the given exit code. In the Unity Editor, Application.Quit does
        /// nothing, so there only the log lines report the result.
        /// </summary>
        void Finish(int code)
        {
            Application.Quit(code);
        }

        /// <summary>
        /// The single pass/fail gate for every check in this class and for any public caller. A
        /// failure throws with the label, ending the current run at its first false check; a pass
        /// increments passed and logs the label.
        /// </summary>
        public static void Check(bool value, string label)
        {
            if (!value) throw new Exception("SMOKE FAILED: " + label);
            passed++;
            Debug.Log("PASS: " + label);
        }

        void Run()
        {
            // Factory run: first static scene checks, then one round at a time with StartMatch,
            // simulated input and state checks, then the bot, key map and glare checks, and the
            // Teddy checks last.
            var m = MatchManager.Instance;
            var cfg = m.settings;
            var world = m.world;
            // FindObjectsByType skips inactive objects by default, so a hidden Teddy player does
            // not appear in this list.
            var visuals = FindObjectsByType<TeddyVisual>(FindObjectsSortMode.None);
            // Passes only if there is at least one bear visual and no visual flagged as the player
            // exists while the Teddy is disabled.
            Check(visuals.Length > 0 && Array.TrueForAll(visuals, b => !b.isPlayer || cfg.teddyEnabled), "prop bears present; Teddy player only when enabled");
            Check(m.teddy.gameObject.activeSelf == cfg.teddyEnabled, "Teddy player visibility follows settings");
            var poses = TeddyPoseLibrary.Instance;
            // The Stand slot must hold a Stand pose and the dead slot must not. Every pose must be
            // baked with exactly JointCount joints.
            Check(poses && poses.poses[TeddyPoseLibrary.Stand].kind == BearPoseKind.Stand && poses.poses[poses.dead].kind != BearPoseKind.Stand
                        && Array.TrueForAll(poses.poses, p => p.baked && p.joints.Length == TeddyPoseLibrary.JointCount),
                "pose library: every pose baked and jointed");
            // Prop bear pose indices must lie strictly between 0 and Count, so index 0 is
            // rejected. Each bear's mesh must be the very baked mesh of its pose, not just one
            // that looks the same.
            Check(Array.TrueForAll(world.PropBears, b => b.pose > 0 && b.pose < poses.Count
                        && b.baked.sharedMesh == poses.poses[b.pose].baked), "every factory bear draws its pose's baked mesh");

            // 1.6 s of idle ticks carries the match through its start transition into PLAYING; the
            // same pair opens every new round below.
            m.StartMatch(); Advance(m, 1.6f);
            Check(m.State.state == MatchState.PLAYING, "start transition");
            Check(m.State.humanLives == cfg.lives && m.State.charges == cfg.focusCapacity && !m.State.generator && !m.State.doorsOpen && !m.State.hasKey,
                "initial resources");
            Check(m.State.keyCrate >= 0 && m.State.keyCrate < world.crates.Length, "key hidden in a crate");
            // roomSeed must be non-zero, while every other room field is at its cleared value.
            Check(m.State.roomSeed != 0 && m.State.roomStep == 0 && m.State.roomBits == 0 && m.State.roomTimer == 0f
                        && !m.State.roomSolved && !m.State.exitOpen && m.State.roomEventSerial == 0,
                "new round gives a non-zero roomSeed and clear room fields");
            // Pins the first five outputs of SeedRng for seed 12345. Any change to the generator
            // changes what every seed produces and fails here, and the message prints the actual
            // values.
            var rng = new SeedRng(12345);
            var first = new[] { rng.Next(), rng.Next(), rng.Next(), rng.Next(), rng.Next() };
            Check(first[0] == 3336926330u && first[1] == 1697253807u && first[2] == 2816511904u
                        && first[3] == 1955480042u && first[4] == 718842323u,
                "SeedRng(12345) gives the same first five numbers (" + string.Join(",", first) + ")");
            bool shuffle = true;
            // For each seed from 1 to 59, every index 0..8 must be marked by Permutation(9). A
            // repeated index leaves some slot unmarked and fails; an index outside 0..8 throws and
            // fails the run as well.
            for (int seed = 1; seed < 60; seed++)
            {
                var order = new SeedRng(seed).Permutation(9);
                var seen = new bool[9];
                foreach (int i in order) seen[i] = true;
                shuffle &= Array.TrueForAll(seen, x => x);
            }
            Check(shuffle, "SeedRng.Shuffle is a permutation");

            var spawn = m.State.human.position;
            // Ten forward ticks (0.2 s) at the spawn yaw must move the Human more than 0.6 m.
            for (int i = 0; i < 10; i++) m.Tick(new PlayerCommand { move = Vector2.up, yaw = m.spawns.HumanYaw }, Idle(m.State.teddy), Tick);
            Check(Vector3.Distance(spawn, m.State.human.position) > 0.6f, "Human walks forward from spawn");
            // 0.3 s of idling lets the Human settle, so ground is a resting height and not taken
            // mid-step.
            Advance(m, 0.3f);
            float ground = m.State.human.position.y;
            // One jump tick, then eight idle ticks (0.18 s in all), must lift the Human more than
            // 0.5 m above ground.
            m.Tick(new PlayerCommand { jump = true, yaw = m.State.human.yaw }, Idle(m.State.teddy), Tick);
            for (int i = 0; i < 8; i++) m.Tick(Idle(m.State.human), Idle(m.State.teddy), Tick);
            Check(m.State.human.position.y > ground + 0.5f, "Human jumps with Space");
            // A further second must bring the Human back within 0.1 m of the starting height.
            Advance(m, 1f);
            Check(Mathf.Abs(m.State.human.position.y - ground) < 0.1f, "Human lands again");

            var generator = world.generatorRoot.GetComponent<Interactable>();
            // Hold returns only whether the aim found the generator; the hold's effect is checked
            // through m.State.generator. The extra 0.3 s covers the rounding of ticks.
            Check(Hold(m, generator, cfg.generatorSeconds + 0.3f) && m.State.generator, "hold E starts generator");
            // Right after the hold the Human still aims at the generator; the read view must stay
            // closed there.
            Check(m.interaction.Target(m) == generator && LocalPlayerInput.ReadableToOpen(m) == null, "E on the generator never opens a read view");
            Check(GameUI.OnlineAllowed(), "online play is allowed from the Factory");
            // Hosting changes the session's status: put it back afterwards.
            var session = FindFirstObjectByType<SessionManager>();
            string shown = session.status;
            // Connect(true) hosts. From the Factory it must leave the session unconnected at this
            // point but with a status other than the offline-only message; the status text is then
            // put back so the UI is unchanged.
            session.Connect(true);
            Check(!session.connected && session.status != GameUI.OfflineOnly,
                "hosting from the Factory still goes through the network path (" + session.status + ")");
            session.status = shown;
            // The instructions paper describes every room: one paragraph per room, its title ending in " ROOM".
            bool instructions = true;
            // Each of the ten titles must appear followed by " ROOM" somewhere in RoomsText.
            foreach (string room in new[] { "GENERATOR", "PROCESSING", "CUTTING", "SEWING", "STUFFING", "PACKAGING", "SHIPPING", "ADMIN", "DESIGN", "QUALITY ASSURANCE" })
                instructions &= GameUI.RoomsText.Contains(room + " ROOM");
            Check(instructions, "the instructions describe all 10 rooms");
            Check(Hold(m, world.doors, cfg.doorSeconds + 0.3f) && m.State.doorsOpen, "hold E opens double doors");
            var exit = world.exitRoot.GetComponent<Interactable>();
            // Holding longer than exitSeconds without the key must neither set escaped nor end the
            // match.
            Check(Hold(m, exit, cfg.exitSeconds + 0.5f) && !m.State.escaped && m.State.state == MatchState.PLAYING, "exit stays locked without the key");
            // The next crate after the key crate, wrapping at the end: with 4 crates and the key
            // in crate 3 the decoy is crate 0. It differs from the key crate whenever there is
            // more than one crate.
            int decoy = (m.State.keyCrate + 1) % world.crates.Length;
            Check(Hold(m, world.crates[decoy], cfg.searchSeconds + 0.3f) && world.crates[decoy].Searched(m.State) && !m.State.hasKey,
                "searching an empty crate finds nothing");
            Check(Hold(m, world.crates[m.State.keyCrate], cfg.searchSeconds + 0.3f) && m.State.hasKey, "the key crate gives the key");
            // With the key in hand the same hold must set escaped and end the match as HUMAN_WIN.
            Check(Hold(m, exit, cfg.exitSeconds + 0.3f) && m.State.escaped && m.State.state == MatchState.HUMAN_WIN, "key unlocks exit and escape wins");

            m.StartMatch(); Advance(m, 1.6f);
            // A second StartMatch must clear the objectives the first round set.
            Check(!m.State.generator && !m.State.doorsOpen && !m.State.hasKey && m.State.searchedCrates == 0, "new round resets objectives");
            m.DebugCommand(RoomDebugCommand.KillHuman);
            Check(m.State.human.dead && m.State.humanLives == cfg.lives - 1, "Human loses a life");
            // Just past respawnSeconds the Human must be alive again and within 0.5 m of the
            // spawn.
            Advance(m, cfg.respawnSeconds + .1f);
            Check(!m.State.human.dead && Vector3.Distance(m.State.human.position, m.spawns.HumanSpawn) < .5f, "Human respawns at spawn");

            // Positive pitch tilts the view down in Unity's angle convention, so 80 aims the Focus
            // shots almost straight at the floor.
            m.State.human.yaw = 0f; m.State.human.pitch = 80f;
            // Fires once per charge, 0.21 s apart, until none should be left.
            for (int i = 0; i < cfg.focusCapacity; i++) { m.focus.Fire(m); Advance(m, .21f); }
            Check(m.State.charges == 0, "Focus charges consumed");
            // After one focusRecharge period plus 0.1 s, exactly one charge must have come back,
            // not more.
            Advance(m, cfg.focusRecharge + .1f);
            Check(m.State.charges == 1, "Focus charge recovers");

            var doors = world.doors.GetComponent<SwingDoors>();
            // For each crate in turn as the key crate, a fresh HumanBot plays up to 240 s of match
            // time. The swing doors have no frames here, so they are stepped and physics synced by
            // hand each tick.
            for (int chosen = 0; chosen < world.crates.Length; chosen++)
            {
                m.StartMatch(); Advance(m, 1.6f);
                m.State.keyCrate = chosen;
                var bot = new HumanBot();
                float start = m.State.time;
                while (m.State.state == MatchState.PLAYING && m.State.time < start + 240f)
                {
                    m.Tick(bot.Think(m, Tick), Idle(m.State.teddy), Tick);
                    doors.Step(Tick); Physics.SyncTransforms();
                }
                // The message carries the bot's last activity, position and diagnostics, so a
                // failure log shows where it got stuck.
                Check(m.State.escaped, $"AI Human escapes on its own with the key in crate {chosen + 1}, in {m.State.time - start:0}s (last: {bot.Activity} at {m.State.human.position}, {bot.Diagnostics})");
            }
            var map = world.keyMap;
            int readable = 0;
            float lowest = 99f, highest = 0f;
            // 20 rounds, each placing the key map wherever that round pins it; Sync applies the
            // round's placement before its transform is read.
            for (int seed = 0; seed < 20; seed++)
            {
                m.StartMatch(); Advance(m, 1.6f);
                map.Sync(m);
                var pin = map.transform;
                lowest = Mathf.Min(lowest, pin.position.y);
                highest = Mathf.Max(highest, pin.position.y);
                // Stands 0.9 m in front of the pin along its flattened forward and aims from eye
                // height at the pin. The lowest and highest pin heights only feed the message.
                Place(m, Role.Human, new Vector3(pin.position.x, 0.05f, pin.position.z) + Flat(pin.forward) * .9f);
                Look(m, Aim(m.State.human.position + Vector3.up * 1.6f, pin.position));
                if (map.LookedAt(m)) readable++;
            }
            // All 20 placements must be readable.
            Check(readable == 20, $"key map readable wherever it's pinned ({readable}/20, heights {lowest:0.00}-{highest:0.00} m)");

            // A fresh round for the glare check.
            m.StartMatch();
            Advance(m, 1.6f);
            m.DebugCommand(4);
            // Renders the Factory's stand points for the glare limit; images go to Logs/RoomGlare
            // with the Factory prefix.
            GlareChecks(m, "Factory");

            // Teddy path

            if (!cfg.teddyEnabled) { Debug.Log("SKIPPED: Teddy checks (GameSettings.teddyEnabled is off)"); return; }
            RunTeddyChecks(m);
        }

        /// <summary>Checks that run once per room, then once per seed.</summary>
        void RunRoom(MatchManager m, string room)
        {
            FactoryWorld w = m.world;
            RoomPuzzle p = w.puzzle;
            GameSettings cfg = m.settings;
            // Room run: static scene checks come first, then checks each needing a fresh round,
            // then the bot solving each of the five seeds.
            Check(p && w.roomExit, "room scene has a puzzle and an exit");

            // G1: 1,500-3,000 prop bears, each drawing its pose's shared baked mesh.
            var poses = TeddyPoseLibrary.Instance;
            var bears = w.PropBears;
            // Same pose rule as in the Factory, plus a count range that fails with the actual
            // count in the message.
            Check(bears.Length >= 1500 && bears.Length <= 3000 && Array.TrueForAll(bears, b => b.pose > 0 && b.pose < poses.Count
                        && b.baked.sharedMesh == poses.poses[b.pose].baked),
                $"G1 {bears.Length} prop bears (1,500-3,000), each drawing its pose's baked mesh");
            // G17: two thirds of the lamps are lit from the start; the rest are dead or flickering.
            var lamps = FindObjectsByType<FactoryLamp>(FindObjectsSortMode.None);
            // Integer division sets the expected number of failing lamps, for example 31 lamps
            // need exactly 10 faulted. At least one dead and one flickering lamp must also exist.
            int failing = Array.FindAll(lamps, l => l.fault != FactoryLamp.Fault.None).Length;
            // Every lamp not marked faulty must have its light enabled, and the room must have at
            // least one lamp.
            Check(lamps.Length > 0 && Array.TrueForAll(lamps, l => l.lamp.enabled || l.fault != FactoryLamp.Fault.None),
                $"the room's {lamps.Length} lamps are lit from the start, except failing ones");
            Check(failing == lamps.Length / 3
                        && Array.Exists(lamps, l => l.fault == FactoryLamp.Fault.Dead)
                        && Array.Exists(lamps, l => l.fault == FactoryLamp.Fault.Flickering),
                $"G17 a third of the lamps ({failing} of {lamps.Length}) are dead or flickering");
            // Builds or loads the NavMesh before any NavMesh query below.
            HumanBot.EnsureNavMesh(w);
            Vector3 spawn = m.spawns.HumanSpawn;
            // The spawn must lie within 0.6 m of the NavMesh. The sampled point toSpawn becomes
            // the start of every path and stand-point check below.
            Check(NavMesh.SamplePosition(spawn, out var toSpawn, .6f, NavMesh.AllAreas), "G2 the Human spawn is on the NavMesh");
            foreach (Transform spot in m.spawns.teddySpawns)
            {
                var path = new NavMeshPath();
                // The spot must sample onto the NavMesh and be joined to the spawn by a complete
                // path. When an earlier test short-circuits, the path stays empty, its length sums
                // to 0 and the 15 m minimum fails too.
                bool ok = NavMesh.SamplePosition(spot.position, out var toSpot, .6f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(toSpawn.position, toSpot.position, NavMesh.AllAreas, path)
                    && path.status == NavMeshPathStatus.PathComplete;
                float length = 0f;
                for (int i = 1; i < path.corners.Length; i++) length += Vector3.Distance(path.corners[i - 1], path.corners[i]);
                // Hidden means a solid lies on the line from the Human's eye at the spawn to a
                // point 0.45 m above the spot.
                bool hidden = Physics.Linecast(spawn + Vector3.up * 1.6f, spot.position + Vector3.up * .45f, WallMask);
                Check(ok && length >= 15f && hidden,
                    $"G2 {spot.name} at {spot.position} is on the NavMesh, {length:0} m by path (>= 15) and hidden from the Human spawn");
                // G2b: among 1,500-3,000 prop bears a hiding spot is a crowd, not an open yard.
                var bin = new Vector3(spot.position.x, .45f, spot.position.z);
                int nearby = 0;
                foreach (var bear in bears)
                {
                    var box = bear.baked.GetComponent<Renderer>().bounds;
                    if (Vector3.Distance(box.center, bin) <= 3f) nearby++;
                }
                Check(nearby >= 20, $"G2b {spot.name} has {nearby} prop bears within 3 m (>= 20)");
            }
            // Inactive interactables are included, so a puzzle part or exit that is switched on
            // later must still have a reachable stand point from the spawn.
            foreach (var part in w.GetComponentsInChildren<Interactable>(true))
                if (part.kind == InteractKind.Puzzle || part.kind == InteractKind.RoomExit)
                    Check(HumanBot.TryStandPoint(part, toSpawn.position, out _), "G3 " + part.name + " has a stand point reachable from the spawn");

            m.StartMatch(); Advance(m, 1.6f);
            // LateUpdate of every view runs once, so board text and transforms show the new round
            // before they are read.
            SyncViews(w);
            // G18: a start board with text stands within 5 m of the spawn, in view and unblocked.
            Vector3 startEye = spawn + Vector3.up * 1.64f;
            Vector3 startLook = m.spawns.humanSpawn.forward;
            var start = Array.Find(w.Readables, r => Vector3.Distance(Flat3(r.Center), Flat3(spawn)) < 5f
                && Vector3.Angle(Flat3(r.Center - startEye), Flat3(startLook)) < 40f
                && !Physics.Linecast(startEye, r.Center, WallMask, QueryTriggerInteraction.Ignore));
            // The board found must also produce non-empty text for the current state.
            Check(start && !string.IsNullOrEmpty(start.Text(p, m.State)), "G18 a start board is in view from the spawn (" + (start ? start.name : "none") + ")");
            foreach (var board in w.Readables)
            {
                // Stand where a reader would and aim at the board.
                var spot = HumanBot.ReadPoint(board.transform);
                Place(m, Role.Human, spot);
                Look(m, Aim(m.State.human.position + Vector3.up * 1.6f, board.Center));
                // Placing and aiming as a reader would, the interaction must report this board.
                Check(board.LookedAt(m), "G4 " + board.name + " is readable from its stand point");

                // The stand point mirrored across the board: with something solid between the two
                // and open space there, the board must not read from that side.
                var behind = Flat3(board.Center) * 2f - Flat3(spot) + Vector3.up * .05f;
                var standEye = spot + Vector3.up * 1.6f;
                var behindEye = behind + Vector3.up * 1.6f;
                // Tested only when a solid lies between the two eye points and a 0.25 m sphere at
                // the far eye is clear, so a point buried in a wall is not used.
                if (Physics.Linecast(standEye, behindEye, WallMask, QueryTriggerInteraction.Ignore)
                    && !Physics.CheckSphere(behindEye, .25f, WallMask, QueryTriggerInteraction.Ignore))
                {
                    var back = Aim(behindEye, board.Center);
                    // Uses the overload that takes a bare ActorState, so the Human in the match
                    // state is left where it stood.
                    Check(!board.LookedAt(new ActorState { position = behind, yaw = back.y, pitch = back.x }, cfg.interactionRange),
                        "G4 " + board.name + " can't be read through the solid behind it");
                }
            }
            // Per-seed text and flashlight render checks for every board with world text.
            ReadableChecks(m, room);

            m.StartMatch(); Advance(m, 1.6f);
            SyncViews(w);
            // G13: no blown-out glare from any stand point a Human reads or works from.
            GlareChecks(m, room);

            // Connecting changes the session's status: put it back after each attempt.
            var session = FindFirstObjectByType<SessionManager>();
            // Hosting and then joining must each be refused with the offline-only status and no
            // connection. The shown status is restored after each attempt so the second result is
            // not read from the first.
            string shown = session.status;
            session.Connect(true);
            bool hostRefused = !session.connected && session.status == GameUI.OfflineOnly;
            session.status = shown;
            session.Connect(false);
            bool joinRefused = !session.connected && session.status == GameUI.OfflineOnly;
            session.status = shown;
            Check(hostRefused && joinRefused && !GameUI.OnlineAllowed(), "G12 rooms are offline-only: HOST and JOIN refuse with a status");

            // G15: every effect draws through a soft URP particle material with a texture.
            bool soft = true;
            int effects = 0;
            // Covers every active particle renderer in the scene. Each must have a material whose
            // shader name begins with the URP Particles prefix and a texture in _BaseMap. With no
            // particle systems at all, soft stays true.
            foreach (var fx in FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None))
            {
                effects++;
                var mat = fx.sharedMaterial;
                soft &= mat && mat.shader.name.StartsWith("Universal Render Pipeline/Particles/") && mat.GetTexture("_BaseMap");
            }
            Check(soft, $"G15 all {effects} particle systems use a soft URP particle material with a texture");
            int sitting = 0;
            // Every hazard is tested against every prop bear position with a 0.5 m margin; any
            // overlap counts.
            foreach (var hazard in w.GetComponentsInChildren<RoomHazard>())
                foreach (var b in w.PropBears)
                    if (hazard.Overlaps(b.transform.position, .5f)) sitting++;
            Check(sitting == 0, $"G16 no prop bear sits on a hazard volume ({sitting})");

            var exitDoors = w.roomExit.GetComponent<RoomExitDoors>();
            m.StartMatch(); Advance(m, 1.6f);
            // A 3-second hold on the exit at the start must leave it closed, with a prompt
            // beginning "LOCKED".
            Check(Hold(m, w.roomExit, 3f) && !m.State.exitOpen && HumanInteraction.Prompt(w.roomExit, m.State).StartsWith("LOCKED"),
                "G5 exit locked at start");
            m.DebugCommand(8);      // solve the room
            // After the solve, the hold must open the exit.
            Check(Hold(m, w.roomExit, cfg.exitSeconds + 0.3f) && m.State.exitOpen, "after a solve, hold E opens the exit");

            // G5b: once open, the exit leaves must stay out of the vestibule walls.
            for (int i = 0; i < 60; i++) { m.Tick(Idle(m.State.human), Idle(m.State.teddy), Tick); exitDoors.Step(Tick); }
            Physics.SyncTransforms();
            for (int i = 0; i < 40; i++) { exitDoors.Step(.05f); }   // let the leaves settle
            Physics.SyncTransforms();
            // Both leaves swing fully open, to 90 degrees.
            Check(Mathf.Approximately(exitDoors.Angle, exitDoors.openAngle) && exitDoors.openAngle == 90f,
                $"exit leaves swing open to {exitDoors.Angle:0} degrees");
            float worstPenetration = 0f;
            // Each box collider of the exit is tested against every box collider under the world
            // named "Vestibule wall", at their current poses. The deepest overlap found is kept,
            // and up to 2 cm is tolerated.
            foreach (var wall in w.roomExit.GetComponentsInChildren<BoxCollider>())
                foreach (var other in w.GetComponentsInChildren<BoxCollider>())
                {
                    if (other.name != "Vestibule wall"
                        || !Physics.ComputePenetration(wall, wall.transform.position, wall.transform.rotation,
                            other, other.transform.position, other.transform.rotation,
                            out _, out float depth)) continue;
                    worstPenetration = Mathf.Max(worstPenetration, depth);
                }
            Check(worstPenetration <= .02f, $"G5b open exit leaves stay out of the vestibule walls (penetration {worstPenetration:0.000} m)");
            // A point 3 m along the exit's local -z. The Human is steered straight at it for up to
            // 300 ticks (6 s), and the loop stops once the match leaves PLAYING.
            Vector3 outside = w.roomExit.transform.TransformPoint(new Vector3(0, 0, -3f));
            for (int steps = 0; steps < 300 && m.State.state == MatchState.PLAYING; steps++)
            {
                var toOut = outside - m.State.human.position;
                m.Tick(new PlayerCommand { move = Vector2.up, yaw = Mathf.Atan2(toOut.x, toOut.z) * Mathf.Rad2Deg }, Idle(m.State.teddy), Tick);
                exitDoors.Step(Tick); Physics.SyncTransforms();
            }
            Check(m.State.escaped && m.State.state == MatchState.HUMAN_WIN, "walking out through the open exit clears the room (escaped)");

            // G14: holding E on the locked exit raises one authority event, which a client
            // replays once from the snapshot; a click plays the room's click, not the rattle.
            m.StartMatch(); Advance(m, 1.6f);
            // Three seconds of door steps after the new round leave the exit doors shut before the
            // locked-door hold.
            for (int i = 0; i < 60; i++) { exitDoors.Step(.05f); }   // doors lie shut: the rattle only plays at a closed door
            Physics.SyncTransforms();
            // The serial before the hold, and a listener update that plays anything already
            // pending, make the counts below cover only this hold.
            int before = m.State.roomEventSerial;
            var listener = FindFirstObjectByType<GameAudio>();
            listener.Update();
            bool opened = Hold(m, w.roomExit, cfg.exitSeconds + .5f);
            int emitted = m.State.roomEventSerial - before;
            int played = listener.roomEventsPlayed;
            // Client side: the snapshot that replicated it replays the sound exactly once.
            var replica = JsonUtility.FromJson<MatchSnapshot>(JsonUtility.ToJson(m.State));
            m.IsAuthority = false; m.ApplySnapshot(replica); listener.Update(); m.IsAuthority = true;
            // The hold must raise exactly one event, that event must be the rattle, and the
            // listener must play one more room event, named as the locked-door rattle clip.
            Check(opened && emitted == 1 && m.State.roomEvent == RoomPuzzle.Rattle
                && listener.roomEventsPlayed == played + 1 && listener.lastRoomClip == "Locked door rattle",
                $"G14 holding E on the locked exit raises one authority event and plays the rattle from the snapshot ({opened}, {emitted}, {listener.lastRoomClip})");
            // Raises event 5 directly on the state; the next listener update must pick a clip
            // other than the rattle.
            RoomPuzzle.Event(m.State, 5);
            listener.Update();
            Check(listener.lastRoomClip != "Locked door rattle", "G14b a click (event 5) beside the locked exit plays the room's click, not the rattle");

            var seeds = new HashSet<int>();
            for (int round = 0; round < 5; round++)
            {
                // Dirty every room field before the new round.
                m.State.roomStep = 3; m.State.roomBits = -1;
                m.State.roomSolved = m.State.exitOpen = true; m.State.roomTimer = 99;
                m.StartMatch();
                seeds.Add(m.State.roomSeed);
                // A new round must leave the room exactly as Setup does for its seed.
                var probe = new MatchSnapshot { roomSeed = m.State.roomSeed };
                // A fresh snapshot carrying only the same seed is set up by the puzzle, and the
                // round's room fields must equal what Setup produced there.
                p.Setup(probe);
                Check(m.State.roomStep == probe.roomStep && m.State.roomBits == probe.roomBits
                    && m.State.roomTimer == probe.roomTimer && !m.State.roomSolved && !m.State.exitOpen,
                    $"G6 round {round + 1} resets the room for seed {m.State.roomSeed}");
            }
            // Five rounds must give at least 4 distinct seeds, which allows one repeat.
            Check(seeds.Count >= 4, $"G6 five rounds give {seeds.Count} distinct room seeds");

            m.StartMatch(); Advance(m, 1.6f);
            // Each switch must have a prompt in the new round and be of the Puzzle kind.
            foreach (var sw in p.switches)
                Check(p.Prompt(sw.index, m.State) != null && sw.kind == InteractKind.Puzzle,
                    "G7 " + sw.name + " has a prompt: " + p.Prompt(sw.index, m.State));

            // G19: the minimap points at the bot's first goal, and moves on once that readable has been read.
            var map = new Minimap();
            // The bot's first goal from an empty memory. The minimap must report a goal, and when
            // that goal is a read, the goal must be that board's centre.
            var step = p.NextBotGoal(m, new BotMemory());
            Check(map.Goal(m, null, out var goal) && (step.action != BotAction.Read || goal == step.readable.Center),
                "G19 the minimap's goal starts on " + step.Name);
            if (step.action == BotAction.Read)
            {
                // Passing the board as already read must move the minimap goal away from its
                // centre.
                map.Goal(m, step.readable, out var after);
                Check(after != step.readable.Center, "G19 the minimap's goal moves on once " + step.readable.name + " has been read");
            }

            var signs = new HashSet<string>();
            bool stable = true;
            foreach (int seed in Seeds)
            {
                // Describe is called twice per seed and must match itself, and the five seeds must
                // give at least 4 different descriptions.
                stable &= p.Describe(seed) == p.Describe(seed);
                signs.Add(p.Describe(seed));
            }
            Check(stable && signs.Count >= 4, "G8 the clue is deterministic per seed and differs across seeds (" + string.Join(" | ", signs) + ")");

            // G10: no slot the Human fits through but the bot can't use.
            SlotCheck(m);

            foreach (var sw in p.switches)
            {
                // Each switch gets a fresh round. Switches the puzzle reports unavailable at the
                // start are skipped; each other switch must raise exactly one event from one Tap.
                m.StartMatch(); Advance(m, 1.6f);
                if (p.Available(sw.index, m.State))
                {
                    int serial = m.State.roomEventSerial;
                    Tap(m, sw);
                    Check(m.State.roomEventSerial == serial + 1,
                        $"G11 one use of {sw.name} makes exactly one sound event ({m.State.roomEventSerial - serial}, event {m.State.roomEvent})");
                }
            }

            // Once warmed up, the room's views allocate nothing per frame.
            {
                m.StartMatch(); Advance(m, 1.6f);
                // Each view's LateUpdate, or else its Update, bound as a delegate.
                var updates = new List<Action>();
                // Collects LateUpdate, or else Update, with no parameters at any visibility, from
                // every behaviour under the world, inactive ones included. Only types in the
                // TeddyGame namespace are kept, and FactoryWorld is left out.
                foreach (var b in w.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    var method = b.GetType().GetMethod("LateUpdate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null)
                               ?? b.GetType().GetMethod("Update", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (method != null && b.GetType().Namespace == "TeddyGame" && b is not FactoryWorld)
                        updates.Add((Action)Delegate.CreateDelegate(typeof(Action), b, method));
                }
                // Two warm-up passes let one-time work such as lazy caches allocate before the
                // baseline. The delegates themselves are created before it, so they are not
                // counted.
                foreach (var u in updates) u();     // warm-up passes
                foreach (var u in updates) u();
                // Counts bytes allocated on this thread over ten passes of every view; the check
                // requires exactly zero.
                long baseline = GC.GetAllocatedBytesForCurrentThread();
                for (int frame = 0; frame < 10; frame++)
                    foreach (var u in updates) u();
                long allocated = GC.GetAllocatedBytesForCurrentThread() - baseline;
                Check(allocated == 0, $"the room's {updates.Count} views allocate nothing per frame ({allocated} B over 10 frames)");
            }
            // Whatever checks the puzzle type adds for its own room.
            p.RoomChecks(m);

            foreach (int seed in Seeds)
            {
                m.StartMatch(); Advance(m, 1.6f);
                // Each of the fixed seeds is applied after the new round and set up again by the
                // puzzle, then the views are synced so the boards show that seed.
                m.State.roomSeed = seed; p.Setup(m.State);
                SyncViews(w);
                var bot = new HumanBot();
                float began = m.State.time;
                // Up to 180 s of match time for the bot to solve the room and walk out, with the
                // exit doors stepped and physics synced each tick.
                while (m.State.state == MatchState.PLAYING && m.State.time < began + 180f)
                {
                    m.Tick(bot.Think(m, Tick), Idle(m.State.teddy), Tick);
                    exitDoors.Step(Tick); Physics.SyncTransforms();
                }
                Check(m.State.escaped, $"G9 the AI Human solves the room and leaves through the exit for seed {seed}, in {m.State.time - began:0}s (last: {bot.Activity} at {m.State.human.position}, {bot.Diagnostics})");
            }
        }

        /// <summary>
        /// Drops the height but keeps the length, unlike Flat, which also normalizes.
        /// </summary>
        static Vector3 Flat3(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        /// <summary>
        /// Runs the LateUpdate of every game behaviour under the world once, so world text and
        /// transforms match the current state before a check.
        /// </summary>
        public static void SyncViews(FactoryWorld w)
        {
            // Includes inactive behaviours, skips FactoryWorld and any type outside TeddyGame, and
            // calls LateUpdate through reflection where one exists. Physics.SyncTransforms
            // afterwards makes moved colliders visible to the next queries.
            foreach (var behaviour in w.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is FactoryWorld || behaviour.GetType().Namespace != "TeddyGame") continue;
                var method = behaviour.GetType().GetMethod("LateUpdate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);
                method?.Invoke(behaviour, null);
            }
            Physics.SyncTransforms();
        }

        /// <summary>G13: renders each stand point's view lit by a copy of the player's flashlight
        /// and fails if 4% or more of the centre comes out near-white. Each render is written to
        /// Logs/RoomGlare/.</summary>
        static void GlareChecks(MatchManager m, string room)
        {
            var w = m.world;
            HumanBot.EnsureNavMesh(w);
            // One view per interactable that has a collider, from the bot's stand point at eye
            // height toward the collider centre, plus one per readable from its read point toward
            // its centre.
            var stands = new List<(string name, Vector3 eye, Vector3 at)>();
            foreach (var part in w.GetComponentsInChildren<Interactable>(true))
            {
                var col = part.GetComponentInChildren<Collider>();
                if (!col) continue;
                Vector3 eye = HumanBot.StandPoint(part, m.spawns.HumanSpawn) + Vector3.up * 1.6f;
                stands.Add((part.name, eye, col.bounds.center));
            }
            foreach (var read in w.Readables) stands.Add((read.name, HumanBot.ReadPoint(read.transform) + Vector3.up * 1.6f, read.Center));

            float worst = 0f;
            string worstAt = "";
            Directory.CreateDirectory("Logs/RoomGlare");
            var player = FindFirstObjectByType<PlayerView>();
            // The player's own flashlight is turned off while the probe light renders and turned
            // back to its earlier state after the loop.
            bool wasLit = player.flashlight.enabled;
            player.flashlight.enabled = false;      // the probe light stands in for it
            // An off-screen camera with a 60-degree view, a black background and post-processing
            // on, rendering into a 256×256 texture with a 24-bit depth buffer.
            var rig = new GameObject("Glare camera");
            var cam = rig.AddComponent<Camera>();
            cam.fieldOfView = 60f;
            cam.nearClipPlane = .04f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.black;
            cam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            // A spot light given the range, cone angles and colour of the player's flashlight; its
            // intensity and pose are set for each view.
            var torch = new GameObject("Glare flashlight").AddComponent<Light>();
            var flashlight = player.flashlight;                                 // copy the real cone
            torch.type = LightType.Spot;
            torch.range = flashlight.range; torch.spotAngle = flashlight.spotAngle;
            torch.innerSpotAngle = flashlight.innerSpotAngle;
            torch.color = flashlight.color;
            var target = new RenderTexture(256, 256, 24);
            cam.targetTexture = target;
            var frame = new Texture2D(256, 256, TextureFormat.RGB24, false);
            for (int n = 0; n < stands.Count; n++)
            {
                var (name, eye, at) = stands[n];
                var look = Quaternion.LookRotation(at - eye);
                rig.transform.SetPositionAndRotation(eye, look);
                // Same falloff the player's own flashlight applies (PlayerView.FlashlightLevel).
                torch.intensity = player.FlashlightIntensity * player.FlashlightLevel(eye, look);
                // Offsets the light in the view's frame: 0.12 m right, 0.05 m down and pulled back
                // by the player's pullback distance.
                torch.transform.SetPositionAndRotation(eye + look * new Vector3(.12f, -.05f, -player.flashlightPullback), look);
                cam.Render();
                // ReadPixels copies from the active render texture into the CPU texture; Apply
                // uploads it, and the active target is then cleared.
                RenderTexture.active = target;
                frame.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
                frame.Apply();
                RenderTexture.active = null;
                int burned = 0;
                // Only the central 128×128 square (pixels 64 to 191 on each axis) is scored, and a
                // pixel counts as burned at grayscale 0.98 or more.
                for (int y = 64; y < 192; y++) for (int x = 64; x < 192; x++)
                    if (frame.GetPixel(x, y).grayscale >= .98f) burned++;       // saturated near-white: unreadable flare
                // Share of burned pixels. 655 of 16,384 is just under 4% and passes; 656 reaches
                // 4% and fails, since the worst share must stay below .04.
                float fraction = burned / (128f * 128f);
                if (fraction > worst) { worst = fraction; worstAt = name; }
                // Each view is saved under its two-digit index with spaces in the part name
                // replaced, so the worst one named in the failure can be found on disk.
                File.WriteAllBytes($"Logs/RoomGlare/{room}_{n:00}_{name.Replace(' ', '_')}.png", frame.EncodeToPNG());
            }
            player.flashlight.enabled = wasLit;
            cam.targetTexture = null;
            target.Release();
            // The camera rig, light and CPU texture are destroyed, and the render texture
            // released, before the check, so a failing check leaves none of them behind.
            Destroy(rig);
            Destroy(torch.gameObject);
            Destroy(frame);
            Check(worst < .04f, $"G13 no blown-out glare from {stands.Count} stand points (worst {worst:P1} at {worstAt})");
        }

        /// <summary>
        /// G4b: every readable with world text shows its clue for each seed (at least 10 visible
        /// characters), and, rendered from its stand point in the flashlight, reads as ink on
        /// paper: mean luminance under 0.85 and luminance spread over 0.04. Each render is
        /// written to Logs/RoomReadables/.
        /// </summary>
        static void ReadableChecks(MatchManager m, string room)
        {
            var w = m.world;
            var puzzle = w.puzzle;
            for (int index = 0; index < w.Readables.Length; index++)
            {
                var read = w.Readables[index];
                // Boards without world text are skipped entirely.
                if (!read.worldText) continue;
                bool same = true;
                int fewest = 999;
                // For each seed the puzzle and the board are set up again. The board's world text
                // must equal Text() for that state, and the fewest non-whitespace characters over
                // the five seeds must reach 10. The render below therefore shows the last seed's
                // text.
                foreach (int seed in Seeds)
                {
                    m.State.roomSeed = seed;
                    puzzle.Setup(m.State);
                    read.Refresh(m.State);
                    string shown = read.Text(puzzle, m.State);
                    int visible = 0;
                    foreach (char ch in read.worldText.text) if (!char.IsWhiteSpace(ch)) visible++;
                    fewest = Mathf.Min(fewest, visible);
                    same &= read.worldText.text == shown;
                }
                Check(same && fewest >= 10, $"G4b {read.name} has its clue written on it for 5 seeds (at least {fewest} characters)");

                SyncViews(w);
                // The camera and light use the board's read point at 1.6 m eye height, the same
                // view the bot reads from.
                Vector3 eye = HumanBot.ReadPoint(read.transform) + Vector3.up * 1.6f;
                Quaternion look = Quaternion.LookRotation(read.Center - eye);
                var rig = new GameObject("Readable check camera");
                var cam = rig.AddComponent<Camera>();
                rig.transform.SetPositionAndRotation(eye, look);
                cam.fieldOfView = 60f;
                cam.nearClipPlane = .04f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.black;
                cam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
                var torch = new GameObject("Readable check flashlight").AddComponent<Light>();
                torch.type = LightType.Spot;
                torch.range = 28f;
                torch.spotAngle = 60f;
                torch.innerSpotAngle = 22f;
                torch.intensity = 190f;
                torch.color = new Color(1f, .86f, .66f);
                var player = FindFirstObjectByType<PlayerView>();
                torch.transform.SetPositionAndRotation(eye + look * new Vector3(.12f, -.05f, -player.flashlightPullback), look);
                torch.intensity = player.FlashlightIntensity * player.FlashlightLevel(eye, look);
                bool wasLit = player && player.flashlight.enabled;
                if (player) player.flashlight.enabled = false;
                var target = new RenderTexture(256, 256, 24);
                cam.targetTexture = target;
                cam.Render();
                RenderTexture.active = target;
                var frame = new Texture2D(256, 256, TextureFormat.RGB24, false);
                frame.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
                frame.Apply();
                RenderTexture.active = null;

                // The page's area on screen, from its hit area's four corners.
                var hit = read.hitArea.transform;
                // The bounds start inverted (min 1, max 0), so the first corner sets them and the
                // rest only widen them.
                float narrowX = 1f, narrowY = 1f, wideX = 0f, wideY = 0f;
                // The corners of a unit square in the hit area's local XY plane; TransformPoint
                // scales them by that transform into the board's on-screen outline.
                foreach (var corner in new Vector3[] { new(-.5f, -.5f), new(.5f, -.5f), new(-.5f, .5f), new(.5f, .5f) })
                {
                    var seen = cam.WorldToViewportPoint(hit.TransformPoint(corner));
                    narrowX = Mathf.Min(narrowX, seen.x); wideX = Mathf.Max(wideX, seen.x);
                    narrowY = Mathf.Min(narrowY, seen.y); wideY = Mathf.Max(wideY, seen.y);
                }
                // Mean and spread of luminance over that area.
                double readSum = 0, readSq = 0; int texels = 0;
                // Viewport coordinates 0..1 are scaled by 256 and clamped to 0..255. A page partly
                // off-screen is therefore cut at the image edge, and one fully off-screen
                // collapses to an edge row or column.
                for (int row = Mathf.Clamp((int)(narrowY * 256), 0, 255); row <= Mathf.Clamp((int)(wideY * 256), 0, 255); row++)
                    for (int col = Mathf.Clamp((int)(narrowX * 256), 0, 255); col <= Mathf.Clamp((int)(wideX * 256), 0, 255); col++)
                    {
                        float luma = frame.GetPixel(col, row).grayscale;
                        readSum += luma; readSq += luma * luma; texels++;
                    }
                // Mean and standard deviation of luminance via E[x²] − mean². Max(0) guards a
                // small negative from rounding, and Max(1, texels) avoids dividing by zero.
                float mean = (float)(readSum / Mathf.Max(1, texels));
                // Example: a half-white, half-black area has mean 0.5 and spread 0.5; a blank
                // white page has mean near 1 and spread near 0, failing both limits.
                float contrast = Mathf.Sqrt(Mathf.Max(0, (float)(readSq / Mathf.Max(1, texels)) - mean * mean));
                Directory.CreateDirectory("Logs/RoomReadables");
                // Written before the check, so the image exists even when the check fails.
                File.WriteAllBytes($"Logs/RoomReadables/{room}_{index}.png", frame.EncodeToPNG());
                if (player) player.flashlight.enabled = wasLit;
                cam.targetTexture = null; target.Release();
                Destroy(rig); Destroy(torch.gameObject); Destroy(frame);
                Check(mean < .85f && contrast > .04f, $"G4b {read.name} reads as ink on paper in the flashlight (mean {mean:0.00} < 0.85, contrast {contrast:0.000} > 0.04)");
            }
        }

        /// <summary>G10 with the default limit of 0.3 m² per slot.</summary>
        static void SlotCheck(MatchManager m) => SlotCheck(m, .3f);

        /// <summary>
        /// Marks 0.1 m floor cells where a Human capsule fits but the NavMesh is missing, then
        /// flood-fills them into clusters. The largest cluster's area must stay within limit, and
        /// around each cluster the NavMesh must join points without a detour over 6 m.
        /// </summary>
        static void SlotCheck(MatchManager m, float limit)
        {
            var w = m.world;
            var size = w.roomSize;
            // Grid size in 0.1 m cells; a 12 × 20 m room gives 120 × 200 cells. roomSize.y is the
            // depth along the world's local z, with cells running from −x/2 to +x/2 across and
            // from 0 to depth.
            int columns = Mathf.RoundToInt(size.x / .1f);
            int rows = Mathf.RoundToInt(size.y / .1f);
            var blocked = new bool[columns, rows];
            var avoid = new List<Bounds>();
            foreach (var hazard in w.GetComponentsInChildren<RoomHazard>())
            {
                // Bounds.Expand grows the total size, so each hazard's box widens by 0.6 m on
                // every side in x and z.
                var bounds = hazard.WorldBounds; bounds.Expand(new Vector3(1.2f, 0, 1.2f)); avoid.Add(bounds);
            }
            for (int x = 0; x < columns; x++) for (int y = 0; y < rows; y++)
            {
                var p = w.transform.TransformPoint(new Vector3(-size.x / 2f + (x + .5f) * .1f, .05f, (y + .5f) * .1f));
                // A Human's capsule (radius 0.32 m) must fit here.
                if (Physics.CheckCapsule(p + Vector3.up * .32f, p + Vector3.up * 1.48f, .32f, WallMask, QueryTriggerInteraction.Ignore)) continue;
                bool hazard = false;
                // The hazard test uses a point 0.5 m above the cell, so ground-level hazard
                // margins are not counted as missing NavMesh.
                foreach (var b in avoid) hazard |= b.Contains(p + Vector3.up * .5f);
                // A cell is marked only if the Human fits, it is outside every hazard margin, and
                // no NavMesh lies within 0.45 m.
                if (!hazard && !NavMesh.SamplePosition(p, out _, .45f, NavMesh.AllAreas))
                    blocked[x, y] = true;
            }
            // Flood-fill each cluster of cells the Human fits but the NavMesh misses: the largest
            // must stay small, and around each one the NavMesh must join standable points without
            // a long detour.
            int largest = 0;
            var worst = Vector3.zero;
            var detour = 0f;
            var worstAt = Vector3.zero;
            var seen = new bool[columns, rows];
            var pending = new Stack<Vector2Int>();
            for (int cx = 0; cx < columns; cx++) for (int cy = 0; cy < rows; cy++)
            {
                // Depth-first fill over the four side neighbours through the shared stack. Cells
                // are marked seen when pushed, so none is counted twice, and count becomes the
                // cluster's size in cells.
                if (!blocked[cx, cy] || seen[cx, cy]) continue;
                int count = 0;
                Vector2 centroid = default;
                pending.Push(new Vector2Int(cx, cy)); seen[cx, cy] = true;
                while (pending.Count > 0)
                {
                    var step = pending.Pop();
                    count++;
                    centroid += step;
                    foreach (var next in new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down })
                    {
                        var near = step + next;
                        if (near.x < 0 || near.y < 0 || near.x >= columns || near.y >= rows || seen[near.x, near.y] || !blocked[near.x, near.y]) continue;
                        seen[near.x, near.y] = true;
                        pending.Push(near);
                    }
                }
                // The average cell index, converted back to the cell centre's local position and
                // then to world space.
                var local = new Vector3(-size.x / 2f + (centroid.x / count + .5f) * .1f, .05f, (centroid.y / count + .5f) * .1f);
                var place = w.transform.TransformPoint(local);
                if (count > largest) { largest = count; worst = place; }
                // Up to eight NavMesh points 1.2 m around the cluster's centre, in clear line from it:
                // every pair at least 1.5 m apart must be joined by a path without a long detour.
                var points = new List<Vector3>();
                // Eight directions 45 degrees apart. Each point 1.2 m out that samples onto the
                // NavMesh within 0.4 m is kept only if a 0.28 m sphere swept at 0.9 m height from
                // the cluster centre reaches it unblocked.
                for (int spot = 0; spot < 8; spot++)
                {
                    var ray = Quaternion.Euler(0, spot * 45, 0) * Vector3.forward;
                    if (!NavMesh.SamplePosition(place + ray * 1.2f, out var onMesh, .4f, NavMesh.AllAreas)) continue;
                    var here = place + Vector3.up * .9f;
                    var there = onMesh.position + Vector3.up * .9f;
                    if (Physics.SphereCast(here, .28f, (there - here).normalized, out _, (there - here).magnitude, WallMask, QueryTriggerInteraction.Ignore))
                        continue;
                    points.Add(onMesh.position);
                }
                for (int i = 0; i < points.Count; i++) for (int j = i + 1; j < points.Count; j++)
                {
                    var path = new NavMeshPath();
                    float straight = Vector3.Distance(points[i], points[j]);
                    // Pairs under 1.5 m apart are skipped.
                    if (straight < 1.5f) continue;
                    // An incomplete path starts at 999 before any partial corners are added, so
                    // any unreachable pair far exceeds the 6 m limit.
                    float along = NavMesh.CalculatePath(points[i], points[j], NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete ? 0f : 999f;
                    for (int k = 1; k < path.corners.Length; k++) along += Vector3.Distance(path.corners[k - 1], path.corners[k]);
                    // Detour is path length minus straight distance: two points 2 m apart joined
                    // by a 9 m path give 7 m and fail the check.
                    if (along - straight > detour) { detour = along - straight; worstAt = place; }
                }
            }
            // Each cell is 0.01 m², so the default 0.3 m² limit allows clusters of up to 30 cells.
            Check(largest * .1f * .1f <= limit, $"G10 no slot a Human fits through but the bot can't (largest {largest * .1f * .1f:0.00} m2 near {worst})");
            Check(detour <= 6f, $"G10 no gap gives the Human a shortcut the bot can't take (worst detour {detour:0.0} m near {worstAt})");
        }

        public static bool Tap(MatchManager m, Interactable target)
        {
            // Holds for the switch's own hold time plus 0.06 s (about three extra ticks), then one
            // idle tick with E released.
            bool ok = Hold(m, target, m.world.puzzle.Seconds(target.index) + 0.06f);
            m.Tick(Idle(m.State.human), Idle(m.State.teddy), Tick);
            return ok;
        }

        public static bool Hold(MatchManager m, Interactable target, float seconds)
        {
            var t = target.transform;
            // Stands 1.4 m in front of the target along its flattened forward, at floor height
            // 0.05 m.
            Place(m, Role.Human, new Vector3(t.position.x, 0.05f, t.position.z) + Flat(t.forward) * 1.4f);
            var collider = target.GetComponentInChildren<Collider>();
            var eye = m.State.human.position + Vector3.up * 1.6f;
            var aim = Aim(eye, collider.bounds.center);
            // The return value reflects only whether the aim found the target; callers check the
            // match state for the effect of the hold.
            bool looked = Look(m, aim) == target;
            // One aiming tick without E first, then ceil(seconds / Tick) ticks holding E, stopping
            // early once the match leaves PLAYING, for example after the escape.
            m.Tick(new PlayerCommand { yaw = aim.y, pitch = aim.x }, Idle(m.State.teddy), Tick);
            for (int i = 0; i < Mathf.CeilToInt(seconds / Tick) && m.State.state == MatchState.PLAYING; i++)
                m.Tick(new PlayerCommand { yaw = aim.y, pitch = aim.x, interact = true }, Idle(m.State.teddy), Tick);
            return looked;
        }

        public static Interactable Look(MatchManager m, Vector3 aim)
        {
            // Writes the view straight into the state and asks the interaction what is targeted,
            // without spending a tick.
            m.State.human.yaw = aim.y;
            m.State.human.pitch = aim.x;
            return m.interaction.Target(m);
        }

        public static Vector3 Aim(Vector3 from, Vector3 to)
        {
            // Returns (pitch, yaw, 0). DeltaAngle maps the 0..360 pitch to −180..180, so looking
            // 10 degrees up gives −10 and not 350.
            var angles = Quaternion.LookRotation(to - from).eulerAngles;
            return new Vector3(Mathf.DeltaAngle(0, angles.x), angles.y, 0f);
        }

        public static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // Zeroing y and normalizing gives a horizontal unit direction; a straight-up or
            // straight-down vector becomes zero, since Unity normalizes very small vectors to
            // zero.
            return v.normalized;
        }

        void RunTeddyChecks(MatchManager m)
        {
            var cfg = m.settings;
            var spawn = m.spawns.HumanSpawn;
            // Unit vector along the spawn's yaw, used to place actors ahead of or behind the
            // spawn.
            var forward = Quaternion.Euler(0, m.spawns.HumanYaw, 0) * Vector3.forward;

            m.StartMatch(); Advance(m, 1.6f);
            var start = m.State.teddy.position;
            // One 0.1 s tick moving toward yaw 90 must shift the Teddy more than 0.3 m.
            m.Tick(Idle(m.State.human), new PlayerCommand { move = Vector2.up, yaw = 90 }, .1f);
            Check(Vector3.Distance(start, m.State.teddy.position) > .3f, "Teddy movement");
            Advance(m, .3f);
            // The Teddy must be grounded before the jump tick and airborne after it.
            bool wasGrounded = m.State.teddy.grounded;
            m.Tick(Idle(m.State.human), new PlayerCommand { jump = true, yaw = m.State.teddy.yaw }, Tick);
            Check(wasGrounded && !m.State.teddy.grounded, "Teddy grounded flag follows a jump");
            m.Tick(Idle(m.State.human), new PlayerCommand { playDead = true, yaw = 180 }, Tick);
            float playingYaw = m.State.teddy.yaw;
            start = m.State.teddy.position;
            // While playing dead, a command with a new yaw, diagonal move, jump and sprint must
            // change neither the yaw nor the horizontal position by 1 mm or more.
            m.Tick(Idle(m.State.human), new PlayerCommand { yaw = 45, move = Vector2.one, jump = true, sprint = true }, .05f);
            Check(m.State.teddy.playingDead && m.State.teddy.yaw == playingYaw &&
                Vector2.Distance(new Vector2(start.x, start.z), new Vector2(m.State.teddy.position.x, m.State.teddy.position.z)) < .001f,
                "Play Dead blocks movement and body rotation");
            start = m.State.teddy.position;
            // Attacking from play dead must end play dead, raise the first attack, turn to yaw 45,
            // and move the Teddy more than 0.2 m along that direction within one 0.05 s tick.
            m.Tick(Idle(m.State.human), new PlayerCommand { attack = true, yaw = 45 }, .05f);
            Check(!m.State.teddy.playingDead && m.State.attackSerial == 1 && m.State.teddy.yaw == 45f &&
                Vector3.Dot(m.State.teddy.position - start, Quaternion.Euler(0, 45, 0) * Vector3.forward) > .2f,
                "Attack from Play Dead pounces at once, where the Teddy looks");

            // The first hit costs one life; after respawn, the check expects the second hit to end
            // the match with HUMAN_WIN.
            m.Damage(Role.Teddy, true);
            Check(m.State.teddyLives == cfg.lives - 1 && m.State.teddy.dead, "Teddy first life");
            Advance(m, cfg.respawnSeconds + .1f);
            Check(!m.State.teddy.dead, "Teddy respawn");
            m.Damage(Role.Teddy, true);
            Check(m.State.state == MatchState.HUMAN_WIN, "Human elimination victory");

            m.StartMatch(); Advance(m, 1.6f);
            Place(m, Role.Human, spawn);
            // The Teddy stands 6 m ahead and the Human aims at the centre of its collider; the
            // decoy bear placed at 5.75 m stands in that line of fire.
            Place(m, Role.Teddy, spawn + forward * 6f);
            Physics.SyncTransforms();
            var aim = Aim(m.State.human.position + Vector3.up * 1.6f, m.teddy.visual.GetComponentInChildren<Collider>().bounds.center);
            m.State.human.yaw = aim.y;
            m.State.human.pitch = aim.x;
            // A factory bear standing where the ray would hit a Teddy: ordinary bears must
            // never be valid Focus targets.
            var decoy = Instantiate(m.world.bearPrefab, spawn + forward * 5.75f, Quaternion.identity);
            decoy.gameObject.SetActive(true);
            decoy.isPlayer = false;
            decoy.ApplyPose(TeddyPoseLibrary.Sit);
            Physics.SyncTransforms();
            // This raycast only names what was hit for the failure message; Fire does its own
            // test.
            Physics.Raycast(m.State.human.position + Vector3.up * 1.6f, Quaternion.Euler(aim.x, aim.y, 0) * Vector3.forward,
                out var aimed, cfg.focusRange, FocusMask, QueryTriggerInteraction.Ignore);
            // Fire must report no hit on the decoy and cost the Teddy no life.
            Check(!m.focus.Fire(m) && m.State.teddyLives == cfg.lives,
                "ordinary bear blocks Focus and takes no gameplay damage (ray hit " + (aimed.collider ? aimed.collider.name : "nothing") + ")");
            // DestroyImmediate removes the decoy before the next Fire, which must then hit the
            // Teddy and cost exactly one life.
            DestroyImmediate(decoy.gameObject);
            Advance(m, .25f);
            Check(m.focus.Fire(m) && m.State.teddyLives == cfg.lives - 1 && m.State.teddy.dead, "Focus ray hits real bear exactly once");

            m.StartMatch(); Advance(m, 1.6f);
            Place(m, Role.Human, spawn);
            // The Teddy stands 1.3 m behind the Human, facing the same way, so its pounce goes
            // straight at the Human's back.
            Place(m, Role.Teddy, spawn - forward * 1.3f);
            m.State.teddy.yaw = m.spawns.HumanYaw;
            float attackTime = m.State.time;
            m.attack.TryPounce(m, m.State.teddy.yaw);
            Advance(m, .25f);
            Check(m.State.humanLives == cfg.lives - 1 && m.State.human.dead, "pounce hits Human");
            // The pounce must set attackAt to the pounce time plus pounceCooldown, and a second
            // pounce before then must not raise attackSerial.
            Check(Mathf.Approximately(m.State.teddy.attackAt, attackTime + cfg.pounceCooldown), $"pounce cooldown is {cfg.pounceCooldown}s");
            int serial = m.State.attackSerial;
            m.attack.TryPounce(m, m.State.teddy.yaw);
            Check(m.State.attackSerial == serial, "no second pounce during cooldown");

            // Shut double doors stop the Teddy until it nudges one leaf ajar with E.
            m.StartMatch(); Advance(m, 1.6f);
            var doors = m.world.doors.GetComponent<SwingDoors>();
            Place(m, Role.Teddy, doors.Point(.25f, -3f));
            Check(!TeddyDoors.CanNudge(m), "Teddy can't nudge the doors from across the room");
            var beyond = doors.Point(.56f, 1.6f);
            // Walks the Teddy toward the far-side point for up to ticks steps, stopping once it is
            // past 1.2 on the doors' Locate y axis. Doors and physics are stepped each tick.
            void WalkThrough(int ticks)
            {
                for (int i = 0; i < ticks && doors.Locate(m.State.teddy.position).y < 1.2f; i++)
                {
                    var step = beyond - m.State.teddy.position;
                    m.Tick(Idle(m.State.human), new PlayerCommand { move = Vector2.up, yaw = Mathf.Atan2(step.x, step.z) * Mathf.Rad2Deg }, Tick);
                    doors.Step(Tick); Physics.SyncTransforms();
                }
            }
            Place(m, Role.Teddy, doors.Point(.42f, -.9f));
            WalkThrough(150);
            // After 150 steps the Teddy must still be short of 0 on that axis.
            Check(doors.Locate(m.State.teddy.position).y < 0f, "shut doors stop the Teddy");

            Place(m, Role.Teddy, doors.Point(.42f, -.9f));
            // From the close starting point the Teddy must be able to nudge the doors, unlike from
            // across the room.
            Check(TeddyDoors.CanNudge(m), "Teddy can nudge the doors from beside them");
            m.Tick(Idle(m.State.human), new PlayerCommand { interact = true, yaw = m.State.teddy.yaw }, Tick);
            // One E tick must set a door crack while doorsOpen stays false.
            Check(m.State.doorCrack != 0 && !m.State.doorsOpen, "E nudges one leaf ajar, not the whole doors");
            WalkThrough(300);
            Check(doors.Locate(m.State.teddy.position).y > 1.2f, $"Teddy slips through the gap (stopped at {doors.Locate(m.State.teddy.position)})");
            // 100 idle ticks (2 s) let the nudged leaf swing back. Both hinges must end within 0.1
            // degree of their closed rotation and the crack must be cleared.
            for (int i = 0; i < 100; i++) { m.Tick(Idle(m.State.human), Idle(m.State.teddy), Tick); doors.Step(Tick); }
            Check(m.State.doorCrack == 0 && Quaternion.Angle(doors.leftHinge.localRotation, Quaternion.identity) < .1f
                && Quaternion.Angle(doors.rightHinge.localRotation, Quaternion.identity) < .1f,
                "the nudged leaf falls shut behind the Teddy");

            // Soul Swap: the Teddy takes the bear's place and the bear plays dead where the Teddy was.
            m.StartMatch(); Advance(m, 1.6f);
            // The Human stands 6 m behind the spawn and the Teddy 1.5 m ahead. The first prop bear
            // is moved 4.5 m ahead after its original spot is saved for the round-reset check.
            Place(m, Role.Human, spawn - forward * 6f);
            Place(m, Role.Teddy, spawn + forward * 1.5f);
            var swapTarget = m.world.PropBears[0];
            var binSpot = swapTarget.transform.position;
            var teddyAt = m.State.teddy.position;
            var bearSpot = spawn + forward * 4.5f;
            int pose = swapTarget.pose;
            swapTarget.transform.position = bearSpot; Physics.SyncTransforms();
            // Aims from 0.65 m above the Teddy's feet to 0.2 m above the bear's.
            var swapAim = Aim(teddyAt + Vector3.up * .65f, bearSpot + Vector3.up * .2f);
            m.Tick(Idle(m.State.human), new PlayerCommand { soulSwap = true, yaw = swapAim.y, pitch = swapAim.x }, Tick);
            // After one swap tick the Teddy must be within 5 cm of the bear's spot horizontally
            // and playing dead, and the bear must be within 1 cm of where the Teddy stood.
            Check(Vector2.Distance(new Vector2(m.State.teddy.position.x, m.State.teddy.position.z), new Vector2(bearSpot.x, bearSpot.z)) < .05f
                && m.State.teddy.playingDead, "Soul Swap moves the Teddy into the bear, playing dead");
            Check(Vector3.Distance(swapTarget.transform.position, teddyAt) < .01f, "the factory bear is left where the Teddy stood");
            // The bears swap poses too: the bear left behind takes the Teddy's pose.
            Check(m.State.teddy.pose == pose && swapTarget.pose == TeddyPoseLibrary.Sit
                && swapTarget.baked.sharedMesh == TeddyPoseLibrary.Instance.poses[TeddyPoseLibrary.Sit].baked,
                "Soul Swap trades poses: the Teddy takes the bear's, the bear left behind sits");
            // swapAt must equal the current time plus swapCooldown, and an immediate second
            // TrySwap must be refused.
            Check(Mathf.Approximately(m.State.teddy.swapAt, m.State.time + cfg.swapCooldown) && !TeddySoulSwap.TrySwap(m, swapAim.y, swapAim.x),
                $"Soul Swap cooldown is {cfg.swapCooldown}s");
            // Attacking straight after the swap must clear both playingDead and swapped and raise
            // the first attack.
            m.Tick(Idle(m.State.human), new PlayerCommand { attack = true, yaw = m.State.teddy.yaw }, Tick);
            Check(!m.State.teddy.playingDead && !m.State.teddy.swapped && m.State.attackSerial == 1,
                "Attack straight out of a fresh Soul Swap pounces");
            // A swapped Teddy moving wakes the body up and clears the flag.
            m.StartMatch(); Advance(m, 1.6f);
            Place(m, Role.Human, spawn - forward * 6f);
            Place(m, Role.Teddy, spawn + forward * 1.5f);
            swapTarget.transform.position = bearSpot; Physics.SyncTransforms();
            m.Tick(Idle(m.State.human), new PlayerCommand { soulSwap = true, yaw = swapAim.y, pitch = swapAim.x }, Tick);
            // One move tick after a swap must clear both flags.
            m.Tick(Idle(m.State.human), new PlayerCommand { move = Vector2.up, yaw = m.State.teddy.yaw }, Tick);
            Check(!m.State.teddy.playingDead && !m.State.teddy.swapped, "moving wakes the body the Teddy swapped into");
            Advance(m, cfg.swapCooldown);
            Check(TeddySoulSwap.Ready(m.State), "Soul Swap recharges");
            // StartMatch must return the swapped bear to its saved spot, within 1 cm, and to its
            // original pose.
            m.StartMatch();
            Check(Vector3.Distance(swapTarget.transform.position, binSpot) < .01f
                && swapTarget.pose == pose, "new round puts swapped bears back, in their own pose");

            // AI Human: the Teddy playing dead is invisible.
            m.StartMatch(); Advance(m, 1.6f);
            Place(m, Role.Human, spawn); m.State.human.yaw = m.spawns.HumanYaw;
            Place(m, Role.Teddy, spawn + forward * 5f);
            // The Teddy plays dead 5 m ahead in the bot's view; 150 bot ticks (3 s) must cost it
            // no life.
            m.Tick(Idle(m.State.human), new PlayerCommand { playDead = true, yaw = m.State.teddy.yaw }, Tick);
            var ai = new HumanBot();
            for (int i = 0; i < 150; i++) m.Tick(ai.Think(m, Tick), Idle(m.State.teddy), Tick);
            Check(m.State.teddyLives == cfg.lives, "AI Human ignores a Teddy playing dead");

            // AI Human: shoots a Teddy it can see moving.
            m.StartMatch(); Advance(m, 1.6f);
            Place(m, Role.Human, spawn); m.State.human.yaw = m.spawns.HumanYaw;
            Place(m, Role.Teddy, spawn + forward * 5f);
            ai = new HumanBot();
            float deadline = m.State.time + 4f;
            // The Teddy strafes sideways as sin(2t) for up to 4 s. The bot must take exactly one
            // life; the message logs shots and aim when it fails.
            while (m.State.teddyLives == cfg.lives && m.State.time < deadline)
                m.Tick(ai.Think(m, Tick), new PlayerCommand { move = new Vector2(Mathf.Sin(m.State.time * 2f), 0), yaw = m.spawns.HumanYaw }, Tick);
            Check(m.State.teddyLives == cfg.lives - 1, $"AI Human shoots a Teddy it sees moving (shots {m.State.shotSerial}, last: {ai.Activity}, Teddy at {m.State.teddy.position}, Human yaw {m.State.human.yaw:0} pitch {m.State.human.pitch:0})");
        }

        /// <summary>
        /// A command that keeps the actor's current view and does nothing else.
        /// </summary>
        public static PlayerCommand Idle(ActorState a) => new() { yaw = a.yaw, pitch = a.pitch };

        /// <summary>
        /// Moves both the state position and the actor's body, then syncs physics so casts see the
        /// body at once.
        /// </summary>
        public static void Place(MatchManager m, Role role, Vector3 position)
        {
            (role == Role.Human ? m.State.human : m.State.teddy).position = position;
            (role == Role.Human ? m.human : m.teddy).Teleport(position);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Runs ceil(time / Tick) idle ticks, so durations are rounded up to whole steps.
        /// </summary>
        public static void Advance(MatchManager m, float time)
        {
            for (int i = 0; i < Mathf.CeilToInt(time / Tick); i++)
                m.Tick(Idle(m.State.human), Idle(m.State.teddy), Tick);
        }

        /// <summary>
        /// The five fixed seeds shared by the clue, readable and bot solve checks.
        /// </summary>
        public static readonly int[] Seeds = { 11, 222, 3333, 44444, 555555 };
    }
}

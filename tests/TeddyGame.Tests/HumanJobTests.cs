// Jobs played as the Human in the Factory: HUMAN (SOLO), then keys and mouse as the player delivers them.
using UnityEngine;
using Xunit;

namespace TeddyGame.Tests
{
    /// <summary>
    /// Plays the Factory and one room as the Human through the same helpers the player uses, with
    /// each test starting from Game.Load and Game.Play, so keys are released, the seed is 7 and the
    /// round has reached PLAYING. Input goes in as held or pressed keys, mouse deltas and clicks on
    /// drawn button text, and outcomes are read from MatchSnapshot, scene objects and the drawn
    /// screen text. Press and Hold add three frames after the input so a fixed step has taken it
    /// before any assertion. Tests run one at a time because the engine is a single static world.
    /// </summary>
    public class HumanJobTests
    {
        /// <summary>
        /// Read on each use, because every Load builds a new MatchManager whose settings the bounds
        /// are checked against.
        /// </summary>
        static GameSettings Cfg => Game.Match.settings;

        [Fact]
        public void Job05_HumanMovesLooksSprintsAndJumps()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            Vector3 start = Game.State.human.position;
            Game.Hold(KeyCode.W, 1);
            // Holding W for 1 s is 60 frames, plus 3 after release, so the flat distance should be
            // about humanWalk; the 0.85–1.1 window absorbs acceleration and the trailing frames.
            Assert.InRange(Game.Flat(start, Game.State.human.position), Cfg.humanWalk * .85f, Cfg.humanWalk * 1.1f);

            // The mouse turns the look by its delta times the sensitivity.
            float yaw = Game.State.human.yaw;
            // The delta lasts one frame only, because NewFrame zeroes the queued mouse after
            // copying it.
            HostInput.Mouse(90, 0);
            Game.Frames(3);
            // 90 units turning the look 180° means a sensitivity of 2 here; DeltaAngle keeps the
            // turn within -180..180, so the absolute value covers either direction, and 1 is the
            // number of decimal places compared.
            Assert.Equal(180, Mathf.Abs(Mathf.DeltaAngle(yaw, Game.State.human.yaw)), 1);

            start = Game.State.human.position;
            // Shift stays held through Hold's release frames and is let go afterwards, so the
            // whole walk counts as sprint.
            HostInput.Hold(KeyCode.LeftShift);
            Game.Hold(KeyCode.W, 1);
            HostInput.Release(KeyCode.LeftShift);
            Assert.InRange(Game.Flat(start, Game.State.human.position), Cfg.humanSprint * .85f, Cfg.humanSprint * 1.1f);
            // 1 s spent out of 5 leaves 0.8, and the window is ±0.1 around that.
            Assert.InRange(Game.State.human.stamina, .7f, .9f);   // 1 s of staminaSeconds' 5 spent

            float ground = Game.State.human.position.y;
            // Press already runs 3 frames, so the height is read after about 15 frames in the air.
            Game.Press(KeyCode.Space);
            Game.Seconds(.2f);
            Assert.True(Game.State.human.position.y > ground + .5f, "no jump");
            // A further second is enough to come down, and the landing height must be within 0.1 m
            // of the take-off height.
            Game.Seconds(1);
            Assert.True(Game.State.human.grounded && Mathf.Abs(Game.State.human.position.y - ground) < .1f, "never landed");
        }

        [Fact]
        public void Job06_Flashlight_TogglesAndDimsNearWalls()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            // Looked up only after Play, because the view belongs to the running round.
            var view = Object.FindFirstObjectByType<PlayerView>();
            Game.Seconds(1);
            Assert.True(view.flashlight.enabled);
            // The intensity with nothing in front is the baseline for the dimming check below.
            float open = view.flashlight.intensity;

            // Both the match state and the light component are checked, so the toggle must reach
            // both the simulation and the view.
            Game.Press(KeyCode.F);
            Assert.False(Game.State.human.flashlight);
            Assert.False(view.flashlight.enabled);
            Game.Press(KeyCode.F);
            Assert.True(Game.State.human.flashlight && view.flashlight.enabled);

            // Spawned facing the dividing wall 12 m away: walk up to it.
            Game.Hold(KeyCode.W, 3);
            // Dimmed means below 20% of the open-space intensity.
            Assert.True(view.flashlight.intensity < open * .2f, $"not dimmed at the wall: {view.flashlight.intensity} of {open}");
        }

        [Fact]
        public void Job07_FocusBeam_SpendsAChargeHitsTheTeddyAndRecharges()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            var human = Game.State.human;
            // Euler(0, yaw, 0) times forward is the level direction the Human faces, so the Teddy
            // is set 6 m straight ahead.
            Game.Place(Role.Teddy, human.position + Quaternion.Euler(0, human.yaw, 0) * Vector3.forward * 6);
            Game.Face(Game.Match.teddy.visual.hitbox.bounds.center);
            // GetMouseButtonDown(1) resolves to Mouse0 + 1, which is Mouse1.
            HostInput.Press(KeyCode.Mouse1);
            Game.Frames(3);
            Assert.Equal(Cfg.focusCapacity - 1, Game.State.charges);
            Assert.Equal(Cfg.lives - 1, Game.State.teddyLives);
            // The expected strings mean a three-pip meter with one pip empty and a 10 s countdown.
            Assert.True(Game.Shows("FOCUS  ●●○") && Game.Shows("Next charge in 10s") && Game.Shows("REAL TEDDY HIT — LIFE REMOVED"), Game.Screen);
            // The extra 0.1 s covers frame rounding in Seconds.
            Game.Seconds(Cfg.focusRecharge + .1f);
            Assert.Equal(Cfg.focusCapacity, Game.State.charges);
        }

        [Fact]
        public void Job08_FactoryObjectives_GeneratorDoorsKeyCrateExitEscape()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            var world = Game.Match.world;
            // Each hold is the setting plus 0.3 s, so a hold that is only slightly late still
            // completes.
            Game.Use(world.generatorRoot.GetComponent<Interactable>(), Cfg.generatorSeconds + .3f);
            Assert.True(Game.State.generator, "generator not started");
            Game.Use(world.doors, Cfg.doorSeconds + .3f);
            Assert.True(Game.State.doorsOpen, "doors not open");
            Game.Seconds(1);   // the leaves swing out of the way
            // keyCrate is the same every run because Game.Click reseeds Random before starting the
            // round.
            Game.Use(world.crates[Game.State.keyCrate], Cfg.searchSeconds + .3f);
            Assert.True(Game.State.hasKey, "no key from crate " + Game.State.keyCrate);
            Assert.True(Game.Shows("YOU FOUND THE EXIT KEY") && Game.Shows("ESCAPE — KEY IN HAND"), Game.Screen);
            Game.Use(world.exitRoot.GetComponent<Interactable>(), Cfg.exitSeconds + .3f);
            Assert.True(Game.State.escaped && Game.State.state == MatchState.HUMAN_WIN);
            Assert.True(Game.Shows("YOU ESCAPED") && Game.Shows("HUMAN WINS"), Game.Screen);
        }

        [Fact]
        public void Job09_ReadTheKeyMap_OpensWithItsMarkAndPutsBack()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            var map = Game.Match.world.keyMap;
            // The map is approached only after the same door opening and wait that Job08 uses.
            Game.Use(Game.Match.world.doors, Cfg.doorSeconds + .3f);
            Game.Seconds(1);
            Game.Approach(map);
            Assert.True(Game.Shows("E — READ THE MAP"), Game.Screen);
            Game.Press(KeyCode.E);
            // Same compares references, so the exact map object must be the one being read.
            Assert.Same(map, Game.LocalInput.reading);
            Assert.True(Game.Shows("E — PUT IT BACK"), Game.Screen);
            // The X is drawn where the key's crate pile is: left or right of the paper.
            Vector3 pile = Game.Match.world.crates[Game.State.keyCrate].transform.parent.position;
            Assert.True(map.mark.enabled && map.MarkUV.width > 0);
            // A crate pile with x above 15 selects the right-pointing material, and any other
            // selects the left.
            Assert.Equal(pile.x > 15 ? map.pointRight : map.pointLeft, map.mark.sharedMaterial);
            Game.Press(KeyCode.E);
            Assert.Null(Game.LocalInput.reading);
            Assert.False(Game.Shows("E — PUT IT BACK"));
        }

        [Fact]
        public void Job15_LivesDeathRespawnAndRoundEnd()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            Game.Hold(KeyCode.W, .5f);
            // F3 opens the development panel, and its buttons are clicked by their text.
            Game.Press(KeyCode.F3);
            Game.Click("Remove Human life");
            Assert.True(Game.State.human.dead && Game.State.humanLives == Cfg.lives - 1);
            Game.Seconds(.6f);   // past the jumpscare
            Assert.True(Game.Shows("1 LIFE REMAINING") && Game.Shows("Respawning in 3"), Game.Screen);
            // From the death, 0.6 plus respawnSeconds − 0.9 is 0.3 s short of the respawn, so the
            // Human is still dead.
            Game.Seconds(Cfg.respawnSeconds - .9f);
            Assert.True(Game.State.human.dead, "respawned early");
            // 0.4 s more puts the total 0.1 s past respawnSeconds.
            Game.Seconds(.4f);
            Assert.False(Game.State.human.dead);
            Assert.True(Game.Flat(Game.State.human.position, Game.Match.spawns.HumanSpawn) < .1f, "not back at the spawn");

            // With one life left, this removal ends the round in the Teddy's favour.
            Game.Click("Remove Human life");
            Assert.Equal(MatchState.TEDDY_WIN, Game.State.state);
            Assert.True(Game.Shows("YOU WERE FOUND") && Game.Shows("TEDDY WINS"), Game.Screen);
            // After the win screen the match moves to ROUND_END, where the restart button is
            // drawn.
            Game.Seconds(1.6f);
            Assert.Equal(MatchState.ROUND_END, Game.State.state);
            int round = Game.State.round;
            Game.Click("RESTART ROUND");
            Assert.True(Game.State.round == round + 1 && Game.State.state == MatchState.STARTING);
            Assert.True(Game.Until(() => Game.State.state == MatchState.PLAYING, 2));
            // The Human loses both lives again, with a respawn in between, so the round ends and
            // MAIN MENU appears.
            Game.Click("Remove Human life");
            Game.Seconds(Cfg.respawnSeconds + .2f);
            Game.Click("Remove Human life");
            Game.Click("MAIN MENU");
            Assert.False(Game.Session.connected);
            Assert.True(Game.Shows("[HUMAN (SOLO)]") && Game.Shows("Disconnected."), Game.Screen);
        }

        [Fact]
        public void Job16_InMatchKeys_TabBEscAndF3()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            // Tab swaps the local role, and the HUD then shows the Teddy's line.
            Game.Press(KeyCode.Tab);
            Assert.Equal(Role.Teddy, Game.Session.localRole);
            Assert.True(Game.Shows("TEDDY   /   2 LIVES"), Game.Screen);
            Game.Press(KeyCode.Tab);
            Assert.Equal(Role.Human, Game.Session.localRole);

            Game.Press(KeyCode.B);
            Assert.True(Game.Session.BotPlaysHuman && Game.Shows("B TAKE OVER HUMAN") && Game.Shows("AI: "), Game.Screen);
            Game.Press(KeyCode.B);
            Assert.True(!Game.Session.BotPlaysHuman && Game.Shows("B AI HUMAN"), Game.Screen);

            // Escape opens the in-match menu, and RESUME must clear menuOpen again.
            Game.Press(KeyCode.Escape);
            Assert.True(Game.Shows("KEEP LISTENING") && Game.Shows("[LEAVE MATCH]"), Game.Screen);
            Game.Click("RESUME");
            Assert.False(Game.LocalInput.menuOpen);

            Game.Press(KeyCode.F3);
            Assert.True(Game.Shows("DEVELOPMENT / F3"), Game.Screen);
            // Each development button is drawn inside brackets.
            foreach (var button in new[] { "Reset round", "Remove Human life", "Remove Teddy life", "Refill Focus", "Activate generator",
                "Human to spawn", "Teddy to spawn", "Give exit key", "Solve room puzzle" })
                Assert.True(Game.Shows("[" + button + "]"), button + " missing:\n" + Game.Screen);
            Game.Click("Activate generator");
            Game.Click("Give exit key");
            Assert.True(Game.State.generator && Game.State.hasKey);
            Game.Click("Remove Teddy life");
            Assert.Equal(Cfg.lives - 1, Game.State.teddyLives);

            Game.Press(KeyCode.Escape);
            Game.Click("LEAVE MATCH");
            Assert.True(!Game.Session.connected && Game.Shows("[HUMAN (SOLO)]"), Game.Screen);
            // Leaving shuts the menu and ESC on the main menu opens nothing: the next round takes input at once.
            Assert.False(Game.LocalInput.menuOpen);
            // On the main menu, Escape must leave menuOpen false.
            Game.Press(KeyCode.Escape);
            Assert.False(Game.LocalInput.menuOpen);
            Game.Play("HUMAN (SOLO)");
            Assert.False(Game.Shows("KEEP LISTENING"), Game.Screen);
            Vector3 start = Game.State.human.position;
            Game.Hold(KeyCode.W, .5f);
            // More than 0.5 m in half a second shows that movement input reaches the new round.
            Assert.True(Game.Flat(start, Game.State.human.position) > .5f, "the new round's controls are dead");
        }

        [Fact]
        public void Job17_Hud_PromptBarNoticeMinimapAndRoomBanner()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            // Assert.Contains on the drawn list needs an exact item, unlike Shows, which matches
            // substrings.
            foreach (var mark in new[] { "N", "S", "W", "E", "EXIT" }) Assert.Contains(mark, HostInput.Drawn);   // the minimap
            var generator = Game.Match.world.generatorRoot.GetComponent<Interactable>();
            HumanBot.EnsureNavMesh(Game.Match.world);
            // The walk result is not asserted here; the prompt check below fails if the Human did
            // not arrive.
            Game.WalkTo(HumanBot.StandPoint(generator, Game.State.human.position));
            Game.Face(generator);
            Assert.True(Game.Shows("HOLD E — START GENERATOR"), Game.Screen);
            // E is held by hand instead of with Use, so the bar can be read partway through the
            // hold.
            HostInput.Hold(KeyCode.E);
            Game.Seconds(1);
            Assert.InRange(Game.State.interactionProgress, .2f, .5f);   // the bar a third of the way
            HostInput.Release(KeyCode.E);
            Game.Frames(3);
            // Releasing E before the hold completes resets the progress to 0.
            Assert.Equal(0, Game.State.interactionProgress);

            // A room shows its banner and the minimap's goal.
            Game.Load(Game.RoomIndex("Quality Assurance"));
            Game.Play("HUMAN (SOLO)");
            Assert.Contains("GOAL", HostInput.Drawn);
            var console = Game.Match.world.puzzle.switches[QAPuzzle.Console];
            Game.Use(console, 2.2f);
            // Either leg text is accepted.
            Assert.True(Game.Shows("TEST 1/4 — RUN TO THE") || Game.Shows("TEST 1/4 — RUN THROUGH THE CRUSHER"), Game.Screen);
            // Failing the leg raises the room's notice.
            Game.Seconds(Cfg.qaLegSeconds);
            Assert.True(Game.Shows("TEST CYCLE FAILED") && Game.Shows("CYCLE FAILED — RESTART IT AT THE TEST CONSOLE (ROOM CENTRE)"), Game.Screen);
        }
    }
}

// The rules the jobs rest on: rooms' right and wrong uses and timers, lives, the Focus beam, the
// Soul Swap's reach, standing up, holds and stamina (each on a player scene, in a round under way),
// and the sanitising of a guest's wire input.
using UnityEngine;
using Xunit;

namespace TeddyGame.Tests
{
    public class RuleTests
    {
        static MatchManager M => Game.Match;
        static GameSettings Cfg => Game.Match.settings;

        /// <summary>
        /// Moves game time on through GameplaySmoke rather than through frames.
        /// </summary>
        static void Advance(float seconds) => GameplaySmoke.Advance(M, seconds);

        // The room's own checks (RoomChecks) on the player's room scene: its right and wrong uses,
        // timers, views and the AI solving it for several seeds.
        [Theory]
        [InlineData("Cutting")]
        [InlineData("Sewing")]
        [InlineData("Stuffing")]
        [InlineData("Packaging")]
        [InlineData("Shipping")]
        [InlineData("Admin")]
        [InlineData("Design")]
        [InlineData("Quality Assurance")]
        public void Room_RightAndWrongUsesAndTimers(string room)
        {
            Game.Load(Game.RoomIndex(room));
            Game.Frames(2);
            M.world.puzzle.RoomChecks(M);
        }

        [Fact]
        public void FrameTestRoom_OnlyAFullHoldSetsTheSwitch()
        {
            Game.Load(Game.RoomIndex("Frame Test"));
            Game.Play("HUMAN (SOLO)");
            var test = M.world.puzzle.switches[0];
            // .6 s is short of a full hold; when the hold is let go, its progress drops back to 0.
            Game.Use(test, .6f);
            Assert.False(Game.State.roomSolved, "a short hold set the switch");
            Assert.Equal(0, Game.State.interactionProgress);
            // The exit is held past its full time while the room is unsolved.
            Game.Use(M.world.roomExit, Cfg.exitSeconds + .3f);
            Assert.False(Game.State.exitOpen, "the exit opened unsolved");
            Game.Use(test, 1.2f);
            Assert.True(Game.State.roomSolved && Game.Shows("TEST SWITCH — DONE"), Game.Screen);
            // A set switch cannot be used again.
            Assert.False(M.world.puzzle.Available(0, Game.State));
        }

        [Fact]
        public void LivesDeathRespawnAndWinner()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            M.Damage(Role.Teddy);
            // hitSerial stays 1 because a dead Teddy takes no damage.
            M.Damage(Role.Teddy);   // already dead: no second life lost
            Assert.True(Game.State.teddy.dead && Game.State.teddyLives == Cfg.lives - 1 && Game.State.hitSerial == 1);
            // Respawn is tested .1 s on either side of respawnSeconds.
            Advance(Cfg.respawnSeconds - .1f);
            Assert.True(Game.State.teddy.dead, "the Teddy came back early");
            Advance(.2f);
            Assert.False(Game.State.teddy.dead);
            // The Teddy spawn is picked from the Human's position, so that position is passed in.
            Assert.True(Vector3.Distance(M.spawns.TeddySpawn(Game.State.human.position), Game.State.teddy.position) < .1f, "not back at a Teddy spawn");

            // The crusher kills without counting as a Focus hit; the last life ends the round.
            M.Damage(Role.Teddy, false);
            Assert.True(Game.State.teddyLives == 0 && Game.State.hitSerial == 1);
            Assert.Equal(MatchState.HUMAN_WIN, Game.State.state);
            Assert.Equal(Role.Human, M.Winner);
            M.Damage(Role.Human);   // the round is over: no more damage
            Assert.Equal(Cfg.lives, Game.State.humanLives);
            Game.Frames(2);
            Assert.True(Game.Shows("YOU SURVIVED") && Game.Shows("HUMAN WINS") && !Game.State.escaped, Game.Screen);
            // The end screen holds for a while before the state becomes ROUND_END.
            Game.Seconds(1.6f);
            Assert.Equal(MatchState.ROUND_END, Game.State.state);

            // New round: lives back.
            Game.Click("RESTART ROUND");
            Assert.True(Game.Until(() => Game.State.state == MatchState.PLAYING, 2));
            Assert.True(Game.State.humanLives == Cfg.lives && Game.State.teddyLives == Cfg.lives);
        }

        [Fact]
        public void FocusBeam_ChargesShotIntervalRechargeAndBlockingBears()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            var human = Game.State.human;
            Vector3 ahead = Quaternion.Euler(0, human.yaw, 0) * Vector3.forward;
            // The Teddy is 6 m straight ahead; the decoy goes at 5.75 m, between it and the Human.
            Game.Place(Role.Teddy, human.position + ahead * 6);
            Game.Face(M.teddy.visual.hitbox.bounds.center);

            // An ordinary bear in the line of fire takes the shot: a charge spent, no life lost.
            var decoy = Object.Instantiate(M.world.bearPrefab, human.position + ahead * 5.75f, Quaternion.identity);
            decoy.gameObject.SetActive(true);
            decoy.ApplyPose(TeddyPoseLibrary.Sit);
            // Without this, the beam's physics query would not see the bear placed this frame.
            Physics.SyncTransforms();
            HostInput.Press(KeyCode.Mouse1);
            Game.Frames(3);
            Assert.True(Game.State.teddyLives == Cfg.lives, "a prop bear let the beam through");
            // The recharge timer starts when the decoy shot spends a charge, so it reads within .2
            // s of a full period.
            Assert.InRange(Game.State.rechargeAt - Game.State.time, Cfg.focusRecharge - .2f, Cfg.focusRecharge);
            Object.DestroyImmediate(decoy.gameObject);
            Game.Seconds(Cfg.focusShotInterval);

            // Two clicks inside the shot interval fire once.
            HostInput.Press(KeyCode.Mouse1);
            Game.Frames(3);
            HostInput.Press(KeyCode.Mouse1);
            Game.Frames(3);
            // The decoy shot was 1; the two clicks here add only one more, making 2.
            Assert.Equal(2, Game.State.shotSerial);
            Assert.Equal(Cfg.lives - 1, Game.State.teddyLives);
            Game.Seconds(Cfg.focusShotInterval);
            HostInput.Press(KeyCode.Mouse1);
            Game.Frames(3);
            // The third shot spends the last charge.
            Assert.Equal(0, Game.State.charges);
            Assert.Equal(Cfg.lives - 1, Game.State.teddyLives);   // the Teddy is down: no second hit
            HostInput.Press(KeyCode.Mouse1);
            Game.Frames(3);
            Assert.Equal(3, Game.State.shotSerial);   // nothing to fire

            // One charge back per recharge period, not more.
            Game.Seconds(Cfg.focusRecharge - 1);
            Assert.Equal(0, Game.State.charges);
            Game.Seconds(1.2f);
            Assert.Equal(1, Game.State.charges);
            Game.Seconds(Cfg.focusRecharge);
            Assert.Equal(2, Game.State.charges);

            // A dead Human can't fire.
            M.Damage(Role.Human);
            // Fire returns false for a dead Human and spends nothing.
            Assert.False(M.focus.Fire(M));
            Assert.Equal(2, Game.State.charges);
        }

        [Fact]
        public void TeddyRules_SoulSwapReachAndWaking()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            // A clear stretch of the Generator Room, away from the Human and the prop bears.
            Vector3 spot = new Vector3(-6, 0, -8);
            Game.Place(Role.Teddy, spot);

            // Soul Swap: a bear beyond range, off the aim or behind a wall can't be taken; one in reach can.
            var bear = M.world.PropBears[0];
            Vector3 Aim(Vector3 at)
            {
                bear.transform.position = at;
                Physics.SyncTransforms();
                // Aims from .65 m up on the Teddy to .2 m above the bear's base.
                return GameplaySmoke.Aim(Game.State.teddy.position + Vector3.up * .65f, at + Vector3.up * .2f);
            }
            // One metre past swapRange.
            Vector3 aim = Aim(spot + Vector3.left * (Cfg.swapRange + 1));
            Assert.False(TeddySoulSwap.TrySwap(M, aim.y, aim.x), "swapped beyond range");
            aim = Aim(spot + Vector3.left * 4);
            // Two degrees past the allowed aim angle.
            Assert.False(TeddySoulSwap.TrySwap(M, aim.y + Cfg.swapAimAngle + 2, aim.x), "swapped off the aim");
            aim = Aim(new Vector3(2, 0, spot.z));   // across the dividing wall
            Assert.False(TeddySoulSwap.TrySwap(M, aim.y, aim.x), "swapped through a wall");
            aim = Aim(spot + Vector3.left * 4);
            Assert.True(TeddySoulSwap.TrySwap(M, aim.y, aim.x), "no swap into a bear in reach");

            // Standing up from playing dead: no moving before the delay.
            TeddyPlayDead.Toggle(Game.State.teddy, Game.State.time, Cfg);
            Assert.False(Game.State.teddy.playingDead);
            Vector3 at = Game.State.teddy.position;
            // Tick takes the Human's command first and the Teddy's second.
            M.Tick(GameplaySmoke.Idle(Game.State.human), new PlayerCommand { move = Vector2.up }, .02f);
            Assert.True(Vector3.Distance(at, Game.State.teddy.position) < .01f, "moved before the delay");
            // After the delay, a .1 s tick must cover more than .2 m.
            Advance(Cfg.playDeadExitDelay);
            M.Tick(GameplaySmoke.Idle(Game.State.human), new PlayerCommand { move = Vector2.up }, .1f);
            Assert.True(Vector3.Distance(at, Game.State.teddy.position) > .2f, "still frozen after the delay");
        }

        [Fact]
        public void FactoryHolds_LockedExitDecoyCrateAndStamina()
        {
            Game.Load(0);
            Game.Play("HUMAN (SOLO)");
            var world = M.world;
            var exit = world.exitRoot.GetComponent<Interactable>();
            Assert.True(GameplaySmoke.Hold(M, exit, Cfg.exitSeconds + .5f));
            Assert.True(Game.State.state == MatchState.PLAYING && !Game.State.escaped, "the exit opened without the key");
            Assert.Equal("LOCKED — FIND THE KEY", HumanInteraction.Prompt(exit, Game.State));

            // A crate without the key is searched once and gives nothing.
            int decoy = (Game.State.keyCrate + 1) % world.crates.Length;
            GameplaySmoke.Hold(M, world.crates[decoy], Cfg.searchSeconds + .3f);
            Assert.True(world.crates[decoy].Searched(Game.State) && !Game.State.hasKey);
            Game.Frames(2);
            Assert.True(Game.Shows("NOTHING HERE"), Game.Screen);
            Assert.False(HumanInteraction.Available(world.crates[decoy], Game.State));
            Assert.Equal("SEARCHED", HumanInteraction.Prompt(world.crates[decoy], Game.State));

            // Sprinting spends stamina; once it is out, sprint stays off until Shift is let go.
            var run = new PlayerCommand { move = Vector2.up, sprint = true, yaw = 0 };
            Game.Place(Role.Human, M.spawns.HumanSpawn);
            // Just past the ticks that drain a full bar: with staminaSeconds 5, 255 ticks of .02
            // s.
            for (int i = 0; i < Cfg.staminaSeconds / .02f + 5; i++)
            {
                // The heading flips every 50 ticks (1 s), so the Human stays inside the room.
                run.yaw = (i / 50) % 2 == 0 ? 0 : 180;   // back and forth inside the room
                M.Tick(run, GameplaySmoke.Idle(Game.State.teddy), .02f);
            }
            Assert.True(Game.State.human.stamina < .05f && !Game.State.human.sprinting && Game.State.human.sprintExhausted,
                $"stamina {Game.State.human.stamina} sprinting {Game.State.human.sprinting} exhausted {Game.State.human.sprintExhausted}");
            // One more second with sprint still held.
            for (int i = 0; i < 50; i++) M.Tick(run, GameplaySmoke.Idle(Game.State.teddy), .02f);
            Assert.False(Game.State.human.sprinting, "sprint came back while Shift stayed down");
            // A single tick without sprint counts as letting Shift go.
            M.Tick(new PlayerCommand { move = Vector2.up }, GameplaySmoke.Idle(Game.State.teddy), .02f);
            M.Tick(run, GameplaySmoke.Idle(Game.State.teddy), .02f);
            Assert.True(Game.State.human.sprinting, "sprint didn't come back after letting go");
        }

        [Fact]
        public void NetCommand_SanitisesWireInput()
        {
            // (3,4) has length 5 and is scaled to length 1; NaN yaw becomes 0; pitch 200 is
            // clamped to 80; the letter A is dropped to '\0'.
            var wire = new NetCommand { move = new Vector2(3, 4), yaw = float.NaN, pitch = 200, typed = (byte)'A', jump = true };
            var c = wire.ToCommand();
            Assert.Equal(1, c.move.magnitude, 3);
            Assert.Equal(0, c.yaw);
            Assert.Equal(80, c.pitch);
            Assert.Equal('\0', c.typed);
            Assert.True(c.jump);
            // An infinite pitch becomes 0 rather than a clamped limit; digits pass through.
            c = new NetCommand { pitch = float.NegativeInfinity, typed = (byte)'7' }.ToCommand();
            Assert.True(c.pitch == 0 && c.typed == '7');
            // Byte 8 comes through as backspace.
            Assert.Equal('\b', new NetCommand { typed = 8 }.ToCommand().typed);
            // A fair command survives the trip unchanged.
            var fair = new PlayerCommand { move = Vector2.up, yaw = 45, pitch = -10, attack = true, typed = '3' };
            Assert.Equal(fair, NetCommand.From(fair).ToCommand());
        }
    }
}

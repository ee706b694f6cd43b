// Jobs played as the Teddy in the Factory: TEDDY VS AI, the AI playing the Human.
using UnityEngine;
using Xunit;

namespace TeddyGame.Tests
{
    /// <summary>
    /// Each test starts through PlayTeddy and reads limits from Cfg, so the expected speeds, delays
    /// and cooldowns follow the match settings rather than fixed numbers.
    /// </summary>
    public class TeddyJobTests
    {
        /// <summary>
        /// Cfg reads the settings of the current match, so it is only used after a scene has been
        /// loaded.
        /// </summary>
        static GameSettings Cfg => Game.Match.settings;

        // The Teddy starts in the Processing Room, out of the AI Human's sight behind the shut doors.
        static void PlayTeddy()
        {
            Game.Load(0);
            Game.Play("TEDDY VS AI");
            Assert.Equal(Role.Teddy, Game.Session.localRole);
        }

        static void Turn(float yaw)
        {
            // Turn sets the local input's yaw with a pitch of 0, then waits three frames so the
            // new heading is applied before any key is held.
            Program.Turn(Game.LocalInput, yaw, 0);
            Game.Frames(3);
        }

        [Fact]
        public void Job10_TeddyMovesRunsAndJumps()
        {
            PlayTeddy();
            Turn(270);
            Vector3 start = Game.State.teddy.position;
            Game.Hold(KeyCode.W, 1);
            // One second of W should cover about teddyWalk on the flat; for a teddyWalk of 4, the
            // accepted range is 3.4 to 4.4. The same window is then applied with teddySprint.
            Assert.InRange(Game.Flat(start, Game.State.teddy.position), Cfg.teddyWalk * .85f, Cfg.teddyWalk * 1.1f);
            start = Game.State.teddy.position;
            // Shift is held only around the second one-second W hold, so the same run is measured
            // at sprint speed.
            HostInput.Hold(KeyCode.LeftShift);
            Game.Hold(KeyCode.W, 1);
            HostInput.Release(KeyCode.LeftShift);
            Assert.InRange(Game.Flat(start, Game.State.teddy.position), Cfg.teddySprint * .85f, Cfg.teddySprint * 1.1f);
            float ground = Game.State.teddy.position.y;
            Game.Press(KeyCode.Space);
            // The height is checked mid-jump, 0.15 s after Space, and must be more than 0.3 above
            // the ground.
            Game.Seconds(.15f);
            Assert.True(Game.State.teddy.position.y > ground + .3f, "no jump");
        }

        [Fact]
        public void Job11_PlayDead_FreezesThenStandsUpAfterTheDelay()
        {
            PlayTeddy();
            Game.Press(KeyCode.Q);
            Assert.True(Game.State.teddy.playingDead);
            // A pose above 0 is a resting pose, and the visual must show the same pose as the
            // state; after standing up, the visual returns to 0.
            Assert.True(Game.State.teddy.pose > 0 && Game.Match.teddy.visual.pose == Game.State.teddy.pose, "not in a resting pose");
            Assert.True(Game.Shows("PLAYING DEAD"), Game.Screen);
            Vector3 start = Game.State.teddy.position;
            Game.Hold(KeyCode.W, .5f);
            Assert.True(Game.Flat(start, Game.State.teddy.position) < .01f, "moved while playing dead");
            Game.Press(KeyCode.Q);
            Assert.False(Game.State.teddy.playingDead);
            // A wakeAt in the future is the delay before the Teddy can act again, which is why the
            // test waits playDeadExitDelay before turning and walking.
            Assert.True(Game.State.teddy.wakeAt > Game.State.time, "no delay before acting again");
            Assert.Equal(0, Game.Match.teddy.visual.pose);
            Game.Seconds(Cfg.playDeadExitDelay);
            Turn(270);
            Game.Hold(KeyCode.W, .5f);
            // The distance is measured from the position before playing dead, so more than 1 unit
            // proves the Teddy moved after the delay.
            Assert.True(Game.Flat(start, Game.State.teddy.position) > 1, "can't move after standing up");
        }

        [Fact]
        public void Job12_Pounce_TakesALifeThenCoolsDown()
        {
            PlayTeddy();
            Game.Seconds(1);
            var human = Game.State.human;
            // The Human's yaw turns the forward vector, and subtracting 0.9 of it puts the Teddy
            // 0.9 units behind the Human; turning to the same yaw then aims the Teddy at the
            // Human's back.
            Vector3 behind = human.position - Quaternion.Euler(0, human.yaw, 0) * Vector3.forward * .9f;
            Game.Place(Role.Teddy, behind);
            Turn(human.yaw);
            HostInput.Press(KeyCode.Mouse0);
            Game.Seconds(.3f);
            // attackSerial counts pounces, so the second click made during the cooldown must leave
            // it at 1.
            Assert.Equal(1, Game.State.attackSerial);
            Assert.True(Game.State.human.dead && Game.State.humanLives == Cfg.lives - 1, "the pounce missed the Human");
            // "POUNCE  2." matches a countdown reading 2 and some tenths, so the check does not
            // depend on the exact tenth shown.
            Assert.True(Game.Shows("POUNCE  2."), Game.Screen);
            Game.Press(KeyCode.Mouse0);
            Assert.Equal(1, Game.State.attackSerial);
            Game.Seconds(Cfg.pounceCooldown);
            Assert.True(Game.Shows("POUNCE  READY"), Game.Screen);
        }

        [Fact]
        public void Job13_SoulSwap_TakesTheBearsPlaceAndLeavesItBehind()
        {
            PlayTeddy();
            // The nearest prop bear around the Teddy's spawn.
            Vector3 at = Game.State.teddy.position;
            TeddyVisual bear = null;
            // The search keeps the nearest prop bear on the flat that is more than 1 unit from the
            // spawn, which skips any bear right where the Teddy stands.
            foreach (var b in Game.Match.world.PropBears)
                if (Game.Flat(b.transform.position, at) > 1 && (!bear || Game.Flat(b.transform.position, at) < Game.Flat(bear.transform.position, at))) bear = b;
            Vector3 bearAt = bear.transform.position;
            int bearPose = bear.pose;
            Game.Face(bearAt + Vector3.up * .2f);
            Assert.True(Game.Shows("R — SOUL SWAP INTO THIS BEAR"), Game.Screen);
            Game.Press(KeyCode.R);
            Assert.True(Game.Flat(Game.State.teddy.position, bearAt) < .05f, "the Teddy is not in the bear's place");
            Assert.True(Game.State.teddy.playingDead && Game.State.teddy.swapped && Game.State.teddy.pose == bearPose);
            Assert.True(Game.Flat(bear.transform.position, at) < .05f, "the bear was not left where the Teddy stood");
            // Either 15.0s or 14.x is accepted, so the check passes whether or not a frame of
            // cooldown has already passed.
            Assert.True(Game.Shows("SOUL SWAP  14.") || Game.Shows("SOUL SWAP  15.0s"), Game.Screen);
            Game.Face(at + Vector3.up * .2f);
            // R is pressed again facing the bear now at the old spot, and swapSerial staying at 1
            // shows that a second swap is refused during the cooldown.
            Game.Press(KeyCode.R);
            Assert.Equal(1, Game.State.swapSerial);
        }

        [Fact]
        public void Job14_NudgeTheDoubleDoors_SlipThroughAndTheLeafFallsShut()
        {
            PlayTeddy();
            // The AI Human would shoot a Teddy it sees moving through the gap: keep it down meanwhile.
            Game.Press(KeyCode.F3);
            // F3 opens the panel to remove a Human life, and the second F3 closes it again.
            Game.Click("Remove Human life");
            Game.Press(KeyCode.F3);
            var doors = Game.Match.world.doors.GetComponent<SwingDoors>();
            // Point and Locate convert between world positions and the doors' own frame: the Teddy
            // starts at a y of -0.9 and walks to 1.6, and a Locate y above 1.2 counts as through.
            Game.Place(Role.Teddy, doors.Point(.42f, -.9f));
            Game.Frames(2);
            Assert.True(Game.Shows("E — NUDGE THE DOOR"), Game.Screen);
            Game.Hold(KeyCode.E, .1f);   // E is read as held, so a tap must span a fixed step
            // A non-zero doorCrack while doorsOpen stays false means one leaf is ajar, not the
            // doors opened.
            Assert.True(Game.State.doorCrack != 0 && !Game.State.doorsOpen, "no leaf ajar");
            Game.WalkTo(doors.Point(.56f, 1.6f));
            Assert.True(doors.Locate(Game.State.teddy.position).y > 1.2f, "the Teddy did not slip through: " + doors.Locate(Game.State.teddy.position));
            // After two seconds the crack must be back to 0 and both hinges within 0.1 degrees of
            // rest.
            Game.Seconds(2);
            Assert.Equal(0, Game.State.doorCrack);
            Assert.True(Quaternion.Angle(doors.leftHinge.localRotation, Quaternion.identity) < .1f
                && Quaternion.Angle(doors.rightHinge.localRotation, Quaternion.identity) < .1f, "the leaf stayed open");
        }
    }
}

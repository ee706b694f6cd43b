// Jobs 21-29: each room picked on the menu, played as the Human following its clue, then finished by the AI.
using System;
using UnityEngine;
using Xunit;

namespace TeddyGame.Tests
{
    public class RoomJobTests
    {
        // Picks the room with the menu's room picker, then plays it.
        static RoomPuzzle PickAndPlay(string room)
        {
            Game.Load(0);
            int index = Game.RoomIndex(room);
            // Goes the shorter way round a picker of ten entries that wraps: index 3 is three ">"
            // clicks, index 7 is three "<" clicks.
            for (int i = 0; i < (index <= 5 ? index : 10 - index); i++) Game.Click(index <= 5 ? ">" : "<");
            Assert.True(Game.Shows(room.ToUpperInvariant() + " ROOM"), Game.Screen);
            // Taken before play starts, because the locked hint asserted next comes from this
            // puzzle.
            var puzzle = Game.Match.world.puzzle;
            Game.Click("HUMAN (SOLO)");
            Assert.True(Game.Shows(puzzle.LockedHint) && Game.Shows("Read the board ahead of you (E)"), Game.Screen);
            // The hint shows before the round is under way, so this waits up to 2 s for PLAYING.
            Assert.True(Game.Until(() => Game.State.state == MatchState.PLAYING, 2));
            return puzzle;
        }

        // As the Human: reads what the clue points at (E, then E to put it back), then makes the
        // first use it asks for; that use raises a room event, and not a wrong use's.
        static void FollowTheClue(RoomPuzzle puzzle)
        {
            var memory = new BotMemory();
            // At most eight goals; reads and waits come before the first use.
            for (int i = 0; i < 8; i++)
            {
                var goal = puzzle.NextBotGoal(Game.Match, memory);
                if (goal.action == BotAction.Read)
                {
                    var clue = goal.readable;
                    Game.Approach(clue);
                    Assert.True(Game.Shows(clue.Prompt), clue.name + " not readable:\n" + Game.Screen);
                    Game.Press(KeyCode.E);
                    Assert.Same(clue, Game.LocalInput.reading);
                    Assert.True(Game.Shows("E — PUT IT BACK"), Game.Screen);
                    // Only a clue with a world text object has to carry text.
                    if (clue.worldText) Assert.False(string.IsNullOrEmpty(clue.worldText.text), clue.name + " has no world text");
                    Game.Press(KeyCode.E);
                    Assert.Null(Game.LocalInput.reading);
                    // Recorded as the AI would, so the next goal moves past this clue.
                    memory.read.Add(clue);
                    continue;
                }
                if (goal.action == BotAction.Wait)
                {
                    // The AI's pause to take something in, at its spot.
                    Game.WalkTo(goal.point);
                    // Asked again at the spot, as the AI would on arriving, before the 1.1 s
                    // pause.
                    puzzle.NextBotGoal(Game.Match, memory);
                    Game.Seconds(1.1f);
                    continue;
                }
                Assert.Equal(BotAction.Use, goal.action);
                // Snapshot of the serial, so that a new event is seen even when its number repeats
                // the last one.
                int serial = Game.State.roomEventSerial;
                // Held for the puzzle's own time for that station, plus .15 s of margin.
                Game.Use(goal.target, puzzle.Seconds(goal.target.index) + .15f);
                // An event that dips the lamps marks a wrong use, so it fails here.
                Assert.True(Game.State.roomEventSerial > serial && !puzzle.DipsLamps(Game.State.roomEvent),
                    "using " + goal.target.name + " did nothing, or went wrong: event " + Game.State.roomEvent);
                return;
            }
        }

        // The AI Human takes over (B), solves the room and walks out through the opened exit.
        static void TheAiFinishes()
        {
            Game.Press(KeyCode.B);
            // Up to 120 s for the AI to solve the room and get out.
            Assert.True(Game.Until(() => Game.State.state != MatchState.PLAYING, 120), "the AI did not finish: " + Game.Session.bot.Activity);
            // One more step so the end screen has been drawn before it is checked.
            Game.Step();
            Assert.True(Game.State.escaped && Game.State.roomSolved && Game.State.exitOpen);
            Assert.True(Game.Shows("YOU ESCAPED") && Game.Shows("HUMAN WINS"), Game.Screen);
            var doors = Game.Match.world.roomExit.GetComponent<RoomExitDoors>();
            Assert.True(doors.Angle > 45, "the exit doors never swung open");
            Assert.Equal(doors.signUnlocked, doors.sign.sharedMaterial);
        }

        /// <summary>
        /// Order matters: pick and start, make the first right use, run the room's extra play, then
        /// hand over to the AI.
        /// </summary>
        static void Room(string room, Action<RoomPuzzle> play = null)
        {
            var puzzle = PickAndPlay(room);
            FollowTheClue(puzzle);
            play?.Invoke(puzzle);
            TheAiFinishes();
        }

        [Fact]
        public void Job21_CuttingRoom_FollowTheClueThenEscape() => Room("Cutting");

        [Fact]
        public void Job22_SewingRoom_FollowTheClueThenEscape() => Room("Sewing");

        [Fact]
        public void Job23_StuffingRoom_FollowTheClueThenEscape() => Room("Stuffing");

        [Fact]
        public void Job24_PackagingRoom_FollowTheClueThenEscape() => Room("Packaging");

        [Fact]
        public void Job25_ShippingRoom_FollowTheClueThenEscape() => Room("Shipping");

        [Fact]
        public void Job26_AdminRoom_TypeTheCodeAtTheKeypadThenEscape() => Room("Admin", puzzle =>
        {
            // The notes are read; a wrong code typed at the keypad buzzes, the right one unlocks.
            var view = UnityEngine.Object.FindFirstObjectByType<AdminPuzzleView>();
            // Clear is held first, so the entry is empty before the first digit and the display
            // reads two digits and two blanks.
            Game.Use(puzzle.switches[AdminPuzzle.Clear], .35f);
            void Type(string digits)
            {
                foreach (char c in digits)
                {
                    HostInput.Type(c.ToString());
                    // Three frames per key, so each character is read in a step of its own.
                    Game.Frames(3);
                }
            }
            Type("00");
            Assert.Equal("0 0 _ _", view.display.text);
            Type("00");
            // The fourth digit submits the code; a wrong one leaves the room at step 0.
            Assert.True(Game.Shows("WRONG CODE") && Game.State.roomStep == 0, Game.Screen);
            // The seed's digits are joined into one string and typed in order.
            Type(string.Concat(AdminPuzzle.For(Game.State.roomSeed).digits));
            Assert.True(Game.State.roomSolved && Game.Shows("EXIT UNLOCKED"), Game.Screen);
        });

        [Fact]
        public void Job27_DesignRoom_FollowTheClueThenEscape() => Room("Design");

        [Fact]
        public void Job28_QualityAssuranceRoom_TheCrusherHurtsThenEscape() => Room("Quality Assurance", puzzle =>
        {
            // Standing on the crusher's pad through its cycle costs a life.
            var crusher = ((QAPuzzle)puzzle).hazards[0];
            Game.WalkTo(new Vector3(-2, 0, Game.State.human.position.z));   // round the console
            // Comes at the pad from 1.2 m on its local -z side before stepping onto it.
            Game.WalkTo(crusher.transform.TransformPoint(0, 0, -1.2f));
            Game.WalkTo(crusher.transform.position);
            // One crusher period plus .5 s is long enough for it to come down once.
            Assert.True(Game.Until(() => Game.State.human.dead, crusher.period + .5f), "the crusher never hurt the Human");
            // Exactly one life is lost.
            Assert.Equal(Game.Match.settings.lives - 1, Game.State.humanLives);
        });

        [Fact]
        public void Job29_FrameTestRoom_FollowTheClueThenEscape() => Room("Frame Test");
    }
}

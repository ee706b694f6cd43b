// Jobs started from the main menu of the Factory scene.
using UnityEngine;
using Xunit;

namespace TeddyGame.Tests
{
    /// <summary>
    /// Each test begins with Game.Load(0), so it starts from scene 0 and does not carry on from
    /// whatever state an earlier test left.
    /// </summary>
    public class MenuJobTests
    {
        [Fact]
        public void Job01_MainMenu_ShowsTitleButtonsFieldsAndStatus()
        {
            Game.Load(0);
            // The strings are matched as drawn on screen: bracketed entries are the buttons and
            // braces hold numbered fields with their values, so field 0 holds TEDDY01 and field 1
            // is empty; a failed check prints the whole screen.
            foreach (var text in new[] { "WHERE’S MY\nTEDDY BEAR?", "PLAY OFFLINE", "[HUMAN (SOLO)]", "[TEDDY VS AI]", "[WATCH AI]",
                "PLAY ONLINE", "{0: TEDDY01}", "{1: }", "[HOST GAME]", "[JOIN GAME]", "[INSTRUCTIONS]", "[QUIT]", "Host is Human. Guest is Teddy." })
                Assert.True(Game.Shows(text), text + " missing from the menu:\n" + Game.Screen);
        }

        [Fact]
        public void Job02_OfflineAsTheHuman_RoundStartsAndHudShows()
        {
            Game.Load(0);
            Game.Click("HUMAN (SOLO)");
            // The click moves the match straight to STARTING, which the LISTEN CAREFULLY text
            // shows; PLAYING must then follow within the 2-second wait.
            Assert.Equal(MatchState.STARTING, Game.State.state);
            Assert.True(Game.Shows("LISTEN CAREFULLY"), Game.Screen);
            Assert.True(Game.Until(() => Game.State.state == MatchState.PLAYING, 2));
            // The HUD strings include exact runs of spaces and bullet characters, so any change to
            // the HUD's text layout fails this check.
            foreach (var text in new[] { "HUMAN   /   2 LIVES", "FIND THE EXIT KEY", "FOCUS  ●●●" })
                Assert.True(Game.Shows(text), text + " missing from the HUD:\n" + Game.Screen);
        }

        [Fact]
        public void Job03_OfflineAsTheTeddy_TheBotPlaysTheHuman()
        {
            Game.Load(0);
            Game.Play("TEDDY VS AI");
            // The Human's position is taken before the 3 seconds run, so the distance above 1 unit
            // measures only the bot's movement.
            Vector3 start = Game.State.human.position;
            Game.Seconds(3);
            Assert.True(Game.Session.BotPlaysHuman && Game.Session.localRole == Role.Teddy);
            Assert.True(Vector3.Distance(start, Game.State.human.position) > 1, "the AI Human never moved");
            foreach (var text in new[] { "TEDDY   /   2 LIVES", "HIDE. WAIT. POUNCE.", "POUNCE  READY", "SOUL SWAP  READY" })
                Assert.True(Game.Shows(text), text + " missing from the Teddy's HUD:\n" + Game.Screen);
            // Dead, with no cooldown running: the swap line shows no negative countdown.
            Game.Press(KeyCode.F3);
            // F3 is pressed first so the Remove Teddy life button is on screen to click.
            Game.Click("Remove Teddy life");
            Game.Seconds(1);
            // A minus sign right after "SOUL SWAP  " would mean a negative countdown, so its
            // absence is what is checked.
            Assert.True(Game.State.teddy.dead && !Game.Shows("SOUL SWAP  -"), Game.Screen);
        }

        [Fact]
        public void Job04_WatchAi_TheBotEscapesTheFactory()
        {
            Game.Load(0);
            Game.Play("WATCH AI");
            // The bot gets up to 240 seconds to end the round, and its Activity goes into the
            // failure message to show where it stalled.
            Assert.True(Game.Until(() => Game.State.state != MatchState.PLAYING, 240), "the AI never finished: " + Game.Session.bot.Activity);
            Game.Step();
            Assert.True(Game.State.escaped);
            Assert.True(Game.Shows("YOU ESCAPED") && Game.Shows("HUMAN WINS"), Game.Screen);
        }

        [Fact]
        public void Job18_Instructions_TwoTabsThenClose()
        {
            Game.Load(0);
            Game.Click("INSTRUCTIONS");
            Assert.True(Game.Shows("HOW TO PLAY") && Game.Shows("WHO YOU ARE") && Game.Shows("[HUMAN (SOLO)](off)"), Game.Screen);
            Game.Click("the Human");
            Assert.True(Game.Shows("THE MISSION") && !Game.Shows("WHO YOU ARE"), Game.Screen);
            Game.Click("close");
            Assert.True(!Game.Shows("HOW TO PLAY") && Game.Shows("[HUMAN (SOLO)]") && !Game.Shows("(off)"), Game.Screen);
        }

        [Fact]
        public void Job19_Quit_EndsThePlayer()
        {
            Game.Load(0);
            Game.Click("QUIT");
            // Quit only sets EngineHost.QuitCode, so the test keeps running; the value is reset to
            // null so a later wait for a non-null code does not see this one.
            Assert.Equal(0, EngineHost.QuitCode);
            EngineHost.QuitCode = null;
        }

        [Fact]
        public void Job20_RoomPicker_StepsThroughTheBuild()
        {
            Game.Load(0);
            Assert.True(Game.Shows("FACTORY (2 ROOMS)"));
            Game.Click(">");
            Assert.Equal(1, UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
            Assert.True(Game.Shows("CUTTING ROOM") && Game.Match.world.puzzle is CuttingPuzzle, Game.Screen);
            // Two presses of < from index 1 go past the Factory at 0 and wrap to the last entry,
            // the Frame Test room; one > then wraps back to the Factory.
            Game.Click("<");
            Game.Click("<");
            Assert.True(Game.Shows("FRAME TEST ROOM") && Game.Match.world.puzzle is FrameTestPuzzle, Game.Screen);
            Game.Click(">");
            // The test passes when the Factory has no puzzle, which !puzzle checks through Unity's
            // object truth test.
            Assert.True(Game.Shows("FACTORY (2 ROOMS)") && !Game.Match.world.puzzle, Game.Screen);
        }
    }
}

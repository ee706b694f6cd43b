// Online jobs: this process is the host (one engine per process), guests are player child processes.
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TeddyGame.Tests
{
    public class OnlineTests : IDisposable
    {
        /// <summary>
        /// A fresh port for each test instance, so one test's relay does not collide with
        /// another's.
        /// </summary>
        readonly int port = PlayerProcess.FreePort();

        public OnlineTests()
        {
            // The host in this process reads the same relay settings that PlayerProcess gives its
            // guests.
            Environment.SetEnvironmentVariable("TEDDY_RELAY_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("TEDDY_RELAY_PORT", port.ToString());
            Game.Load(0);
        }

        // Whatever a test left connected is shut before the next one loads its scene.
        public void Dispose()
        {
            if (Game.Session && Game.Session.connected) Game.Session.Leave();
            // A few frames let the leave finish before the next test loads its scene.
            Game.Frames(5);
            Environment.SetEnvironmentVariable("TEDDY_RELAY_PORT", null);
        }

        static void Host()
        {
            // Field 1 holds the App ID; the step lets it be read before the click.
            HostInput.Field(1, "test-app-id");
            Game.Step();
            Game.Click("HOST GAME");
            Assert.True(Game.Until(() => Game.Session.connected, 5), "hosting failed: " + Game.Session.status);
        }

        PlayerProcess Guest()
        {
            var guest = new PlayerProcess(port);
            // The guest keeps the default session code in field 0, so it joins this host.
            guest.Send("field 1 test-app-id", "click JOIN GAME");
            return guest;
        }

        [Fact]
        public void Job30_HostAnOnlineGame_WaitsForTheTeddyWithTheMatchSpawned()
        {
            Host();
            Game.Frames(5);
            Assert.True(Game.Shows("Waiting for Teddy to join…") && Game.Shows("SESSION  /  TEDDY01") && Game.Shows("[START GAME](off)"), Game.Screen);
            var spawned = Object.FindFirstObjectByType<FusionMatchState>();
            Assert.True(spawned && spawned.HasStateAuthority, "no match object spawned");
            Game.Click("LEAVE");
            Assert.True(!Game.Session.connected && Game.Shows("Disconnected."), Game.Screen);
        }

        [Fact]
        public void Job31_JoinAnOnlineGame_SharedRoundTeddyInputSnapshotsAndLeaving()
        {
            Host();
            using var guest = Guest();
            // Game.Step keeps the host running while the guest is polled.
            Assert.True(guest.WaitFor("Both players connected", 15, Game.Step), "the guest never joined:\n" + guest.Output);
            Assert.True(Game.Shows("Both players connected. Host can start."), Game.Screen);

            Game.Click("START GAME");
            Assert.True(Game.Until(() => Game.State.state == MatchState.PLAYING, 3));
            // The guest's screen follows the host's snapshots: it plays the Teddy in a running round.
            Assert.True(guest.WaitFor("TEDDY   /   2 LIVES", 10, Game.Step), "the round never reached the guest:\n" + guest.Output);

            // The guest's W moves the Teddy on the host.
            Vector3 teddy = Game.State.teddy.position;
            guest.Send("hold W", "seconds 1.5", "release W");
            // The guest runs on its own clock, so the move is awaited here for up to 8 s.
            Assert.True(Game.Until(() => Vector3.Distance(teddy, Game.State.teddy.position) > 1, 8), "the guest's input never moved the Teddy");

            Game.Press(KeyCode.Escape);
            Game.Click("LEAVE MATCH");
            Assert.True(guest.WaitFor("Session ended", 10, Game.Step), "the guest never saw the host leave:\n" + guest.Output);
        }

        [Fact]
        public void ConnectRefusals_NoAppIdNoHostWrongCodeFullSessionAndRooms()
        {
            // No App ID: refused before any connection.
            Game.Click("HOST GAME");
            // A freshly loaded scene has field 1 empty.
            Assert.True(!Game.Session.connected && Game.Shows("Enter your Fusion App ID first."), Game.Screen);

            // Joining a session nobody hosts fails with the reason.
            HostInput.Field(1, "test-app-id");
            Game.Step();
            Game.Click("JOIN GAME");
            // Waits until the attempt ends, so the status holds its final result.
            Assert.True(Game.Until(() => !Game.Session.busy, 5));
            Assert.True(!Game.Session.connected && Game.Session.status == "Connection failed: GameNotFound", Game.Session.status);

            // Another session code on the host's port finds no game there; the host keeps waiting.
            Host();
            using (var stranger = new PlayerProcess(port))
            {
                // Field 0 is the session code; here it differs from the host's.
                stranger.Send("field 0 OTHER02", "field 1 test-app-id", "click JOIN GAME");
                Assert.True(stranger.WaitFor("Connection failed: GameNotFound", 10, Game.Step), "another session's guest got in:\n" + stranger.Output);
            }
            Assert.True(!Game.Session.otherConnected && Game.Session.status == "Waiting for Teddy to join…", Game.Session.status);

            // A third player is refused; when the guest leaves the host waits for a new one.
            using (var first = Guest())
            using (var third = Guest())
            {
                // Either guest may win the slot, so both are tried.
                Assert.True(first.WaitFor("Both players connected", 15, Game.Step) || third.WaitFor("Both players connected", 5, Game.Step),
                    "no guest joined:\n" + first.Output + third.Output);
                // Whichever guest printed the join is kept; the other must be the refused one.
                var (joined, refused) = first.Output.Contains("Both players connected") ? (first, third) : (third, first);
                Assert.True(refused.WaitFor("Connection failed: ConnectionRefused", 10, Game.Step), "a third player got in:\n" + refused.Output);
                joined.Send("click LEAVE");
                Assert.True(Game.Until(() => Game.Session.status == "Teddy disconnected. Waiting for a new guest.", 10), Game.Session.status);
                Assert.True(!Game.Session.otherConnected && Game.State.state == MatchState.LOBBY);
            }
            // Leaves the online session before a room scene is loaded.
            Game.Session.Leave();

            // Rooms are offline-only: the menu offers no HOST or JOIN there, and connecting is refused.
            Game.Load(Game.RoomIndex("Design"));
            Assert.True(Game.Shows("Rooms are offline-only for now.") && !Game.Shows("[HOST GAME]"), Game.Screen);
            // The menu offers no button here, so Connect is called directly to check it is
            // refused.
            Game.Session.Connect(true);
            Assert.True(!Game.Session.connected && !Game.Session.busy && Game.Session.status == GameUI.OfflineOnly);
        }
    }
}

// Jobs 35 and 36: the player's smoke runs, as separate processes (and one GameplaySmoke in this one), judged by their log and exit code.
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TeddyGame.Tests
{
    public class SmokeRunTests
    {
        [Fact]
        public void Job35_FactorySmokeRun_PassesAndExitsZero()
        {
            // A free port per run; up to 120 s to exit, and a null code fails the check.
            using var run = new PlayerProcess(PlayerProcess.FreePort(), "--smoke");
            int? code = run.Exit(120);
            Assert.True(code == 0 && run.Output.Contains("TEDDY_SMOKE_PASS"), $"exit {code}:\n" + run.Output);

            // Rooms left empty, as a scene saves an unset array, still mean the Factory checks.
            Game.Load(0);
            var log = new StringWriter();
            var stdout = Console.Out;
            // Console output is redirected to catch the pass marker and restored in finally, so a
            // failure cannot leave later tests writing into this log.
            Console.SetOut(log);
            try
            {
                // An empty array stands for a scene's unset one.
                new GameObject("Gameplay smoke").AddComponent<GameplaySmoke>().rooms = new string[0];
                // Up to 30 s for the in-process smoke to set a quit code.
                Game.Until(() => EngineHost.QuitCode != null, 30);
            }
            finally { Console.SetOut(stdout); }
            Assert.True(EngineHost.QuitCode == 0 && log.ToString().Contains("TEDDY_SMOKE_PASS"), $"exit {EngineHost.QuitCode}:\n" + log);
        }

        [Fact]
        public void Job36_RoomSmokeRun_ReportsTheFirstRoomAndExitsWithItsResult()
        {
            using var run = new PlayerProcess(PlayerProcess.FreePort(), "--smoke-rooms");
            int? code = run.Exit(170);
            // Only the first match is taken, which is the first room reported.
            var first = Regex.Match(run.Output, @"TEDDY_ROOM_SMOKE_(PASS|FAIL) (\w+)");
            Assert.True(code != null && first.Success, $"exit {code}, no room result:\n" + run.Output);
            Assert.Equal("Cutting", first.Groups[2].Value);
            Assert.Contains("PASS: room scene has a puzzle and an exit", run.Output);   // the room's scene did load
            // The run stops at the first failing room with 1, or passes all nine with 0.
            bool failed = run.Output.Contains("TEDDY_ROOM_SMOKE_FAIL");
            // Exit code 1 if any room failed, otherwise 0.
            Assert.Equal(failed ? 1 : 0, code);
            // The all-pass line carries the count of room names.
            Assert.Equal(!failed, run.Output.Contains("TEDDY_ROOMS_SMOKE_PASS " + Scenes.RoomNames.Length));
        }
    }
}

// Shared helpers: the player's part for the tests (load a scene, run frames, deliver input, read the screen).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

// The engine is one static world per process: tests must take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeddyGame.Tests
{
    public static class Game
    {
        public const float Dt = 1f / 60f;

        public static MatchManager Match => MatchManager.Instance;
        public static MatchSnapshot State => MatchManager.Instance.State;
        public static SessionManager Session => Object.FindFirstObjectByType<SessionManager>();
        public static LocalPlayerInput LocalInput => Object.FindFirstObjectByType<LocalPlayerInput>();

        // A fresh scene, as the player starts it: nothing held, no quit pending, a fixed seed.
        public static void Load(int scene)
        {
            foreach (var key in Enum.GetValues<KeyCode>()) HostInput.Release(key);
            EngineHost.QuitCode = null;
            Random.InitState(7);
            Scenes.Load(scene);
            // One frame after loading, so the first read sees the scene already stepped.
            Frames(1);
        }

        // Distance on the floor, height left out.
        public static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        /// <summary>
        /// Rooms follow scene 0 in the build, hence the +1; an unknown name gives -1 + 1 = 0 and so
        /// loads scene 0 instead of failing.
        /// </summary>
        public static int RoomIndex(string name) => Array.IndexOf(Scenes.RoomNames, name) + 1;

        // One frame of 1/60 s, as the player runs it.
        public static void Step() => Program.Step();

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Step();
        }

        /// <summary>
        /// Rounds up so never less time runs than asked: 0.21 s is 12.6 frames, run as 13.
        /// </summary>
        public static void Seconds(float s) => Frames(Mathf.CeilToInt(s / Dt));

        // Runs frames until done() or the time is up; returns done().
        public static bool Until(Func<bool> done, float seconds)
        {
            // done() is checked before each frame and the frame count is capped at seconds / Dt,
            // 180 frames for 3 s; the final done() counts a condition met on the last frame.
            for (int i = 0; i < seconds / Dt && !done(); i++) Step();
            return done();
        }

        public static string Screen => string.Join("\n", HostInput.Drawn);
        public static bool Shows(string text) => HostInput.Drawn.Any(d => d.Contains(text));

        public static void Click(string text)
        {
            Random.InitState(7);   // a round started by this click draws the same key crate and room seed every run
            HostInput.Click(text);
            Step();
            // Checked after the step because the click is taken inside it.
            Assert.True(HostInput.LastClickHit, "no button " + text + " on screen:\n" + Screen);
            Step();   // the pass that took the click drew the screen from before it
        }

        // Clicks a menu button and waits out STARTING.
        public static void Play(string button)
        {
            Click(button);
            Assert.True(Until(() => State.state == MatchState.PLAYING, 3), "round never started: " + State.state);
        }

        public static void Press(KeyCode key)
        {
            HostInput.Press(key);
            Frames(3);   // read in an Update, then taken by the next fixed step
        }

        public static void Hold(KeyCode key, float seconds)
        {
            HostInput.Hold(key);
            Seconds(seconds);
            HostInput.Release(key);
            Frames(3);   // the release reaches a fixed step
        }

        /// <summary>
        /// Follows the current role, so after a Tab switch this is the Teddy.
        /// </summary>
        public static ActorState Local => Session.localRole == Role.Human ? State.human : State.teddy;

        // The look and the walk of the player's `face` and `walk`.
        public static void Face(Vector3 at) => Program.Face(at);

        /// <summary>
        /// Aims at the centre of the first collider found on the target or its children.
        /// </summary>
        public static void Face(Interactable target) => Face(target.GetComponentInChildren<Collider>().bounds.center);

        public static bool WalkTo(Vector3 goal) => Program.WalkTo(goal);

        // Walks to where one stands to use the target, faces it and holds E.
        public static void Use(Interactable target, float seconds)
        {
            // The bot's nav mesh is made ready before StandPoint and WalkTo rely on it.
            HumanBot.EnsureNavMesh(Match.world);
            Assert.True(WalkTo(HumanBot.StandPoint(target, Local.position)), "could not walk to " + target.name);
            Face(target);
            Hold(KeyCode.E, seconds);
        }

        // Walks to the reading spot of a readable and faces it.
        public static void Approach(Readable readable)
        {
            HumanBot.EnsureNavMesh(Match.world);
            Assert.True(WalkTo(HumanBot.ReadPoint(readable.transform)), "could not walk to " + readable.name);
            Face(readable.Center);
        }

        // Sets an actor down somewhere, as the game's own checks do.
        public static void Place(Role role, Vector3 at) => GameplaySmoke.Place(Match, role, at);
    }

    // The built player as a child process, driven one stdin command at a time; its stdout is collected.
    public sealed class PlayerProcess : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        int polls;

        public PlayerProcess(int port, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "teddy-player")).FullName,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (var a in args) start.ArgumentList.Add(a);
            // Points the child's relay at this loopback port so it reaches the host running in
            // this process.
            start.Environment["TEDDY_RELAY_HOST"] = "127.0.0.1";
            start.Environment["TEDDY_RELAY_PORT"] = port.ToString();
            process = Process.Start(start);
            // Output and error events arrive on other threads and share one buffer, hence the
            // lock.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        // A loopback port nobody listens on.
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the player can
            // use it, though nothing holds it in between.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(params string[] lines)
        {
            foreach (var line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        // Lets the player run a little and print its screen, until the screen shows the text or the
        // time is up; meanwhile `step` keeps this process's own side going.
        public bool WaitFor(string text, float seconds, Action step = null)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds && !process.HasExited)
            {
                // A fresh tag per poll, so an echo left from an earlier poll is never taken for
                // this one.
                string tag = "poll" + ++polls;
                // Only output printed after this poll is searched, so text from earlier screens
                // does not count.
                int from = Output.Length;
                Send("seconds 0.2", "screen", tag);   // an unknown command echoes "? tag" once the rest is done
                while (!Output.Contains("? " + tag) && clock.Elapsed.TotalSeconds < seconds && !process.HasExited)
                {
                    // With step, the host keeps running frames while the child works; without it
                    // this thread just sleeps.
                    if (step != null) step(); else Thread.Sleep(20);
                }
                if (Output.Substring(from).Contains(text)) return true;
            }
            return false;
        }

        // Waits for the player to end; its exit code, or null if it had to be killed.
        public int? Exit(float seconds)
        {
            // The untimed WaitForExit after a successful timed one lets the redirected output
            // finish arriving before the exit code is read.
            if (process.WaitForExit((int)(seconds * 1000))) { process.WaitForExit(); return process.ExitCode; }
            return null;
        }

        public void Dispose()
        {
            // Kills the whole process tree; the exception covers a process that exits between the
            // check and the kill.
            try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}

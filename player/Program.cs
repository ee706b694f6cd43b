// The host's part of the game, standing in for Unity's player loop: loads the Factory, runs
// frames (faster than real time, except online), and plays the commands read from stdin.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TeddyGame
{
    public static class Program
    {
        const float Dt = 1f / 60f;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double paced;

        public static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--smoke") Scenes.Smoke = true;
                else if (args[i] == "--smoke-rooms") { Scenes.Smoke = true; Scenes.SmokeRooms = Scenes.RoomPaths; }
                else if (args[i] == "--seed" && i + 1 < args.Length) Random.InitState(int.Parse(args[++i]));
            }
            Scenes.Load(0);
            Step();   // the first frame, so the menu is on screen
            if (Scenes.Smoke)
            {
                while (EngineHost.QuitCode == null) Step();
                return EngineHost.QuitCode.Value;
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") return EngineHost.QuitCode ?? 0;
                try { Command(line); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("? " + line + " (" + e.Message + ")");
                }
                if (EngineHost.QuitCode != null) return EngineHost.QuitCode.Value;
            }
            return 0;
        }

        static void Command(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "frames": Run(int.Parse(rest)); break;
                case "seconds": Run(Mathf.CeilToInt(Number(rest) / Dt)); break;
                case "click":
                    HostInput.Click(rest);
                    Step();
                    Console.WriteLine("click " + rest + ": " + (HostInput.LastClickHit ? "hit" : "missed"));
                    Step();   // so the next screen shows what the click did
                    break;
                case "field":
                    HostInput.Field(int.Parse(words[0]), rest.Substring(words[0].Length).Trim());
                    Step();
                    break;
                case "hold": HostInput.Hold(Key(rest)); Step(); break;
                case "release": HostInput.Release(Key(rest)); Step(); break;
                case "press": HostInput.Press(Key(rest)); Step(); break;
                case "mouse": HostInput.Mouse(Number(words[0]), Number(words[1])); Step(); break;
                case "type":
                    // A command carries one typed key per fixed step: one character, then a frame for it to go.
                    foreach (char c in rest)
                    {
                        HostInput.Type(c.ToString());
                        Run(2);
                    }
                    break;
                case "face": Face(rest); break;
                case "walk": Walk(rest); break;
                case "screen":
                    foreach (var item in HostInput.Drawn) Console.WriteLine(item);
                    break;
                case "world":
                    foreach (var text in Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
                        if (!string.IsNullOrEmpty(text.text)) Console.WriteLine(text.name + ": " + text.text.Replace("\n", " / "));
                    break;
                default: Console.WriteLine("? " + line); break;
            }
        }

        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

        static void Run(int frames)
        {
            for (int i = 0; i < frames && EngineHost.QuitCode == null; i++) Step();
        }

        // One frame of 1/60 s; while online, paced to the wall clock.
        public static void Step()
        {
            EngineHost.Frame(Dt);
            double now = clock.Elapsed.TotalSeconds;
            if (!EngineHost.RealTime) { paced = now; return; }
            paced = Math.Max(paced + Dt, now - .25);
            if (paced > now) Thread.Sleep(TimeSpan.FromSeconds(paced - now));
        }

        // The local actor: its state, eye height and the look LocalPlayerInput steers.
        static ActorState Local(out LocalPlayerInput input, out float eye)
        {
            var match = MatchManager.Instance;
            input = Object.FindFirstObjectByType<LocalPlayerInput>();
            bool human = input.session.localRole == Role.Human;
            eye = human ? 1.6f : .65f;
            return human ? match.State.human : match.State.teddy;
        }

        // Moves the mouse so the look turns to (yaw, pitch): the input adds Mouse X * sensitivity
        // to its yaw and takes Mouse Y * sensitivity off its pitch.
        public static void Turn(LocalPlayerInput input, float yaw, float pitch)
        {
            float k = MatchManager.Instance.settings.mouseSensitivity;
            HostInput.Mouse(Mathf.DeltaAngle(input.yaw, yaw) / k, (input.pitch - pitch) / k);
        }

        static GameObject Find(string name)
        {
            var found = GameObject.Find(name);
            if (!found) Console.WriteLine("no object named " + name);
            return found;
        }

        static void Face(string name)
        {
            var target = Find(name);
            if (!target) return;
            var readable = target.GetComponentInChildren<Readable>();
            var body = target.GetComponentInChildren<Collider>();
            Face(readable ? readable.Center : body ? body.bounds.center : target.transform.position);
            Local(out var input, out _);
            Console.WriteLine("face " + name + ": yaw " + input.yaw.ToString("0.0") + " pitch " + input.pitch.ToString("0.0"));
        }

        // Turns the local player's look to a point.
        public static void Face(Vector3 at)
        {
            var actor = Local(out var input, out float eye);
            Vector3 aim = GameplaySmoke.Aim(actor.position + Vector3.up * eye, at);
            Turn(input, aim.y, aim.x);
            Run(3);   // the look reaches the match on a fixed step
        }

        // Walks to where one would stand to use or read the object.
        static void Walk(string name)
        {
            var target = Find(name);
            if (!target) return;
            var actor = Local(out _, out _);
            var use = target.GetComponent<Interactable>();
            var read = target.GetComponent<Readable>();
            HumanBot.EnsureNavMesh(MatchManager.Instance.world);
            Vector3 goal = use ? HumanBot.StandPoint(use, actor.position) : read ? HumanBot.ReadPoint(read.transform) : target.transform.position;
            bool arrived = WalkTo(goal);
            actor = Local(out _, out _);
            Console.WriteLine("walk " + name + ": " + (arrived ? "arrived" : "stopped") + " at " + actor.position.ToString("0.0"));
        }

        // Holds W, steering along the NavMesh to a point; whether it got there.
        public static bool WalkTo(Vector3 goal)
        {
            var actor = Local(out var input, out _);
            HumanBot.EnsureNavMesh(MatchManager.Instance.world);
            var path = new NavMeshPath();
            Vector3[] corners = NavMesh.SamplePosition(actor.position, out var from, 2, NavMesh.AllAreas)
                && NavMesh.CalculatePath(from.position, goal, NavMesh.AllAreas, path) ? path.corners : new[] { goal };
            // Stuck against something for half a second: sidestep for a while, each time the other way.
            int corner = 0, frames = 0, still = 0, dodge = 0;
            var side = KeyCode.A;
            Vector3 last = actor.position;
            HostInput.Hold(KeyCode.W);
            while (frames++ < 3600 && EngineHost.QuitCode == null)
            {
                actor = Local(out input, out _);
                Vector3 to = corners[corner] - actor.position;
                to.y = 0;
                if (to.magnitude < .3f)
                {
                    if (++corner < corners.Length) continue;
                    break;
                }
                still = (actor.position - last).sqrMagnitude < 1e-4f ? still + 1 : 0;
                last = actor.position;
                if (dodge > 0 && --dodge == 0) HostInput.Release(side);
                if (still > 30 && dodge == 0)
                {
                    side = side == KeyCode.A ? KeyCode.D : KeyCode.A;
                    HostInput.Hold(side);
                    dodge = 40;
                }
                Turn(input, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0);
                Step();
            }
            HostInput.Release(KeyCode.W);
            HostInput.Release(side);
            Step();
            return corner >= corners.Length;
        }
    }
}

// Stand-in for Unity's player loop and services: EngineHost (how the player drives frames and scenes),
// Time, Application, Debug, QualitySettings, scenes, Resources, TextAsset and JsonUtility.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        sealed class SceneEntry
        {
            public string path;
            public Action build;
        }

        static readonly List<SceneEntry> scenes = new List<SceneEntry>();
        // Seconds of frames run so far; the fixed steps catch up with it.
        internal static double frameClock;
        static double fixedClock;
        internal static int pendingLoad = -1;
        internal static Scene activeScene = new Scene(-1);
        internal static readonly Scene keptScene = new Scene(-1);

        // Set by Application.Quit; the player exits with it.
        public static int? QuitCode { get; set; }

        // True while the player must run at real time (online play).
        public static bool RealTime { get; set; }

        // Appends a scene to the build list (its build index is its place).
        public static void AddScene(string path, Action build)
        {
            scenes.Add(new SceneEntry { path = path, build = build });
        }

        internal static int SceneCount => scenes.Count;
        internal static int SceneIndex(string scenePath)
        {
            for (int i = 0; i < scenes.Count; i++)
                if (scenes[i].path == scenePath) return i;
            throw new ArgumentException($"Scene '{scenePath}' is not in the build list.");
        }

        internal static string ScenePath(int index) => index >= 0 && index < scenes.Count ? scenes[index].path : "";

        // Loads a scene now: everything but DontDestroyOnLoad objects goes, the scene is built,
        // then Awake and OnEnable run on every active behaviour.
        public static void Load(int index)
        {
            if (index < 0 || index >= scenes.Count) throw new ArgumentOutOfRangeException(nameof(index), $"No scene {index} in the build list.");
            pendingLoad = -1;
            World.Unload();
            activeScene = new Scene(index);
            World.loading = true;
            try { scenes[index].build(); }
            finally { World.loading = false; }
            World.WakePending();
        }

        // A prefab: kept out of the scene (no messages, not found, survives loads) until Instantiate copies it.
        public static GameObject Prefab(string name) => new GameObject(name) { asset = true };

        // One frame: input, fixed steps, Start, Update, coroutines, LateUpdate, IMGUI, destroys, scene load.
        public static void Frame(float deltaTime)
        {
            Input.NewFrame();
            Time.frameCount++;
            frameClock += deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            SetFrameTime(deltaTime);
            World.StartPass();

            float step = Time.fixedDeltaTime;
            while (fixedClock + step <= frameClock + 1e-6)
            {
                fixedClock += step;
                Time.time = (float)fixedClock;
                Time.deltaTime = step;
                World.fixedSteps++;
                World.FixedUpdatePass();
            }
            SetFrameTime(deltaTime);

            World.StartPass();
            World.UpdatePass();
            World.LateUpdatePass();
            GUI.BeginPass();
            World.GuiPass();
            GUI.EndPass();
            World.FlushDestroyed();
            if (pendingLoad >= 0) Load(pendingLoad);
        }

        static void SetFrameTime(float deltaTime)
        {
            Time.time = (float)frameClock;
            Time.deltaTime = deltaTime;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; } = 0.02f;
        public static int frameCount { get; internal set; }

        // Real time, but never behind the frames run: the player may run faster than real time.
        public static float realtimeSinceStartup => (float)Math.Max(clock.Elapsed.TotalSeconds, EngineHost.frameClock);
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static bool isEditor => false;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => EngineHost.QuitCode = exitCode;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    // Each message is one line on standard output.
    public static class Debug
    {
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write("", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);

        static void Write(string prefix, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.Out.WriteLine(prefix + text.Replace("\r", "").Replace("\n", " | "));
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // Host-facing: the player registers what Resources.Load finds.
        public static void Register(string path, Object asset) => assets[path] = asset;

        // A component type finds that component on a registered GameObject, as for a prefab.
        public static T Load<T>(string path) where T : Object
        {
            if (!assets.TryGetValue(path, out var asset) || !asset) return null;
            if (asset is T found) return found;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(T))) return go.GetComponent<T>();
            return null;
        }
    }

    public class TextAsset : Object
    {
        public string text { get; }
    }

    // Public fields only, as Unity's serializer sees them.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };

        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (info.Properties[i].AttributeProvider is not FieldInfo)
                    info.Properties.RemoveAt(i);
        }

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int buildIndex)
        {
            this.buildIndex = buildIndex;
        }

        public int buildIndex { get; }
    }

    public static class SceneManager
    {
        public static int sceneCountInBuildSettings => EngineHost.SceneCount;
        public static Scene GetActiveScene() => EngineHost.activeScene;

        // Applied at the end of the frame, as Unity does.
        public static void LoadScene(int sceneBuildIndex) => EngineHost.pendingLoad = sceneBuildIndex;

        // By the scene's path.
        public static void LoadScene(string sceneName) => EngineHost.pendingLoad = EngineHost.SceneIndex(sceneName);
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) => EngineHost.ScenePath(buildIndex);
    }
}

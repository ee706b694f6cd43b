// The host's part of the game, standing in for Unity's scenes and assets: the build list of
// scenes (each built in code, wired as the inspector would), the placeholder assets behind
// Resources.Load, and the building blocks the scenes share.
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace TeddyGame
{
    public static partial class Scenes
    {
        /// <summary>
        /// Load registers the Factory first and then these nine rooms in this array order, each
        /// under the path PathOf gives, so the order here decides where each room falls among the
        /// registered scenes.
        /// </summary>
        public static readonly string[] RoomNames =
            { "Cutting", "Sewing", "Stuffing", "Packaging", "Shipping", "Admin", "Design", "Quality Assurance", "Frame Test" };
        /// <summary>
        /// This initializer runs after RoomNames only because it is declared after it; if the two
        /// were swapped, RoomNames would still be null here and ConvertAll would throw. Each entry
        /// is the same string Load registers, e.g. "Frame Test" gives "Assets/Scenes/Frame
        /// Test.unity", with the space kept.
        /// </summary>
        public static readonly string[] RoomPaths = Array.ConvertAll(RoomNames, PathOf);

        static string PathOf(string scene) => "Assets/Scenes/" + scene + ".unity";

        // Smoke runs: the Factory gets a GameplaySmoke, given these room paths (null: the Factory checks).
        public static bool Smoke;
        public static string[] SmokeRooms;

        /// <summary>
        /// Null until the first Load has run Assets. The same instance is registered under
        /// "GameSettings" and handed to MatchManager by Rig.
        /// </summary>
        public static GameSettings Settings { get; private set; }
        /// <summary>
        /// Set before anything is built, so only the first Load builds the assets and registers the
        /// scenes; later calls go straight to loading.
        /// </summary>
        static bool registered;
        /// <summary>
        /// Shared meshes made once in Assets. Block, Paper and everything built from them read
        /// these, so no scene may be built before the first Load.
        /// </summary>
        static Mesh cube, quad;
        static AudioClip[] music;
        /// <summary>
        /// Keyed by name only, so a name maps to a single material however many colours are asked
        /// for under it. "Spark" is put in directly by Assets, not through M.
        /// </summary>
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        /// Builds the list and the assets if needed (only the first call does) and loads a scene by build index, at once.
        public static void Load(int index)
        {
            if (!registered)
            {
                registered = true;
                Assets();
                EngineHost.AddScene(PathOf("Factory"), Factory);
                foreach (var name in RoomNames) EngineHost.AddScene(PathOf(name), () => Room(name));
            }
            EngineHost.Load(index);
        }

        // ---- Assets -------------------------------------------------------------------------

        static void Assets()
        {
            // A unit cube centred on the origin, so a Block's localScale is exactly its size in
            // the parent's space.
            cube = Box("Cube", Vector3.zero, Vector3.one);
            // A unit square lying in the XY plane, centred on the origin; Paper scales it to the
            // sheet size.
            quad = new Mesh { name = "Quad", vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) } };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };   // both faces

            Settings = ScriptableObject.CreateInstance<GameSettings>();
            Settings.notePaper = Blank("Note paper", 64, 80);
            Resources.Register("GameSettings", Settings);

            // Pose 0 stands; then sitting, slumped and sprawled, each its own box the size of that bear.
            var poses = ScriptableObject.CreateInstance<TeddyPoseLibrary>();
            // Each pose's kind equals its position in this array, and every pose's offset is zero.
            poses.poses = new[]
            {
                Pose("Stand", 0, new Vector3(.36f, .7f, .28f), 0, 0),
                Pose("Sit", 1, new Vector3(.4f, .45f, .42f), -10, -80),
                Pose("Slump", 2, new Vector3(.42f, .36f, .5f), 25, -70),
                Pose("Sprawl", 3, new Vector3(.62f, .22f, .64f), 80, -20),
            };
            poses.dead = 1;
            Resources.Register("TeddyPoses", poses);

            var motion = ScriptableObject.CreateInstance<TeddyMotionLibrary>();
            // Swing degrees per clip are idle 3, walk 25 and run 40. All six share Clip's four
            // frames and its fixed takeoff, apex and land fractions.
            motion.idle = Clip("Idle", 3); motion.walk = Clip("Walk", 25); motion.run = Clip("Run", 40);
            motion.jump = Clip("Jump", 10); motion.fall = Clip("Fall", 15); motion.land = Clip("Land", 5);
            Resources.Register("TeddyMotion", motion);

            // The match object's prefab: kept out of every scene until the host spawns it.
            var prefab = EngineHost.Prefab("FusionMatchState");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<FusionMatchState>();
            Resources.Register("FusionMatchState", prefab);

            var spark = mats["Spark"] = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = "Spark", mainTexture = Blank("Spark", 8, 8) };
            Resources.Register("Spark", spark);

            // Order matters: Rig maps entries 0 to 3 to generator start, generator loop, intro
            // music and background music.
            music = new[]
            {
                Silent("Generator start-up", 2.5f), Silent("Generator whirr", 2), Silent("Intro music", 4), Silent("Background music", 4),
            };
        }

        // A blank placeholder for a recorded clip: silence of the clip's length.
        static AudioClip Silent(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 22050), 1, 22050, false);

        static Texture2D Blank(string name, int w, int h)
        {
            var t = new Texture2D(w, h) { name = name };
            // Fills all w × h pixels with one paper tone (64 × 80 gives 5120). The new Color array
            // only supplies the length, because ConvertAll replaces every element.
            t.SetPixels(Array.ConvertAll(new Color[w * h], _ => new Color(.93f, .91f, .84f)));
            return t;
        }

        static Mesh Box(string name, Vector3 center, Vector3 size)
        {
            var v = new Vector3[8];
            // Vertex i takes x from bit 0, y from bit 1 and z from bit 2 of i, each 0 or 1 shifted
            // to ±.5, then scaled by size and moved to center. For example, i = 5 (binary 101)
            // becomes (+.5, -.5, +.5) scaled plus center.
            for (int i = 0; i < 8; i++) v[i] = center + Vector3.Scale(size, new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f));
            var m = new Mesh { name = name, vertices = v };
            // Two triangles per face, twelve in all. Vertices 0–3 make the -z face and 4–7 the +z
            // face; 0, 1, 4, 5 make -y and 2, 3, 6, 7 make +y; 0, 2, 4, 6 make -x and 1, 3, 5, 7
            // make +x.
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return m;
        }

        // A resting pose: five joints (head, arms, legs), the body tipped by tilt, legs by leg degrees.
        static BearPose Pose(string name, int kind, Vector3 size, float tilt, float leg)
        {
            var joints = new Quaternion[5];
            // Joints 0–4 are head, two arms and two legs, all turned about x only. The head gets
            // 0.3 of tilt, the arms stay at zero and the legs get leg. Slump (tilt 25, leg -70)
            // gives a head at 7.5° and both legs at -70°.
            for (int j = 0; j < 5; j++) joints[j] = Quaternion.Euler(j >= 3 ? leg : j == 0 ? tilt * .3f : 0, 0, 0);
            // The body tips by a fifth of tilt (Sprawl's 80 gives 16°). The baked box is centred
            // at half its height, so its bottom sits on the pose root: Sit's .45-tall box spans y
            // 0 to .45.
            return new BearPose
            {
                name = name, kind = (BearPoseKind)kind, offset = Vector3.zero, tilt = Quaternion.Euler(tilt * .2f, 0, 0),
                joints = joints, baked = Box("Bear " + name, new Vector3(0, size.y / 2, 0), size),
            };
        }

        // Four frames swinging the arms and legs either way by swing degrees.
        static TeddyClip Clip(string name, float swing)
        {
            // joints is stored frame by frame, five per frame, so frame f, joint j lives at f * 5
            // + j. lift stays all zero.
            var c = new TeddyClip { name = name, frames = 4, tilt = new Quaternion[4], lift = new float[4], joints = new Quaternion[20], takeoff = .2f, apex = .5f, land = .8f };
            for (int f = 0; f < 4; f++)
            {
                c.tilt[f] = Quaternion.identity;
                // Over frames 0 to 3 the sine gives 0, swing, nearly 0 and -swing; for Walk that
                // is 0, 25, ~0 and -25 degrees.
                float a = Mathf.Sin(f * Mathf.PI / 2) * swing;
                // The head (0) stays still. Joints 1 and 4 swing with a while 2 and 3 swing
                // against it, so each arm moves with the leg on the other side of the list.
                for (int j = 0; j < 5; j++) c.joints[f * 5 + j] = Quaternion.Euler(j == 0 ? 0 : j == 1 || j == 4 ? a : -a, 0, 0);
            }
            return c;
        }

        // One shared material per name.
        static Material M(string name, float r, float g, float b)
        {
            // The colour counts only the first time a name is seen; later calls return the cached
            // material whatever colour they pass. For example, Bear first asks for ("Plush", .85,
            // .82, .76), so its later ("Plush", 0, 0, 0) for the joints gets that same plush
            // material, not a black one.
            if (!mats.TryGetValue(name, out var m)) mats[name] = m = FactoryWorld.Mat(name, new Color(r, g, b));
            return m;
        }

        static Material Textured(string name, float r, float g, float b)
        {
            var m = M(name, r, g, b);
            // The blank is added only while the cached material has no texture. Every user of that
            // name therefore shares one 16 × 16 blank, and an existing texture is never replaced.
            if (!m.mainTexture) m.mainTexture = Blank(name, 16, 16);
            return m;
        }

        // ---- Building blocks ----------------------------------------------------------------

        static Transform Node(Transform parent, string name, Vector3 at, float yaw = 0)
        {
            var t = new GameObject(name).transform;
            // Passing false keeps the local values set next exactly as given; with a null parent
            // the node is a root, and local equals world.
            t.SetParent(parent, false);
            t.localPosition = at;
            t.localRotation = Quaternion.Euler(0, yaw, 0);
            return t;
        }

        /// <summary>
        /// Each component gets its own new child object, so two Adds under one parent never share a
        /// GameObject.
        /// </summary>
        static T Add<T>(Transform parent, string name, Vector3 at, float yaw = 0) where T : Component =>
            Node(parent, name, at, yaw).gameObject.AddComponent<T>();

        // A box drawn with mat; solid ones collide on layer 8.
        static Renderer Block(Transform parent, string name, Vector3 at, Vector3 size, Material mat, bool solid = false)
        {
            var r = Add<MeshRenderer>(parent, name, at);
            r.transform.localScale = size;
            r.sharedMaterial = mat;
            r.gameObject.AddComponent<MeshFilter>().sharedMesh = cube;
            // The layer is set on the block's own object, so only solid blocks have a collider and
            // sit on SolidLayer.
            if (solid) r.gameObject.AddComponent<BoxCollider>().gameObject.layer = FactoryWorld.SolidLayer;
            return r;
        }

        static Renderer Wall(Transform parent, string name, Vector3 at, Vector3 size) => Block(parent, name, at, size, M("Wall", .32f, .31f, .29f), true);

        static TextMesh Text(Transform parent, string name, Vector3 at, string text, float size = .05f, float yaw = 180)
        {
            var m = Add<TextMesh>(parent, name, at, yaw);
            (m.text, m.characterSize, m.anchor, m.color) = (text, size, TextAnchor.MiddleCenter, new Color(.1f, .1f, .12f));
            return m;
        }

        static Light Glow(Transform parent, string name, Vector3 at, Color color, float intensity = 2, float range = 6)
        {
            var l = Add<Light>(parent, name, at);
            (l.color, l.intensity, l.range) = (color, intensity, range);
            return l;
        }

        static AudioSource Source(Transform parent, string name, Vector3 at)
        {
            var a = Add<AudioSource>(parent, name, at);
            // Each source stays silent when its object wakes, until something calls Play on it.
            a.playOnAwake = false;
            return a;
        }

        static ParticleSystem Burst(Transform parent, string name, Vector3 at)
        {
            var p = Add<ParticleSystem>(parent, name, at);
            var main = p.main;
            main.playOnAwake = false;
            // This reads the Spark material that Assets puts in mats; the indexer throws if Assets
            // has not run yet.
            p.GetComponent<ParticleSystemRenderer>().sharedMaterial = mats["Spark"];
            return p;
        }

        // Something the Human holds E on: its body is the first collider under it, at height h.
        static Interactable Use(Transform parent, string name, Vector3 at, float yaw, InteractKind kind, int index, Vector3 size, float h)
        {
            var it = Add<Interactable>(parent, name, at, yaw);
            (it.kind, it.index) = (kind, index);
            // The body is a solid Machine block raised to h, so its collider sits on SolidLayer
            // like the walls.
            Block(it.transform, name + " body", new Vector3(0, h, 0), size, M("Machine", .3f, .33f, .3f), true);
            return it;
        }

        // A sheet of paper facing forward: a trigger hit area over the paper, a board behind.
        static T Paper<T>(Transform parent, string name, Vector3 at, float yaw, int index, Vector2 size, float h, bool board = true)
            where T : Readable
        {
            var r = Add<T>(parent, name, at, yaw);
            r.index = index;
            // The sheet sits 1 cm in front of the root, and the board's front face is at -.04 +
            // .03 = -.01. That leaves a 2 cm gap, so the two never overlap.
            var sheet = Add<MeshRenderer>(r.transform, "Paper", new Vector3(0, h, .01f));
            sheet.transform.localScale = new Vector3(size.x, size.y, 1);
            sheet.sharedMaterial = Textured("Paper", .93f, .91f, .84f);
            sheet.gameObject.AddComponent<MeshFilter>().sharedMesh = quad;
            r.hitArea = sheet.gameObject.AddComponent<BoxCollider>();
            r.hitArea.isTrigger = true;
            ((BoxCollider)r.hitArea).size = new Vector3(1, 1, .01f);
            // The board is 10 cm larger each way: a .3 × .4 sheet gets a .4 × .5 board, .06 deep
            // and solid.
            if (board) Block(r.transform, "Board", new Vector3(0, h, -.04f), new Vector3(size.x + .1f, size.y + .1f, .06f), M("Board", .25f, .2f, .15f), true);
            return r;
        }

        // A bear: pose root, its baked mesh, and its hitbox on layer 9. Players also get the jointed body.
        static TeddyVisual Bear(Transform parent, string name, Vector3 at, float yaw, int pose, bool player = false)
        {
            var v = Add<TeddyVisual>(parent, name, at, yaw);
            v.isPlayer = player;
            // The hitbox and the model are the same child object, so moving or scaling the model
            // carries the hitbox with it.
            v.hitbox = Add<BoxCollider>(v.transform, "Model", Vector3.zero);
            v.model = v.hitbox.transform;
            v.baked = Add<MeshFilter>(v.model, "Baked pose", Vector3.zero);
            v.baked.gameObject.AddComponent<MeshRenderer>().sharedMaterial = M("Plush", .85f, .82f, .76f);
            // Only the model and the baked mesh are put on BearLayer; the jointed parts made below
            // are not.
            v.model.gameObject.layer = v.baked.gameObject.layer = FactoryWorld.BearLayer;
            // Non-player bears keep an empty joints array rather than null.
            v.joints = new Transform[0];
            if (player)
            {
                // This returns the plush material the baked renderer above already created, so the
                // zero colour is never used.
                v.jointed = Block(v.model, "Body", new Vector3(0, .3f, 0), new Vector3(.3f, .34f, .24f), M("Plush", 0, 0, 0)).transform;
                // Positions are in the Body block's scaled space, so (0, .75, 0) lands .75 × .34 =
                // .255 above its centre, and each joint's .4 scale makes it .12 × .136 × .096. The
                // order is head, two arms, two legs, matching Pose's joints.
                var at5 = new[] { new Vector3(0, .75f, 0), new Vector3(-.6f, .3f, 0), new Vector3(.6f, .3f, 0), new Vector3(-.25f, -.5f, 0), new Vector3(.25f, -.5f, 0) };
                v.joints = Array.ConvertAll(at5, p => Block(v.jointed, "Joint", p, Vector3.one * .4f, M("Plush", 0, 0, 0)).transform);
                // The jointed body starts hidden, so only the baked mesh shows.
                v.jointed.gameObject.SetActive(false);
            }
            v.ApplyPose(pose);
            return v;
        }

        // A ring of prop bears around a spot, kept inside [min, max] on x/z.
        static void Bears(Transform parent, Vector3 at, int count, float radius, Vector2 min, Vector2 max)
        {
            for (int i = 0; i < count; i++)
            {
                // Angles step by 137.5° so the bears spread around rather than lining up. The
                // radius factor cycles (i*7%5)/4 = 0, .5, 1, .25, .75, giving .55r, .775r, r,
                // .6625r and .8875r for i = 0 to 4.
                float a = i * 137.5f * Mathf.Deg2Rad, r = radius * (.55f + .45f * (i * 7 % 5) / 4f);
                var p = at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
                // Clamping can pile bears that fall outside the box onto its edge, and y is forced
                // to 0, so at's height is dropped. Yaw steps by 71°, and poses cycle 1, 2, 3,
                // never the standing pose 0.
                Bear(parent, "Factory bear", new Vector3(Mathf.Clamp(p.x, min.x, max.x), 0, Mathf.Clamp(p.z, min.y, max.y)), i * 71 % 360, 1 + i % 3);
            }
        }

        static void Lamp(Transform parent, Vector3 at)
        {
            var lamp = Add<FactoryLamp>(parent, "Lamp", at);
            // The light hangs .2 below the tube, warm white, at intensity 3 with range 14.
            lamp.lamp = Glow(lamp.transform, "Lamp light", new Vector3(0, -.2f, 0), new Color(1, .9f, .75f), 3, 14);
            lamp.glow = new[] { Block(lamp.transform, "Tube", Vector3.zero, new Vector3(1.2f, .08f, .12f), M("Tube", 1, .97f, .9f)) };
        }

        // The world root: FactoryWorld, its lighting and the room-event dip.
        static FactoryWorld World(string name, bool powered)
        {
            var w = new GameObject(name).AddComponent<FactoryWorld>();
            w.gameObject.AddComponent<FactoryLighting>().alwaysPowered = powered;
            w.gameObject.AddComponent<RoomLampDip>();
            w.crates = new Interactable[0];
            // A root object parked 50 below the origin in pose 1 and then deactivated, so it
            // neither shows nor collides.
            w.bearPrefab = Bear(null, "Bear prefab", new Vector3(0, -50, 0), 0, 1);   // outside the world, inactive
            w.bearPrefab.gameObject.SetActive(false);
            return w;
        }

        // Everything outside the world: the two actors, the camera rig, sound, UI, input and the match.
        static void Rig(FactoryWorld world, SpawnManager spawns, Vector3 machineAt)
        {
            var game = new GameObject("Game");
            var match = game.AddComponent<MatchManager>();
            var session = game.AddComponent<SessionManager>();
            var input = game.AddComponent<LocalPlayerInput>();
            var ui = game.AddComponent<GameUI>();
            var view = game.AddComponent<PlayerView>();
            (match.settings, match.world, match.spawns) = (Settings, world, spawns);
            session.match = input.match = ui.match = view.match = match;
            session.input = ui.input = view.input = input;
            input.session = ui.session = view.session = session;
            ui.view = view;

            // Radius .32 and height 1.8 with the centre at .9 put the capsule's foot at the
            // motor's origin. The Worker box, centred at .9 and 1.8 tall, spans the same 0 to 1.8.
            match.human = Actor("Human", Role.Human, .32f, 1.8f);
            var body = match.human.humanBody = Block(match.human.transform, "Worker", new Vector3(0, .9f, 0), new Vector3(.5f, 1.8f, .3f), M("Overalls", .2f, .28f, .4f)).transform;
            // The worker body takes HumanLayer while its motor is on MotorLayer.
            body.gameObject.layer = FactoryWorld.HumanLayer;
            body.gameObject.AddComponent<HumanAnimator>().animator = body.gameObject.AddComponent<Animator>();
            match.teddy = Actor("Teddy", Role.Teddy, .2f, .7f);
            // Passing true gives the Teddy the hidden jointed body; pose 0 is Stand.
            var teddy = match.teddy.visual = Bear(match.teddy.transform, "Teddy", Vector3.zero, 0, 0, true);
            teddy.gameObject.AddComponent<TeddyAnimator>().visual = teddy;

            view.cameraView = Add<Camera>(null, "Main Camera", Vector3.zero);
            (view.cameraView.fieldOfView, view.cameraView.nearClipPlane) = (70, .04f);
            view.cameraView.gameObject.AddComponent<AudioListener>();
            // Both spots share one setup: the flashlight starts on at 190 and the focus light
            // starts off at 400.
            view.flashlight = Spot("Flashlight", 190, true);
            view.focusLight = Spot("Focus light", 400, false);
            // Parented to the camera, .95 ahead and .52 below it, and turned 180° to face it. It
            // is not a player bear, so it has no jointed body.
            view.jumpscare = Bear(view.cameraView.transform, "Jumpscare bear", new Vector3(0, -.52f, .95f), 180, 0);

            var audio = Add<GameAudio>(null, "Audio", Vector3.zero);
            var a = audio.transform;
            audio.match = match;
            (audio.human, audio.teddy) = (Source(a, "Human voice", Vector3.zero), Source(a, "Teddy voice", Vector3.zero));
            (audio.machine, audio.room) = (Source(a, "Generator", machineAt), Source(a, "Room tone", Vector3.zero));
            (audio.buzz, audio.distant) = (Source(a, "Ballast buzz", Vector3.up * 5), Source(a, "Distant rumble", new Vector3(0, 3, 30)));
            audio.room.loop = audio.buzz.loop = audio.distant.loop = true;   // ambient loops, as the scene sets them
            (audio.generatorStart, audio.generatorLoop, audio.introMusic, audio.backgroundMusic) = (music[0], music[1], music[2], music[3]);
        }

        static ActorMotor Actor(string name, Role role, float radius, float height)
        {
            var motor = Add<ActorMotor>(null, name, Vector3.zero);
            motor.gameObject.layer = FactoryWorld.MotorLayer;
            motor.role = role;
            motor.controller = motor.gameObject.AddComponent<CharacterController>();
            (motor.controller.radius, motor.controller.height, motor.controller.center) = (radius, height, new Vector3(0, height / 2, 0));
            return motor;
        }

        static Light Spot(string name, float intensity, bool on)
        {
            var l = Add<Light>(null, name, Vector3.zero);
            (l.type, l.range, l.spotAngle, l.innerSpotAngle) = (LightType.Spot, 28, 60, 22);
            (l.intensity, l.color, l.enabled) = (intensity, new Color(1, .86f, .66f), on);
            return l;
        }

        static SpawnManager Spawns(Transform world, Vector3 human, float yaw, params Vector3[] teddies)
        {
            var s = Add<SpawnManager>(world, "Spawns", Vector3.zero);
            s.humanSpawn = Node(s.transform, "Human spawn", human, yaw);
            // Spawn points hang under the Spawns node, which sits at the world's local origin, so
            // the given positions are relative to the world transform. Teddy spawns are numbered
            // from 1, so index 0 is "Teddy spawn 1".
            s.teddySpawns = Many(teddies.Length, i => Node(s.transform, "Teddy spawn " + (i + 1), teddies[i]));
            return s;
        }
    }
}

// The host's part of the game, standing in for Unity's Factory scene (build index 0): the
// Generator Room (x -24..0) and the Processing Room (x 0..30), joined by the double doors. Each
// objective is in a clear line from the one before, so walking straight between them works.
using System;
using UnityEngine;

namespace TeddyGame
{
    public static partial class Scenes
    {
        static void Factory()
        {
            var world = World("Factory", false);
            var w = world.transform;
            world.navBounds = new Bounds(new Vector3(3, 2, 0), new Vector3(56, 8, 26));

            // Floor, outer walls, and the dividing wall with its doorway (|z| < 1.5) and lintel.
            Block(w, "Floor", new Vector3(3, -.1f, 0), new Vector3(56, .2f, 26), M("Concrete", .22f, .22f, .21f), true);
            Wall(w, "North wall", new Vector3(3, 3, 12.2f), new Vector3(55, 6, .4f));
            Wall(w, "South wall", new Vector3(3, 3, -12.2f), new Vector3(55, 6, .4f));
            Wall(w, "West wall", new Vector3(-24.2f, 3, 0), new Vector3(.4f, 6, 24));
            Wall(w, "East wall", new Vector3(30.2f, 3, 0), new Vector3(.4f, 6, 24));
            Wall(w, "Dividing wall", new Vector3(0, 3, 6.75f), new Vector3(.4f, 6, 10.5f));
            Wall(w, "Dividing wall", new Vector3(0, 3, -6.75f), new Vector3(.4f, 6, 10.5f));
            Wall(w, "Lintel", new Vector3(0, 4.2f, 0), new Vector3(.4f, 3.6f, 3));

            // The generator faces the Generator Room, its status light on top.
            var gen = Use(w, "Generator", new Vector3(-12, 0, 9), 180, InteractKind.Generator, 0, new Vector3(2.2f, 1.6f, 1.4f), .8f);
            world.generatorRoot = gen.transform;
            world.generator = gen.transform.GetChild(0);
            world.generatorLight = Glow(gen.transform, "Status light", new Vector3(0, 1.9f, .75f), Color.red, 1, 4);

            // The double doors face the Generator Room, where the Human works them, and swing away
            // into the Processing Room (a negative angle), one leaf on each hinge.
            var doors = Node(w, "Double doors", Vector3.zero, -90);
            world.doors = doors.gameObject.AddComponent<Interactable>();
            world.doors.kind = InteractKind.Doors;
            var swing = doors.gameObject.AddComponent<SwingDoors>();
            swing.openAngle = -100;
            swing.leftHinge = Node(doors, "Left hinge", new Vector3(-1.5f, 0, 0));
            swing.rightHinge = Node(doors, "Right hinge", new Vector3(1.5f, 0, 0));
            Block(swing.leftHinge, "Left leaf", new Vector3(.75f, 1.2f, 0), new Vector3(1.5f, 2.4f, .04f), M("Door", .35f, .3f, .22f), true);
            Block(swing.rightHinge, "Right leaf", new Vector3(-.75f, 1.2f, 0), new Vector3(1.5f, 2.4f, .04f), M("Door", 0, 0, 0), true);

            // The exit in the Processing Room's north wall.
            var exit = Use(w, "Exit", new Vector3(25, 0, 11.8f), 180, InteractKind.Exit, 0, new Vector3(2.2f, 2.4f, .2f), 1.2f);
            world.exitRoot = exit.transform;
            world.exit = exit.transform.GetChild(0);
            world.exitLight = Glow(exit.transform, "Exit light", new Vector3(0, 2.8f, .4f), new Color(.2f, 1, .35f), 2, 6);
            Text(exit.transform, "Exit sign", new Vector3(0, 2.6f, .15f), "EXIT", .1f);

            // Crates in three piles; a crate's parent is its pile, its index its slot.
            var piles = new[] { (new Vector3(9, 0, 10.8f), 180f), (new Vector3(19, 0, -10.8f), 0f), (new Vector3(8, 0, -10.8f), 0f) };
            world.crates = new Interactable[9];
            for (int i = 0; i < 9; i++)
            {
                var pile = i % 3 == 0 ? Node(w, "Crate pile " + (i / 3 + 1), piles[i / 3].Item1, piles[i / 3].Item2) : world.crates[i - 1].transform.parent;
                var crate = Use(pile, "Crate " + (i + 1), new Vector3((i % 3 - 1) * 1.3f, 0, 0), 0, InteractKind.Crate, i, Vector3.one, .5f);
                crate.lid = Block(crate.transform, "Lid", new Vector3(0, 1.05f, 0), new Vector3(1.05f, .1f, 1.05f), M("Crate", .45f, .33f, .2f)).transform;
                world.crates[i] = crate;
            }

            // The notice board on the far wall, facing the doorway, with the key map pinned on it.
            var board = Node(w, "Notice board", new Vector3(29.9f, 0, 0), -90);
            Block(board, "Cork", new Vector3(0, 1.6f, -.05f), new Vector3(4.5f, 2.2f, .1f), M("Cork", .45f, .32f, .2f), true);
            var map = Paper<KeyMap>(board, "Key map", new Vector3(0, 1.6f, .01f), 0, -1, new Vector2(.6f, .45f), 0, false);
            (map.size, map.drawn, map.roomMin, map.roomMax) = (new Vector2(.6f, .45f), new Rect(.08f, .1f, .84f, .8f), new Vector2(0, -12), new Vector2(30, 12));
            (map.spanMin, map.spanMax) = (new Vector2(-1.6f, 1.2f), new Vector2(1.6f, 2));
            map.hitArea.transform.localPosition = Vector3.zero;   // the mark sits just in front of it
            map.paper = map.hitArea.GetComponent<Renderer>();
            map.paper.sharedMaterial = Textured("Key map", .9f, .88f, .8f);
            (map.pointRight, map.pointLeft) = (Textured("Key here right", .7f, .1f, .08f), Textured("Key here left", .7f, .1f, .08f));
            map.mark = Block(map.transform, "Mark", new Vector3(0, 0, .004f), new Vector3(KeyMap.MarkSize.x, KeyMap.MarkSize.y, .002f), map.pointRight);
            world.keyMap = map;

            // Lamps: four over the Generator Room, six over the Processing Room.
            foreach (float x in new[] { -18f, -6f, 6, 15, 24 })
                foreach (float z in new[] { -6f, 6 })
                    Lamp(w, new Vector3(x, 5.5f, z));

            // Bears: clusters where the Teddy hides, and a bin at the end of the belt.
            var spawns = Spawns(w, new Vector3(-12, 0, -4), 90, new Vector3(22, 0, 8), new Vector3(26, 0, -8), new Vector3(12, 0, -8), new Vector3(8, 0, 6));
            Vector2 min = new Vector2(-23.6f, -11.6f), max = new Vector2(29.6f, 11.6f);
            foreach (var t in spawns.teddySpawns) Bears(w, t.position, 8, 2.2f, min, max);
            Bears(w, new Vector3(-21, 0, 3), 6, 1.8f, min, max);
            Bears(w, new Vector3(-21, 0, 8), 6, 1.8f, min, max);

            // In the Generator Room the belt carries bears into its bin, and a machine turns its flywheel.
            var belt = Node(w, "Conveyor", new Vector3(-18, 0, -10.4f));
            Block(belt, "Belt frame", new Vector3(0, .5f, 0), new Vector3(9, 1, 1.2f), M("Machine", 0, 0, 0), true);
            Block(belt, "Bin", new Vector3(5.6f, .3f, 0), new Vector3(2, .6f, 2), M("Crate", 0, 0, 0), true);
            var conveyor = belt.gameObject.AddComponent<ConveyorBelt>();
            (conveyor.start, conveyor.end, conveyor.spawn) = (new Vector3(-4, 1, 0), new Vector3(4, 1, 0), new Vector3(-4, 2.2f, 0));
            (conveyor.bearPrefab, conveyor.bears) = (world.bearPrefab, 8);
            conveyor.slats = Many(8, i => Block(belt, "Slat", new Vector3(-4 + i, 1, 0), new Vector3(.1f, .02f, 1.1f), M("Tube", 0, 0, 0)).transform);

            var machine = Node(w, "Machine", new Vector3(-20, 0, -1));
            Block(machine, "Machine body", new Vector3(0, 1, 0), new Vector3(2, 2, 2), M("Machine", 0, 0, 0), true);
            var motion = machine.gameObject.AddComponent<MachineMotion>();
            var flywheel = Block(machine, "Flywheel", new Vector3(1.1f, 1.2f, 0), new Vector3(.1f, 1.2f, 1.2f), M("Tube", 0, 0, 0)).transform;
            motion.motions = new[] { new MachineMotion.Motion { part = flywheel, mode = MachineMotion.Mode.Spin, axis = Vector3.right, amount = 120 } };
            machine.gameObject.AddComponent<SynthLoop>().hz = 90;

            Rig(world, spawns, gen.transform.position + Vector3.up);
            if (Smoke) new GameObject("Gameplay smoke").AddComponent<GameplaySmoke>().rooms = SmokeRooms;
        }
    }
}

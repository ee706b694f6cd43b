// The host's part of the game, standing in for Unity's room scenes: one shared shell (floor,
// walls, spawns, prop bears, lamps, the exit with its vestibule) around each room's puzzle,
// its switches and readables in the order its code indexes them, and its view.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TeddyGame
{
    public static partial class Scenes
    {
        // Room interior: x -10..10, z 0..24 from the entrance; the exit is in the north wall.
        const float Depth = 24;
        /// <summary>
        /// The spot just north of the entrance where most puzzle builders stand their first board,
        /// facing south toward the spawn. The Shipping dispatch board sits at the mirrored x of
        /// 1.5.
        /// </summary>
        static readonly Vector3 StartSlot = new Vector3(-1.5f, 0, 5.5f);
        /// <summary>
        /// The room being built. Room sets it before any puzzle builder runs, and Sw, Clue and
        /// Puzzle hang their objects on it, so those helpers only work inside a Room call.
        /// </summary>
        static Transform room;
        /// <summary>
        /// Switches in creation order. Sw takes switches.Count as the new switch's index before
        /// adding it, so each index equals its slot in the array later handed to the puzzle.
        /// </summary>
        static readonly List<Interactable> switches = new List<Interactable>();
        /// <summary>
        /// Numbered clues in creation order, kept in step with their indexes the same way as
        /// switches. Start boards are left out.
        /// </summary>
        static readonly List<Readable> clues = new List<Readable>();
        static Material Off => M("Lamp off", .1f, .1f, .1f);
        static Material Red => M("Lamp red", 1, .15f, .1f);
        static Material Green => M("Lamp green", .2f, 1, .3f);
        static Material Amber => M("Lamp amber", 1, .65f, .15f);

        /// <summary>
        /// Builds the shared shell, then the named puzzle, then hands the puzzle its switches and
        /// readables and rigs the world. The order matters: the lists are only complete once the
        /// puzzle builder has returned.
        /// </summary>
        static void Room(string name)
        {
            // The lists are static and outlive a room, so without clearing them a second room's
            // indexes would start where the last one stopped.
            switches.Clear();
            clues.Clear();
            var world = World(name + " Room", true);
            room = world.transform;
            world.roomSize = new Vector2(20, Depth);
            // The nav bounds run over x -11..11 and z -1..29, so they take in the vestibule behind
            // the north wall as well as the 20 by 24 interior.
            world.navBounds = new Bounds(new Vector3(0, 2, 14), new Vector3(22, 8, 30));

            // The floor runs from z -0.5 to 28.5, reaching under the vestibule.
            Block(room, "Floor", new Vector3(0, -.1f, 14), new Vector3(21, .2f, 29), M("Concrete", .22f, .22f, .21f), true);
            Wall(room, "West wall", new Vector3(-10.2f, 3, 12), new Vector3(.4f, 6, 24.8f));
            Wall(room, "East wall", new Vector3(10.2f, 3, 12), new Vector3(.4f, 6, 24.8f));
            Wall(room, "South wall", new Vector3(0, 3, -.2f), new Vector3(20.8f, 6, .4f));
            // The two north halves span x 1.4 to 10 on each side, leaving a 2.8 gap. The lintel
            // fills that gap from y 2.4 up, so the opening is 2.4 high, the height of the door
            // leaves.
            Wall(room, "North wall", new Vector3(-5.7f, 3, Depth + .2f), new Vector3(8.6f, 6, .4f));
            Wall(room, "North wall", new Vector3(5.7f, 3, Depth + .2f), new Vector3(8.6f, 6, .4f));
            Wall(room, "Lintel", new Vector3(0, 4.2f, Depth + .2f), new Vector3(2.8f, 3.6f, .4f));
            // The vestibule's side walls run z 24.4 to 28 at x ±1.5, and its back wall closes it
            // at z 28.1.
            Wall(room, "Vestibule wall", new Vector3(-1.5f, 3, Depth + 2.2f), new Vector3(.2f, 6, 3.6f));
            Wall(room, "Vestibule wall", new Vector3(1.5f, 3, Depth + 2.2f), new Vector3(.2f, 6, 3.6f));
            Wall(room, "Vestibule wall", new Vector3(0, 3, Depth + 4.1f), new Vector3(3.2f, 6, .2f));

            // The exit faces into the room; its leaves swing out into the vestibule.
            world.roomExit = Add<Interactable>(room, "Exit doors", new Vector3(0, 0, Depth), 180);
            world.roomExit.kind = InteractKind.RoomExit;
            var exit = world.roomExit.transform;
            var doors = exit.gameObject.AddComponent<RoomExitDoors>();
            doors.openAngle = 90;   // flat against the vestibule walls
            // The hinges sit 1.2 either side of the exit's origin. Each leaf is 1.2 wide and
            // offset half its width back toward the centre, so the two leaves meet in the middle
            // and fill the 2.4 doorway.
            doors.leftHinge = Node(exit, "Left hinge", new Vector3(1.2f, 0, 0));
            doors.rightHinge = Node(exit, "Right hinge", new Vector3(-1.2f, 0, 0));
            Block(doors.leftHinge, "Left leaf", new Vector3(-.6f, 1.2f, 0), new Vector3(1.2f, 2.4f, .06f), M("Door", .35f, .3f, .22f), true);
            Block(doors.rightHinge, "Right leaf", new Vector3(.6f, 1.2f, 0), new Vector3(1.2f, 2.4f, .06f), M("Door", 0, 0, 0), true);
            (doors.signLocked, doors.signUnlocked, doors.bulbOff, doors.bulbProgress, doors.bulbSolved) = (Red, Green, Off, Amber, Green);
            doors.sign = Block(exit, "Exit sign", new Vector3(0, 2.9f, .15f), new Vector3(1.2f, .35f, .08f), doors.signLocked);
            doors.signLight = Glow(exit, "Exit sign light", new Vector3(0, 2.9f, .5f), doors.lockedColor, 1, 4);
            // Six bulbs 0.3 apart, centred on the exit: i = 0 sits at x -0.75 and i = 5 at 0.75.
            doors.bulbs = Many(6, i => Block(exit, "Progress bulb", new Vector3(-.75f + i * .3f, 2.6f, .15f), Vector3.one * .12f, doors.bulbOff));

            // Six lamps: two columns at x ±5, three rows at z 6, 12 and 18.
            foreach (float x in new[] { -5f, 5 })
                foreach (float z in new[] { 6f, 12, 18 })
                    Lamp(room, new Vector3(x, 5.5f, z));
            // The Human spawns by the entrance facing north, and the four Teddy spawns are the
            // room's corners.
            var spawns = Spawns(room, new Vector3(0, 0, 2), 0, new Vector3(-8.5f, 0, 2.5f), new Vector3(8.5f, 0, 2.5f), new Vector3(-8.8f, 0, 23), new Vector3(8.8f, 0, 23));
            // The two corners passed in are the interior pulled in by 0.3 from every wall.
            foreach (var t in spawns.teddySpawns) Bears(room, t.position, 6, 1.2f, new Vector2(-9.7f, .3f), new Vector2(9.7f, Depth - .3f));

            // Any name not listed, a test name included, gets the one-switch FrameTest room.
            RoomPuzzle puzzle = name switch
            {
                "Cutting" => Cutting(), "Sewing" => Sewing(), "Stuffing" => Stuffing(), "Packaging" => Packaging(),
                "Shipping" => Shipping(), "Admin" => Admin(), "Design" => Design(), "Quality Assurance" => QA(),
                _ => FrameTest(),
            };
            (puzzle.switches, puzzle.readables, world.puzzle) = (switches.ToArray(), clues.ToArray(), puzzle);
            // Passes the room's centre one unit up, as Factory passes a point above its generator.
            Rig(world, spawns, new Vector3(0, 1, 12));
        }

        /// <summary>
        /// ToArray runs make for 0..n-1 in order. When make calls Sw, the switches are therefore
        /// registered in i order, so index i of the result has switch index base + i.
        /// </summary>
        static T[] Many<T>(int n, Func<int, T> make) => Enumerable.Range(0, n).Select(make).ToArray();

        /// <summary>
        /// The puzzle sits on its own object at the room's origin, and each builder adds its view
        /// component to that same object.
        /// </summary>
        static T Puzzle<T>() where T : Component => Add<T>(room, "Puzzle", Vector3.zero);

        // A puzzle switch: its index is its slot in RoomPuzzle.switches.
        static Interactable Sw(Transform parent, string name, Vector3 at, float yaw, Vector3 size = default, float h = .6f)
        {
            // A null parent falls back to the room. A size left as default, which is Vector3.zero,
            // gets the standard 0.6 × 1.2 × 0.3 panel, so a zero size can't be asked for.
            var it = Use(parent ? parent : room, name, at, yaw, InteractKind.Puzzle, switches.Count, size == default ? new Vector3(.6f, 1.2f, .3f) : size, h);
            switches.Add(it);
            return it;
        }

        /// <summary>
        /// Side-wall switches stand 0.6 in from the walls' inner faces at x ±10. The west ones turn
        /// to face east and the east ones to face west.
        /// </summary>
        static Interactable West(string name, float z) => Sw(null, name, new Vector3(-9.4f, 0, z), 90);
        static Interactable East(string name, float z) => Sw(null, name, new Vector3(9.4f, 0, z), -90);

        // A clue with its words written on it: its index is its slot in RoomPuzzle.readables; index -1 is a start board.
        static Readable Clue(string name, Vector3 at, float yaw, bool start = false, float h = 1.4f, float w = .6f)
        {
            // The paper is w by 1.25w, which is 0.6 × 0.75 by default. A start board gets index -1
            // and takes no clue slot.
            var r = Paper<Readable>(room, name, at, yaw, start ? -1 : clues.Count, new Vector2(w, w * 1.25f), h);
            // The writing starts empty; only a name and a place are given here.
            r.worldText = Text(r.transform, "Writing", new Vector3(0, h, .02f), "", .012f);
            if (!start) clues.Add(r);
            return r;
        }

        /// <summary>
        /// Red steps through i % 3, green switches on i / 3, and blue falls with i. For example, i
        /// = 0 gives (.3, .3, .9), i = 4 gives (.65, 1, .3) and i = 5 gives (1, 1, .15).
        /// </summary>
        static Material[] Colours(string name, int n) =>
            Many(n, i => Textured(name + " " + i, .3f + .7f * (i % 3) / 2f, .3f + .7f * (i / 3 % 2), .9f - .15f * i));

        static Renderer Dot(Transform parent, string name, Vector3 at, Material mat, float size = .12f) =>
            Block(parent, name, at, Vector3.one * size, mat);

        static RoomPuzzle Cutting()
        {
            // Cutting: the four die presses are switches 0-3, standing on the east wall at z 7,
            // 11, 15 and 19.
            var p = Puzzle<CuttingPuzzle>();
            var v = p.gameObject.AddComponent<CuttingPuzzleView>();
            var sheet = Clue("Pattern easel", StartSlot, 180).transform;
            v.iconMats = Colours("Piece", 6);
            (v.bulbSet, v.bulbWrong) = (Green, Red);
            // The sheet and dial icons all start with the first colour. Four icons run across the
            // sheet 0.13 apart, from x -0.2.
            v.sheetIcons = Many(4, i => Dot(sheet, "Sheet icon", new Vector3(-.2f + i * .13f, .95f, .02f), v.iconMats[0], .1f));
            // Status bulbs stack down the sheet's right side, starting red.
            v.bulbs = Many(4, i => Dot(sheet, "Status bulb", new Vector3(.5f, 1.7f - i * .15f, 0), v.bulbWrong, .1f));
            var presses = Many(4, i => East("Die press " + CuttingPuzzle.Letter(i), 7 + 4 * i).transform);
            v.dials = Many(4, i => Node(presses[i], "Dial", new Vector3(0, 1.3f, .2f)));
            v.dialLabels = Many(4, i => Text(v.dials[i], "Dial label", Vector3.zero, "", .03f));
            v.dialIcons = Many(4, i => Dot(v.dials[i], "Dial icon", new Vector3(0, .12f, 0), v.iconMats[0], .08f));
            v.rams = Many(4, i => Block(presses[i], "Ram", new Vector3(0, 2.2f, -.1f), new Vector3(.5f, .4f, .5f), M("Machine", 0, 0, 0)).transform);
            v.pressSounds = Many(4, i => Source(presses[i], "Press sound", Vector3.up * 2));
            return p;
        }

        static RoomPuzzle Sewing()
        {
            // Sewing: stations 1-3 are switches 0-2 on the west wall at z 8, 13 and 18, and
            // stations 4-6 are switches 3-5 facing them on the east wall.
            var p = Puzzle<SewingPuzzle>();
            var v = p.gameObject.AddComponent<SewingPuzzleView>();
            var board = Clue("Whiteboard", StartSlot, 180).transform;
            v.iconMats = Colours("Part", 6);
            v.boardIcons = Many(4, i => Dot(board, "Board icon", new Vector3(-.2f + i * .13f, .95f, .02f), v.iconMats[0], .1f));
            (v.lampOff, v.lampRunning, v.lampTripped, v.signLit, v.signTripped) = (Off, Green, Red, M("Sign lit", .9f, .85f, .6f), Red);
            var st = Many(6, i => (i < 3 ? West("Station " + (i + 1), 8 + 5 * i) : East("Station " + (i + 1), 8 + 5 * (i - 3))).transform);
            v.lamps = Many(6, i => Dot(st[i], "Lamp", new Vector3(0, 1.35f, 0), v.lampOff));
            v.lights = Many(6, i => Glow(st[i], "Lamp light", new Vector3(0, 1.5f, .3f), new Color(.2f, 1, .3f), 1, 3));
            v.needles = Many(6, i => Block(st[i], "NeedleBar", new Vector3(0, 1.25f, .15f), new Vector3(.04f, .2f, .04f), v.lampOff).transform);
            v.wheels = Many(6, i => Block(st[i], "Handwheel", new Vector3(.32f, 1, 0), new Vector3(.05f, .3f, .3f), v.lampOff).transform);
            v.signs = Many(6, i => Node(st[i], "Sign", new Vector3(0, 2.6f, 0)));
            // The plates take their width from the view's plateWidth as it stands straight after
            // AddComponent.
            v.signPlates = Many(6, i => Block(v.signs[i], "Sign plate", Vector3.zero, new Vector3(v.plateWidth, .3f, .03f), v.signLit));
            // The sign text reads SewingPuzzle.Parts[0..5], so Parts needs at least six entries.
            v.signText = Many(6, i => Text(v.signs[i], "Sign text", new Vector3(0, 0, .03f), "STATION " + (i + 1) + " — " + SewingPuzzle.Parts[i], .03f));
            v.hums = Many(6, i => Source(st[i], "Hum", Vector3.up));
            return p;
        }

        static RoomPuzzle Stuffing()
        {
            // Stuffing: the order of the builds below sets the switch indexes. Hoppers are 0-3 on
            // the west wall, valves 4-7 opposite them on the east wall at z 7-19, and the stuffer
            // is 8.
            var p = Puzzle<StuffingPuzzle>();
            var v = p.gameObject.AddComponent<StuffingPuzzleView>();
            Clue("Rules board", StartSlot, 180);
            (v.lampOff, v.lampRed, v.lampGreen) = (Off, Red, Green);
            var hop = Many(4, i => West("Hopper " + (i + 1), 7 + 4 * i).transform);
            v.valves = Many(4, i => East("Valve " + (i + 1), 7 + 4 * i));
            var stuffer = Sw(null, "Stuffer", new Vector3(4, 0, 21), 180);
            v.hoppers = Many(4, i => Block(hop[i], "Hopper tank", new Vector3(0, 2.2f, -.1f), Vector3.one, M("Machine", 0, 0, 0)).transform);
            v.needles = Many(4, i => Block(hop[i], "Gauge needle", new Vector3(0, 1.3f, .16f), new Vector3(.02f, .12f, .01f), v.lampOff).transform);
            v.hopperLamps = Many(4, i => Dot(hop[i], "FULL lamp", new Vector3(0, 1.5f, .1f), v.lampOff));
            v.rumbles = Many(4, i =>
            {
                var loop = hop[i].gameObject.AddComponent<SynthLoop>();
                // The rumble loops are made silent; nothing here starts them.
                loop.playing = false;
                return loop;
            });
            // Four pipe lanes across the ceiling, and the crossings that join neighbouring lanes.
            v.lanes = Many(4, i => Node(room, "Pipe lane " + (i + 1), new Vector3(0, 5, 7 + 4 * i)));
            // The lanes hang at y 5 and z 7, 11, 15 and 19.
            v.straights = Many(4, i => Block(v.lanes[i], "Straight pipe", Vector3.zero, new Vector3(18.8f, .15f, .15f), M("Pipe", .5f, .5f, .55f)).gameObject);
            // Each crossing sits 0.3 lower and is 4 long, centred at z 9, 13 or 17, so it spans
            // exactly from one lane to the next. For example, 9 ± 2 joins lanes 1 and 2.
            v.crossings = Many(3, i => Block(room, "Crossing pipe " + (i + 1) + "&" + (i + 2), new Vector3(0, 4.7f, 9 + 4 * i), new Vector3(.15f, .15f, 4), M("Pipe", 0, 0, 0)).gameObject);
            v.wheels = Many(4, i => Block(v.valves[i].transform, "Valve wheel", new Vector3(0, 1.35f, .2f), new Vector3(.3f, .3f, .05f), M("Pipe", 0, 0, 0)).transform);
            v.valveLamps = Many(4, i => Dot(v.valves[i].transform, "Valve lamp", new Vector3(0, 1.55f, .1f), v.lampOff));
            v.bursts = Many(4, i => Burst(v.valves[i].transform, "Blowback", new Vector3(0, 1.4f, .3f)));
            v.readyLamp = Dot(stuffer.transform, "Ready lamp", new Vector3(0, 1.5f, .1f), v.lampOff);
            return p;
        }

        static RoomPuzzle Packaging()
        {
            // Packaging: the three diverter levers are switches 0-2 on the west wall at z 9, 13
            // and 17, and SEND is switch 3.
            var p = Puzzle<PackagingPuzzle>();
            var v = p.gameObject.AddComponent<PackagingPuzzleView>();
            Clue("Dock rota", StartSlot, 180);
            var levers = Many(3, i => West("Diverter lever " + (i + 1), 9 + 4 * i).transform);
            var send = Sw(null, "SEND", new Vector3(0, 0, 20), 180).transform;
            v.leverPanels = Many(3, i => Text(levers[i], "Lever panel", new Vector3(0, 1.35f, .17f), "", .05f));
            v.leverArms = Many(3, i => Block(levers[i], "Lever arm", new Vector3(0, 1.3f, .2f), new Vector3(.06f, .4f, .06f), M("Pipe", .5f, .5f, .55f)).transform);
            // The gates sit where the belt splits: in the middle, then west (A/B) and east (C/D).
            var gates = new[] { new Vector3(0, 3.3f, 14), new Vector3(-9.5f, 3.3f, 14), new Vector3(9.5f, 3.3f, 14) };
            v.paddles = Many(3, i => Block(room, "Diverter gate", gates[i], new Vector3(.05f, .3f, 1), M("Pipe", 0, 0, 0)).transform);
            v.gateSigns = Many(3, i => Text(room, "Gate sign", gates[i] + Vector3.up * .6f, "", .08f));
            v.screen = Text(send, "Screen", new Vector3(0, 2.3f, .2f), "", .04f);
            v.beeper = Source(send, "Speaker", Vector3.up * 2);
            var belt = Node(room, "Belt", Vector3.zero);
            // The cartons and the order box are all built at the belt's origin; nothing here
            // places them along it.
            v.cartons = Many(5, i => Block(belt, "Carton", Vector3.zero, new Vector3(.4f, .3f, .4f), M("Crate", .45f, .33f, .2f)).transform);
            v.orderBox = Block(belt, "Order box", Vector3.zero, new Vector3(.5f, .4f, .5f), M("Crate", 0, 0, 0)).transform;
            (v.lampOff, v.lampRed, v.lampGreen) = (Off, Red, Green);
            // The dock lamps are built in PackagingPuzzle.Docks order: west far, west near, east
            // far, east near. That array needs four entries in this order.
            var docks = new[] { new Vector3(-9.8f, 3, 22), new Vector3(-9.8f, 3, 6), new Vector3(9.8f, 3, 22), new Vector3(9.8f, 3, 6) };
            v.dockLamps = Many(4, i => Dot(room, "Dock " + PackagingPuzzle.Docks[i] + " lamp", docks[i], v.lampOff, .25f));
            return p;
        }

        static RoomPuzzle Shipping()
        {
            // Shipping: the parcels take switches first, then the six pallets, then the trailer.
            // With 24 parcels, that makes 24-29 the pallets and 30 the trailer.
            var p = Puzzle<ShippingPuzzle>();
            var v = p.gameObject.AddComponent<ShippingPuzzleView>();
            Clue("Manifest", StartSlot, 180);
            // One material array serves as the group, chip and held colours, so all three fields
            // refer to the same array.
            v.groupColours = v.chipColours = v.heldColours = Many(6, g => M("Group " + ShippingPuzzle.Colours[g], ShippingPuzzle.Albedo[g].r, ShippingPuzzle.Albedo[g].g, ShippingPuzzle.Albedo[g].b));
            var board = Node(room, "Dispatch board", new Vector3(1.5f, 0, 5.5f), 180);
            Block(board, "Board", new Vector3(0, 1.8f, -.04f), new Vector3(1.6f, 1, .06f), M("Board", .25f, .2f, .15f), true);
            // The three board lines step down 0.25 from y 2.05. Each has a swatch at its left and
            // a strike laid over it.
            v.boardLines = Many(3, i => Text(board, "Board line", new Vector3(.1f, 2.05f - .25f * i, .02f), "", .04f));
            v.boardSwatches = Many(3, i => Dot(board, "Swatch", new Vector3(-.6f, 2.05f - .25f * i, .02f), v.groupColours[0], .15f));
            v.strikes = Many(3, i => Block(board, "Strike", new Vector3(.1f, 2.05f - .25f * i, .03f), new Vector3(1.1f, .03f, .01f), M("Ink", .1f, .1f, .12f)));

            // Pallets along the side walls, four parcels each; the parcels take switches 0-23 first.
            var pallets = Many(6, g =>
            {
                // Pallets G1-G3 line the west wall at z 7, 13 and 19 facing east, and G4-G6 mirror
                // them on the east wall.
                var t = Node(room, "Pallet G" + (g + 1), g < 3 ? new Vector3(-9, 0, 7 + 6 * g) : new Vector3(9, 0, 7 + 6 * (g - 3)), g < 3 ? 90 : -90);
                t.gameObject.layer = FactoryWorld.SolidLayer;
                // The collider sits on the pallet itself, on the solid layer. The boards block
                // below gets none.
                var box = t.gameObject.AddComponent<BoxCollider>();
                (box.center, box.size) = (new Vector3(0, .075f, 0), new Vector3(4.8f, .15f, .9f));
                Block(t, "Pallet boards", box.center, box.size, M("Crate", 0, 0, 0));
                return t;
            });
            var parcels = Many(ShippingPuzzle.Parcels, i =>
                Sw(pallets[ShippingPuzzle.Group(i)], "Parcel " + ShippingPuzzle.Name(i), new Vector3(-1.8f + 1.2f * (i % 4), 0, 0), 0, Vector3.one * .5f, .4f).transform);
            v.parcels = Array.ConvertAll(parcels, t => t.gameObject);
            var faces = new[] { new Vector3(0, .4f, .26f), new Vector3(0, .66f, 0), new Vector3(.26f, .4f, 0) };
            // There are 72 labels because each of the 24 parcels gets three faces. i / 3 is the
            // parcel and i % 3 the face: front, top, then side. The number sits 0.08 above its
            // stripe.
            v.labelNumbers = Many(72, i => Text(parcels[i / 3], "Label", faces[i % 3] + Vector3.up * .08f, ShippingPuzzle.Labels[i / 3].ToString("00"), .03f));
            v.labelStripes = Many(72, i => Block(parcels[i / 3], "Stripe", faces[i % 3], new Vector3(.3f, .04f, .01f), v.groupColours[ShippingPuzzle.Group(i / 3)]));
            foreach (var t in pallets)
            {
                // Pallets are set up by hand rather than through Sw because their objects already
                // exist. They still take the next switch index in the same way.
                var it = t.gameObject.AddComponent<Interactable>();
                (it.kind, it.index) = (InteractKind.Puzzle, switches.Count);
                switches.Add(it);
            }
            var trailer = Sw(null, "Trailer 7", new Vector3(5, 0, 21.5f), 180, new Vector3(2.5f, 2, 2), 1).transform;
            v.tally = Text(trailer, "Tally", new Vector3(0, 1.3f, 1.05f), "", .05f);
            (v.lampAmber, v.lampGreen, v.lampRed) = (Amber, Green, Red);
            v.dockLamp = Dot(trailer, "Dock lamp", new Vector3(1.4f, 2.2f, 1.05f), v.lampAmber, .15f);
            v.loaded = Many(3, i => Block(trailer, "Loaded parcel", new Vector3(-.6f + .6f * i, 2.25f, 0), Vector3.one * .5f, M("Crate", 0, 0, 0)).gameObject);

            // What the Human carries: one for the camera, one for the worker's hands.
            Transform Held(string name, out TextMesh label, out Renderer stripe)
            {
                var t = Node(room, name, Vector3.zero);
                Block(t, "Parcel", Vector3.zero, Vector3.one * .3f, M("Crate", 0, 0, 0));
                label = Text(t, "Label", new Vector3(0, 0, -.16f), "", .02f, 0);
                stripe = Block(t, "Stripe", new Vector3(0, .1f, -.16f), new Vector3(.3f, .04f, .01f), v.groupColours[0]);
                return t;
            }
            v.carriedFirstPerson = Held("Held parcel (view)", out v.carriedLabelFirst, out v.carriedStripeFirst);
            v.carriedThirdPerson = Held("Held parcel (hands)", out v.carriedLabelThird, out v.carriedStripeThird);
            return p;
        }

        static RoomPuzzle Admin()
        {
            // Admin: the start notice takes index -1, so the fifteen notes fill clues 0-14.
            var p = Puzzle<AdminPuzzle>();
            var v = p.gameObject.AddComponent<AdminPuzzleView>();
            Clue("Door code notice", StartSlot, 180, true);
            // The keypad by the exit: 1-9 in rows, then CLR 0 DEL; switch n is key n, then CLR (10) and DEL (11).
            var pad = Node(room, "Keypad", new Vector3(3.5f, 0, Depth - .15f), 180);
            Block(pad, "Keypad panel", new Vector3(0, 1.3f, -.04f), new Vector3(1, 1.3f, .04f), M("Machine", 0, 0, 0), true);
            for (int k = 0; k < 12; k++)
            {
                // The slot is the key's place on a 3-wide grid read top to bottom. Keys 1-9 take
                // slots 0-8, CLR takes 9, 0 takes 10 and DEL 11. For example, key 0 gets slot 10:
                // column 1 gives x 0, row 3 gives height 1.75 - 0.9 = 0.85.
                int slot = k == 0 ? 10 : k == 10 ? 9 : k == 11 ? 11 : k - 1;
                Sw(pad, k < 10 ? "Key " + k : k == 10 ? "CLR" : "DEL", new Vector3((slot % 3 - 1) * .3f, 0, .01f), 0, new Vector3(.22f, .22f, .05f), 1.75f - slot / 3 * .3f);
            }
            v.display = Text(pad, "Display", new Vector3(0, 2.1f, .05f), "", .05f);
            (v.yellowNote, v.whiteMemo) = (M("Yellow note", 1, .85f, .1f), M("White memo", .93f, .91f, .84f));
            // Fifteen notes in zones of 4, 4, 4 and 3: the first two zones on the west wall, the rest east.
            var notes = Many(15, n =>
            {
                // spot is the note's place within its zone, 0-3 when zones start at multiples of
                // 4. Even zones start at z 5 and odd ones at z 13, stepping by 2. For example, n =
                // 5 gives zone 1, spot 1, z 15 on the west wall.
                int zone = AdminPuzzle.Zone(n), spot = n - 4 * zone;
                var at = new Vector3(zone < 2 ? -9.8f : 9.8f, 0, (zone % 2 == 0 ? 5 : 13) + 2 * spot);
                return Clue("Note " + (n + 1), at, zone < 2 ? 90 : -90, false, 1.2f, .25f);
            });
            // Cubicle partitions between the west notes' pairs, so a note can't be read from next door.
            foreach (float z in new[] { 6f, 10, 14, 18 })
                Wall(room, "Cubicle partition", new Vector3(-9.5f, 1, z), new Vector3(1, 2, .1f));
            v.notes = Array.ConvertAll(notes, r => r.hitArea.GetComponent<Renderer>());
            v.codePoses = Array.ConvertAll(notes, r => new Pose(r.transform.position, r.transform.rotation));
            // The memo poses sit 0.1 above the note poses, with the same rotation.
            v.memoPoses = Array.ConvertAll(notes, r => new Pose(r.transform.position + Vector3.up * .1f, r.transform.rotation));
            return p;
        }

        static RoomPuzzle Design()
        {
            // Design: each table's switch is made inside the rockers builder, in table order, so
            // table i is switch i.
            var p = Puzzle<DesignPuzzle>();
            var v = p.gameObject.AddComponent<DesignPuzzleView>();
            Clue("Studio rules", StartSlot, 180);
            (v.lightboxLit, v.globeLit, v.bulbLit) = (M("Lightbox lit", 1, .95f, .8f), Amber, Amber);
            (v.lightboxDark, v.globeDark, v.bulbDark) = (Off, Off, Off);
            // A 3x3 of drafting tables: row 0 to the south, column 0 to the west; each switch faces south.
            var tables = Many(9, i => Node(room, "Table " + (i + 1), new Vector3(-5 + 5 * (i % 3), 0, 8 + 5 * (i / 3))));
            // There are 81 mini bulbs, nine per table. Table i's bulb t lands at i * 9 + t; for
            // example, table 4's bulb 7 is index 43.
            v.miniGrids = new Renderer[81];
            v.rockers = Many(9, i =>
            {
                Block(tables[i], "DraftingTable", new Vector3(0, .45f, 0), new Vector3(1.6f, .9f, 1), M("Wood", .45f, .35f, .25f), true);
                Node(tables[i], "BearSurface", new Vector3(0, .9f, 0));
                // The switch stands 1 south of its table and faces south.
                var sw = Sw(tables[i], "Table " + (i + 1) + " switch", new Vector3(0, 0, -1), 180, new Vector3(.4f, 1, .2f), .5f).transform;
                var mimic = Node(sw, "Mimic", new Vector3(0, .8f, .11f));
                // Mini bulb t sits in column t % 3 and row t / 3, with rows rising, 0.08 apart.
                for (int t = 0; t < 9; t++) v.miniGrids[i * 9 + t] = Dot(mimic, "Mini bulb", new Vector3((t % 3 - 1) * .08f, (t / 3 - 1) * .08f, 0), v.bulbDark, .05f);
                return Block(sw, "Rocker", new Vector3(0, 1.05f, .12f), new Vector3(.1f, .15f, .05f), v.bulbDark).transform;
            });
            v.lightboxes = Many(9, i => Block(tables[i], "Lightbox", new Vector3(0, .92f, 0), new Vector3(1.2f, .04f, .7f), v.lightboxDark));
            v.globes = Many(9, i => Dot(tables[i], "Globe", new Vector3(0, 2.2f, 0), v.globeDark, .25f));
            v.tableLights = Many(9, i => Glow(tables[i], "Table light", new Vector3(0, 2, 0), new Color(1, .85f, .6f), 3, 4));
            var fuse = Node(room, "Fuse board", new Vector3(-9.8f, 0, 13), 90);
            // The fuse board on the west wall and the mimic beside the exit use the same layout as
            // the tables: row i / 3 rises 0.2. On the exit mimic, columns step west from x -3.
            v.boardMimic = Many(9, i => Dot(fuse, "Fuse bulb", new Vector3((i % 3 - 1) * .2f, 1.4f + (i / 3) * .2f, 0), v.bulbDark));
            v.exitMimic = Many(9, i => Dot(room, "Exit bulb", new Vector3(-3 - (i % 3) * .2f, 2.2f + (i / 3) * .2f, Depth - .05f), v.bulbDark));
            return p;
        }

        static RoomPuzzle QA()
        {
            // QA: C# runs array initialisers left to right, so STRETCH, X-RAY, DROP and the
            // console are switches 0-3.
            var p = Puzzle<QAPuzzle>();
            var v = p.gameObject.AddComponent<QAPuzzleView>();
            Clue("Test instructions", StartSlot, 180, true);
            var st = new[] { West("STRETCH station", 6), East("X-RAY station", 6), Sw(null, "DROP station", new Vector3(-5, 0, 23.4f), 180), Sw(null, "Test console", new Vector3(0, 0, 10), 180) };
            // The crusher is crossed west to east (or back), east of every walk between the stations,
            // the console and the exit: walking is straight there, so nothing else must lead across it.
            var crusher = Node(room, "Crusher", new Vector3(7, 0, 16), 90).gameObject.AddComponent<RoomHazard>();
            crusher.size = new Vector3(.5f, 2.2f, .6f);
            // The crusher is a hazard, not a switch, so it takes no switch index.
            p.hazards = new[] { crusher };
            var c = crusher.transform;
            v.crusher = crusher;
            v.platen = Block(c, "Platen", new Vector3(0, 3.27f, 0), new Vector3(.5f, .3f, .6f), M("Machine", 0, 0, 0)).transform;
            (v.lightGreen, v.lightRed, v.lightOff, v.beaconAmber, v.beaconRed, v.beaconOff) = (Green, Red, Off, Amber, Red, Off);
            (v.buttonLit, v.buttonDark) = (M("Button lit", 1, .8f, .3f), M("Button dark", .2f, .2f, .2f));
            v.signals = new[] { Dot(c, "Signal", new Vector3(-1.2f, 2.6f, -.4f), v.lightOff), Dot(c, "Signal", new Vector3(1.2f, 2.6f, -.4f), v.lightOff) };
            v.sparks = Burst(c, "Crusher sparks", new Vector3(0, .4f, 0));
            v.crusherSound = Source(c, "Crusher sound", Vector3.up * 2);
            v.tickSound = Source(st[3].transform, "Timer tick", Vector3.up);
            // Index 3 is the CRUSH test: its beacon, lamp bar and repeater hang on the crusher.
            var at = new[] { st[0].transform, st[1].transform, st[2].transform, c };
            // The crusher's fittings hang at 3.1 and the stations' at 1.5. For a station, the PASS
            // button sits at 1.25 and the beacon dome at 1.8.
            float Up(int i) => i == 3 ? 3.1f : 1.5f;
            v.beaconDomes = Many(4, i => Dot(at[i], "Beacon", new Vector3(0, Up(i) + .3f, 0), v.beaconOff, .2f));
            // The beacon lights take their colour from the amber beacon material.
            v.beaconLights = Many(4, i => Glow(at[i], "Beacon light", new Vector3(0, Up(i) + .5f, 0), v.beaconAmber.color, 2, 5));
            // On the crusher, the lamp bar is 2 wide and sits on the -z side with its repeater.
            // The stations' buttons sit on their +z face.
            v.passButtons = Many(4, i => Block(at[i], i == 3 ? "Lamp bar" : "PASS button", new Vector3(0, Up(i) - .25f, i == 3 ? -.5f : .16f), i == 3 ? new Vector3(2, .1f, .1f) : new Vector3(.2f, .2f, .04f), v.buttonDark));
            v.repeaters = Many(4, i => Text(at[i], "Repeater", new Vector3(0, Up(i) + .05f, i == 3 ? -.5f : .17f), "--", .04f));
            v.screen = Text(st[3].transform, "Screen", new Vector3(0, 1.6f, .16f), "", .03f);
            return p;
        }

        static RoomPuzzle FrameTest()
        {
            // FrameTest: one switch, index 0, and only a start notice, so the readables array is
            // empty.
            var p = Puzzle<FrameTestPuzzle>();
            Clue("Test notice", StartSlot, 180, true);
            Sw(null, "Test switch", new Vector3(-3, 0, 12), 90);
            return p;
        }
    }
}

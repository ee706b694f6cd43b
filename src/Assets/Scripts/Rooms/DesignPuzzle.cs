/*
 * Runs a 3x3 lights-out puzzle whose state is a 9-bit mask in roomBits, where bit i is table i and
 * table 0 is drawn at the bottom left of the page. Static functions hold the rules. Toggle XORs
 * one press's cross-shaped mask, Apply and Solution work with whole press sets, and Start
 * scrambles the lit grid from the seed. Setup writes Start into roomBits, Use toggles and checks
 * for all lit, and the bot asks Solution what remains to press. DesignPuzzleView polls the state
 * every LateUpdate to fade lights and repaint lightboxes, globes, mimics and each switch's
 * mini-grid, and RoomChecks runs the D-series smoke checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// The Design Studio is solved ONLY when all nine drafting tables are lit, and they are lit by
    /// one another: a switch flips its own table and those north, south, east and west of it
    /// (3 / 4 / 5 tables). Every start is the lit studio after 3-5 presses, with 3-6 tables lit,
    /// and there is exactly one set of presses that finishes it, shown to nobody.
    /// </summary>
    public sealed class DesignPuzzle : RoomPuzzle
    {
        public const int Tables = 9;          // a 3x3
        /// <summary>
        /// Equals 511, nine set bits, which is the solved state.
        /// </summary>
        public const int AllLit = (1 << Tables) - 1;
        private const int Salt = 0xD51;

        public override string LockedHint => "LIGHT THE WHOLE STUDIO";

        /// <summary>
        /// roomBits comes straight from Start, so the same seed always opens on the same grid.
        /// </summary>
        public override void Setup(MatchSnapshot s) { s.roomBits = Start(s.roomSeed); }

        public override string Prompt(int index, MatchSnapshot s)
        { return string.Format("TAP E — TABLE {0} SWITCH  ({1})", index + 1, Lit(s, index) ? "LIT" : "DARK"); }

        public override void Use(MatchManager m, int index)
        {
            var s = m.State;
            s.roomBits = Toggle(s.roomBits, index);
            // The room is solved only on exact equality with AllLit; every other tap raises event
            // 5 instead.
            if (s.roomBits == AllLit) { s.roomSolved = true; Event(s, 2); return; }
            Event(s, 5);
        }

        public override bool ExitBulbs { get { return false; } }
        public override string ClickSound { get { return "relay"; } }

        public override string WorldText(Readable r, MatchSnapshot s)
        { return "Light all nine tables to\nunlock the exit.\n\nEach switch flips its own table\nAND the ones N, S, E and W of it."; }

        public override void DrawRead(Rect page, Readable r, MatchSnapshot s)
        {
            Write(page, "LIGHT ALL 9 TABLES",
                "Light all nine drafting tables to unlock the exit.\n\n"
                + "Each switch flips its own table AND the tables directly north, south, east and west of it.");
            // Cells are 7.5% of the page height and spaced 1.1 cells apart, so the grid spans 3.2
            // cells. Starting 1.6 cells left of centre centres it, and its bottom edge sits 0.9
            // cells above yMax.
            float cell = page.height * 0.075f;
            var o = new Vector2(page.center.x - cell * 1.6f, page.yMax - cell * 4.1f);
            for (int i = 0; i < Tables; i++)
            {
                int row = i / 3, col = i % 3;
                GUI.color = Lit(s, i) ? new Color(1f, .85f, .4f) : new Color(.15f, .13f, .12f);
                // (2 - row) puts row 0 at the bottom because GUI y grows downward, so tables 0-2
                // form the lowest row.
                GUI.DrawTexture(new Rect(o.x + col * cell * 1.1f, o.y + (2 - row) * cell * 1.1f, cell, cell), Texture2D.whiteTexture);
            }
            // Restores the tint so later GUI drawing isn't coloured.
            GUI.color = Color.white;
        }

        public override BotGoal NextBotGoal(MatchManager m, BotMemory memory)
        {
            if (!memory.read.Contains(readables[0])) return BotGoal.Read(readables[0]);
            var s = m.State;
            // Recomputed on every call. Because presses combine by XOR, once one solution switch
            // is pressed, the remaining ones form the new state's solution.
            int solution = Solution(s.roomBits);
            Interactable go = null; float d = float.MaxValue;
            for (int i = 0; i < Tables; i++)
            {
                // Only switches in the press set are candidates, and the nearest to s.human is
                // chosen by squared distance.
                if ((solution & (1 << i)) == 0) continue;
                float v = (switches[i].transform.position - s.human.position).sqrMagnitude;
                if (v < d) { d = v; go = switches[i]; }
            }
            return go ? BotGoal.Use(go) : default(BotGoal);
        }

        public override string Describe(int seed)
        { return Convert.ToString(Start(seed), 2).PadLeft(Tables, '0'); }

        public override void RoomChecks(MatchManager m)
        {
            // Counts the tables one press flips by counting the 1s of its mask applied to an
            // all-dark grid.
            int Flipped(int pressed) { return Convert.ToString(Toggle(0, pressed), 2).Replace("0", "").Length; }

            bool neverFull = true;
            // Seeds are spread by multiplying, and none may start with all nine tables lit.
            for (int seed = 1; seed <= 200; seed++) neverFull &= Start(seed * 7907) != AllLit;
            GameplaySmoke.Check(neverFull, "D1 the studio never starts fully lit (200 seeds)");

            GameplaySmoke.Check(Flipped(0) == 3 && Flipped(2) == 3 && Flipped(6) == 3 && Flipped(8) == 3
                && Flipped(1) == 4 && Flipped(3) == 4 && Flipped(5) == 4 && Flipped(7) == 4 && Flipped(4) == 5,
                "D2 a switch flips 3 tables at a corner, 4 at an edge, 5 in the centre");

            bool unique = true;
            for (int seed = 1; seed <= 50; seed++)
            {
                int start = Start(seed * 331);
                int found = 0, answer = -1;
                // Brute-forces all 512 press sets. Exactly one must light the studio, and it must
                // use 3-5 presses.
                for (int presses = 0; presses < 1 << Tables; presses++)
                    if (Apply(presses, start) == AllLit) { found++; answer = presses; }
                int count = Convert.ToString(answer, 2).Replace("0", "").Length;
                unique &= found == 1 && count >= 3 && count <= 5;
            }
            GameplaySmoke.Check(unique, "D3 exactly one solution, of 3-5 presses, for 50 seeds");

            m.StartMatch(); GameplaySmoke.Advance(m, 1.6f);
            int solution = Solution(m.State.roomBits);
            for (int i = 0; i < Tables; i++)
                if ((solution & (1 << i)) != 0) GameplaySmoke.Tap(m, switches[i]);
            GameplaySmoke.Check(m.State.roomSolved && m.State.roomBits == AllLit, "D4 tapping the solution's switches lights the studio and solves the room");

            m.StartMatch(); GameplaySmoke.Advance(m, 1.6f);
            // The centre switch flips five tables, which exercises the most mimic bulbs.
            GameplaySmoke.Tap(m, switches[4]);
            var view = FindFirstObjectByType<DesignPuzzleView>();
            // Called directly so the materials update without waiting for a frame.
            view.LateUpdate();
            bool mimics = true;
            for (int i = 0; i < Tables; i++)
                mimics &= (view.exitMimic[i].sharedMaterial == view.bulbLit) == Lit(m.State, i)
                       && (view.boardMimic[i].sharedMaterial == view.bulbLit) == Lit(m.State, i);
            GameplaySmoke.Check(mimics, "D5 the exit and fuse-board mimics show roomBits");

            bool inRange = true;
            for (int seed = 1; seed <= 200; seed++)
            {
                int start = Start(seed * 7907);
                int lit = Count(start);
                inRange &= lit >= 3 && lit <= 6 && start != AllLit;
            }
            GameplaySmoke.Check(inRange, "D6 every start has 3-6 tables lit and isn't solved (200 seeds)");

            m.StartMatch(); GameplaySmoke.Advance(m, 1.6f);
            bool grids = true;
            for (int i = 0; i < Tables; i++)
            {
                // Presses accumulate, so after the nine taps every switch has been pressed once.
                GameplaySmoke.Tap(m, switches[i]);
                view.LateUpdate();
                for (int sw = 0; sw < Tables; sw++)
                    for (int t = 0; t < Tables; t++)
                        grids &= (view.miniGrids[sw * Tables + t].sharedMaterial == view.bulbLit) == Lit(m.State, t);
            }
            GameplaySmoke.Check(grids, "D7 after each of 9 single presses every switch's mini-grid shows roomBits");

            bool spaced = true, clearOfGrids = true;
            float worstOverlap = 0f, worstHeight = 0f;
            foreach (var sw in switches)
            {
                var table = sw.transform.parent;
                Transform surface = null;
                // If several children are named BearSurface, the last one found is used.
                foreach (var child in table.GetComponentsInChildren<Transform>())
                    if (child.name == "BearSurface") surface = child;

                var bears = new List<Bounds>();
                foreach (var bear in table.GetComponentsInChildren<TeddyVisual>())
                {
                    var rend = bear.baked.GetComponent<Renderer>();
                    bears.Add(rend.bounds);
                    if (surface)
                    {
                        float lowest = float.MaxValue;
                        foreach (var v in bear.baked.sharedMesh.vertices)
                            lowest = Mathf.Min(lowest, surface.InverseTransformPoint(rend.transform.TransformPoint(v)).y);
                        // Scaled by lossyScale.y to turn local height into metres. Sinking and
                        // floating both count toward worstHeight.
                        worstHeight = Mathf.Max(worstHeight, Mathf.Abs(lowest * surface.lossyScale.y));
                    }
                }
                foreach (var a in bears)
                    foreach (var b in bears)
                        if (b != a)
                            spaced &= Vector2.Distance(new Vector2(a.center.x, a.center.z), new Vector2(b.center.x, b.center.z)) >= 0.4f;

                // Starts as the first Mimic renderer's bounds and grows to cover the rest. With no
                // Mimic renderers it stays a point at the switch, and Expand(0.2) then adds 0.1 m
                // on each side.
                var grid = new Bounds(sw.transform.position, Vector3.zero);
                bool any = false;
                foreach (var child in sw.GetComponentsInChildren<Transform>())
                {
                    if (child.name != "Mimic") continue;
                    foreach (var rr in child.GetComponentsInChildren<Renderer>())
                    {
                        if (!any) grid = rr.bounds; else grid.Encapsulate(rr.bounds);
                        any = true;
                    }
                }
                grid.Expand(0.2f);
                foreach (var b in bears) clearOfGrids &= !b.Intersects(grid);

                var box = sw.GetComponentInChildren<BoxCollider>();
                var meshes = new List<MeshCollider>();
                Transform desk = null;
                // Only direct children are scanned, and the last one whose name starts with
                // DraftingTable becomes the desk.
                foreach (Transform child in table)
                    if (child.name.StartsWith("DraftingTable")) desk = child;
                if (desk)
                {
                    foreach (var f in desk.GetComponentsInChildren<MeshFilter>())
                    {
                        // Filters without a mesh, and the Lightbox, are left out of the overlap
                        // test.
                        if (!f.sharedMesh || f.name == "Lightbox") continue;
                        // Temporary colliders are built from the desk's meshes because
                        // ComputePenetration needs a collider on both sides.
                        var added = f.gameObject.AddComponent<MeshCollider>();
                        added.sharedMesh = f.sharedMesh;
                        meshes.Add(added);
                    }
                }
                // Pushes the new colliders and current transforms to physics before the
                // penetration queries run.
                Physics.SyncTransforms();
                foreach (var mc in meshes)
                    if (Physics.ComputePenetration(box, box.transform.position, box.transform.rotation,
                            mc, mc.transform.position, mc.transform.rotation, out _, out float depth))
                        worstOverlap = Mathf.Max(worstOverlap, depth);
                // Removes the temporary colliders at once so the scene is left as it was.
                foreach (var mc in meshes) DestroyImmediate(mc);
            }
            GameplaySmoke.Check(worstHeight <= 0.05f && spaced,
                string.Format("D9 table bears sit on the tilted BearSurface (worst {0:0.000} m, within 0.05 m) and at least 0.4 m apart", worstHeight));
            GameplaySmoke.Check(clearOfGrids, "D10 no table bear is in front of a switch mini-grid");
            GameplaySmoke.Check(worstOverlap <= 0.01f,
                string.Format("D11 no switch collider overlaps its table's mesh (worst {0:0.000} m)", worstOverlap));
        }

        // ------------------------------------------------------------------
        // The puzzle as plain functions (bit i of every int = table i).
        // ------------------------------------------------------------------

        /// <summary>Table i plus its N/S/E/W neighbours on the 3x3.</summary>
        public static int Toggle(int bits, int i)
        {
            // Neighbours are i±3 across rows and i±1 across columns. The row and column tests stop
            // edges from wrapping, so table 3 does not flip table 2. For example, i = 4 gives flip
            // 16+2+128+8+32 = 186, and i = 0 gives 1+8+2 = 11.
            int row = i / 3, col = i % 3;
            int flip = 1 << i;
            if (row > 0) flip |= 1 << (i - 3);
            if (row < 2) flip |= 1 << (i + 3);
            if (col > 0) flip |= 1 << (i - 1);
            if (col < 2) flip |= 1 << (i + 1);
            // XOR makes a second press of the same switch undo the first.
            return bits ^ flip;
        }

        public static int Apply(int presses, int bits)
        {
            // Because toggles are XOR, order is irrelevant, and a press set is fully described by
            // a 9-bit mask.
            for (int i = 0; i < Tables; i++) if ((presses & (1 << i)) != 0) bits = Toggle(bits, i);
            return bits;
        }

        /// <summary>The presses that lights the studio from here (there is exactly one).</summary>
        public static int Solution(int bits)
        {
            // Tries all 512 masks in ascending order and returns the first that lights everything,
            // or -1 if none does.
            for (int presses = 0; presses < 1 << Tables; presses++)
                if (Apply(presses, bits) == AllLit) return presses;
            return -1;
        }

        public static int Start(int seed)
        {
            var rng = new SeedRng(seed ^ Salt);
            int bits = AllLit;
            // Makes up to 20 tries. The last try's grid is returned even if its lit count is out
            // of range.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Uses 3 to 5 presses when Range(3) yields 0-2. Taking them from a permutation
                // means each table is pressed at most once if its entries are distinct. Pressing
                // the same set again restores AllLit, which is the solution D3 checks for.
                int presses = 3 + rng.Range(3);
                var order = rng.Permutation(Tables);
                // Each attempt restarts from the fully lit grid.
                bits = AllLit;
                for (int i = 0; i < presses; i++) bits = Toggle(bits, order[i]);
                int lit = Count(bits);
                if (lit >= 3 && lit <= 6) break;
            }
            return bits;
        }

        public static int Count(int bits)
        {
            int n = 0;
            // Counts set bits among the low nine only, so 23 gives 4.
            for (int i = 0; i < Tables; i++) n += (bits >> i) & 1;
            return n;
        }

        /// <summary>
        /// Reads table's bit of roomBits.
        /// </summary>
        public static bool Lit(MatchSnapshot s, int table) { return ((s.roomBits >> table) & 1) != 0; }
    }

    /// <summary>
    /// Mirrors the design room's roomBits every LateUpdate. Table lights fade in and out, while
    /// lightboxes, globes, fuse-board and exit mimics, every switch's mini-grid and the rockers
    /// switch at once.
    /// </summary>
    public sealed class DesignPuzzleView : MonoBehaviour
    {
        public Renderer[] lightboxes;
        public Renderer[] globes;
        public Renderer[] boardMimic;
        public Renderer[] exitMimic;
        /// <summary>
        /// The bulb for table t in switch s's grid is at s * 9 + t, and each of the nine grids
        /// shows the whole studio.
        /// </summary>
        [Tooltip("Nine bulbs per switch, switch-major: miniGrids[switch * 9 + table].")]
        public Renderer[] miniGrids;
        public Light[] tableLights;
        public Transform[] rockers;
        public Material lightboxLit;
        public Material lightboxDark;
        public Material globeLit;
        public Material globeDark;
        public Material bulbLit;
        public Material bulbDark;

        /// <summary>
        /// Brightness from 0 to 1 for each table, which drives its light.
        /// </summary>
        private float[] level;
        /// <summary>
        /// Full light brightness. Start replaces the default 3 with the first light's set
        /// intensity.
        /// </summary>
        private float lightIntensity = 3f;
        void Start() { if (tableLights.Length > 0) lightIntensity = tableLights[0].intensity; }

        public void LateUpdate()
        {
            var s = MatchManager.Instance.State;
            // Allocated lazily because RoomChecks can call LateUpdate directly.
            if (level == null) level = new float[DesignPuzzle.Tables];
            for (int i = 0; i < DesignPuzzle.Tables; i++)
            {
                bool lit = DesignPuzzle.Lit(s, i);
                // The rate is 1/0.15 per second, so a full fade takes 0.15 s.
                level[i] = Mathf.MoveTowards(level[i], lit ? 1f : 0f, Time.deltaTime / 0.15f);
                tableLights[i].intensity = lightIntensity * level[i];
                // A light is disabled once it is fully dark.
                tableLights[i].enabled = level[i] > 0f;
                Set(lightboxes[i], lit ? lightboxLit : lightboxDark);
                Set(globes[i], lit ? globeLit : globeDark);
                var bulb = lit ? bulbLit : bulbDark;
                Set(boardMimic[i], bulb);
                Set(exitMimic[i], bulb);
                // Writes table i's bulb into every switch's grid.
                for (int j = 0; j < DesignPuzzle.Tables; j++) Set(miniGrids[j * DesignPuzzle.Tables + i], bulb);
                // Rockers tilt -18 degrees about x when lit and +18 degrees when dark.
                rockers[i].localRotation = Quaternion.Euler(lit ? -18f : 18f, 0, 0);
            }
        }

        /// <summary>
        /// Null renderers are skipped, and the material is assigned only when it differs.
        /// </summary>
        private static void Set(Renderer r, Material m)
        { if (r && r.sharedMaterial != m) r.sharedMaterial = m; }
    }
}

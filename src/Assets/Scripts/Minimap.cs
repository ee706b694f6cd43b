/*
 * Bakes a room into a small texture once per room, then on each GUI pass draws it in the top-right
 * corner with live hazards, the exit, a goal marker and the player's arrow. Draw rebakes whenever
 * the match's world differs from the cached one, so `hazards`, `area` and `map` always describe
 * the same room. Bake probes physics per cell to classify wall, floor and empty space, and creates
 * the marker textures and label styles the first time it gets that far. Goal keeps a read memory
 * and a cached bot goal across frames. Each overlay goes through ToPanel, which maps world x/z via
 * `area` into panel pixels.
 */
using UnityEngine;

namespace TeddyGame
{
    // A top-down radar in the corner: the room outline, hazard floor, your own
    // heading, the exit, and the next thing the puzzle wants done.
    public sealed class Minimap
    {
        /// <summary>
        /// Length of the panel's longer side at 720 screen rows; the shorter side shrinks by the
        /// room's aspect ratio.
        /// </summary>
        const float Size = 190f;
        const float Margin = 22f;
        /// <summary>
        /// Upper limit on texture cells along the room's longer side; Bake coarsens the cell size
        /// to stay under it.
        /// </summary>
        const float MaxCells = 400f;

        FactoryWorld world;        // the room the cells were baked from
        RoomHazard[] hazards;      // found once per room, not once per frame
        Texture2D map;
        Texture2D arrow, door, star;   // markers, so the map works without colour
        /// <summary>
        /// Here x holds world x and y holds world z.
        /// </summary>
        Rect area;                 // the room on its own ground, in metres
        GUIStyle letter, legend;

        public void Draw(MatchManager match, ActorState me, Readable reading)
        {
            // A change of world, including to none, triggers one rebake; with no world Bake leaves
            // `map` null and the next line returns.
            if (world != match.world) Bake(match.world);
            if (!map) return;

            var gui = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;        // draw at screen scale
            // Every pixel size scales with screen height against 720 rows: at 1080 rows u is 1.5,
            // so the panel's longer side is 285 pixels.
            float u = Screen.height / 720f;
            float scale = Mathf.Max(area.width, area.height);
            // For a 20 by 10 m area, scale is 20, so w is 190u and h is 95u.
            float w = Size * u * area.width / scale, h = Size * u * area.height / scale;
            var panel = new Rect(Screen.width - Margin * u - w, 34f * u, w, h);

            GUI.color = Frame;
            GUI.DrawTexture(new Rect(panel.x - 2, panel.y - 2, panel.width + 4, panel.height + 4),
                Texture2D.whiteTexture);
            GUI.color = Color.black;
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.DrawTexture(panel, map);

            var snap = match.State;
            foreach (var hazard in hazards)
            {
                var b = hazard.WorldBounds;
                var corner = ToPanel(panel, new Vector3(b.min.x, 0, b.max.z));
                var far = ToPanel(panel, new Vector3(b.max.x, 0, b.min.z));
                // ToPanel flips z, so min-x/max-z is the top-left corner and MinMaxRect gets a
                // positive size. A phase below 2.4 draws the hazard as Safe, otherwise as Danger.
                GUI.color = hazard.Phase(snap.time) < 2.4f ? Safe : Danger;
                GUI.DrawTexture(Rect.MinMaxRect(corner.x, corner.y, far.x, far.y),
                    Texture2D.whiteTexture);
            }

            // Uses `exitRoot` when `roomExit` is unset; with neither, no door is drawn.
            var exit = world.roomExit ? world.roomExit.transform : world.exitRoot;
            if (exit) { GUI.color = ExitColor; Icon(ToPanel(panel, exit.position), door, 13f * u); }
            if (Goal(match, reading, out var mark))
            {
                // Over each 0.8 s the star is at full alpha for 0.55 s and at 0.45 for the
                // remaining 0.25 s.
                float pulse = Mathf.Repeat(Time.time, 0.8f) < 0.55f ? 1f : 0.45f;
                GUI.color = new Color(Mark.r, Mark.g, Mark.b, pulse);
                Icon(ToPanel(panel, mark), star, 16f * u);
            }

            GUI.color = Color.white;
            var at = ToPanel(panel, me.position);
            float r = 16f * u;
            // RotateAroundPivot changes GUI.matrix, so the reset below is needed or the compass
            // letters and legend would turn with the arrow.
            GUIUtility.RotateAroundPivot(me.yaw, at);
            GUI.DrawTexture(new Rect(at.x - r / 2, at.y - r / 2, r, r), arrow);
            GUI.matrix = Matrix4x4.identity;

            letter.fontSize = Mathf.RoundToInt(15f * u);
            float pad = 18f * u;
            GUI.Label(new Rect(panel.center.x - pad / 2, panel.y - pad - 2, pad, pad), "N", letter);
            GUI.Label(new Rect(panel.center.x - pad / 2, panel.yMax + 2, pad, pad), "S", letter);
            GUI.Label(new Rect(panel.x - pad - 2, panel.center.y - pad / 2, pad, pad), "W", letter);
            GUI.Label(new Rect(panel.xMax + 2, panel.center.y - pad / 2, pad, pad), "E", letter);

            // The key under the map: what the markers are, written out. The goal
            // while the room has a puzzle, the exit while there is one.
            legend.fontSize = Mathf.RoundToInt(12f * u);
            float icon = 13f * u;
            // The legend row sits below the S label.
            float row = panel.yMax + pad + 6f;
            // Entries are laid out right to left: GOAL ends at the panel's right edge and EXIT
            // moves 96u further left, so without a puzzle EXIT takes GOAL's place.
            float edge = panel.xMax - 44f * u;
            if (world.puzzle)
            {
                GUI.color = Mark;
                Icon(new Vector2(edge - icon * 0.6f, row + icon / 2), star, icon);
                GUI.color = Color.white;
                GUI.Label(new Rect(edge, row - 2, 44f * u, icon + 4), "GOAL", legend);
                edge -= 96f * u;
            }
            if (exit)
            {
                GUI.color = ExitColor;
                Icon(new Vector2(edge - icon * 0.6f, row + icon / 2), door, icon);
                GUI.color = Color.white;
                GUI.Label(new Rect(edge, row - 2, 44f * u, icon + 4), "EXIT", legend);
            }

            // Restores the caller's matrix, which was replaced for screen-scale drawing.
            GUI.matrix = gui;
        }

        /// <summary>
        /// This memory is separate from any bot's and holds only what was passed in as `reading`,
        /// so the predicted goal follows what this player has read.
        /// </summary>
        readonly BotMemory seen = new();
        int seenRound = -1;    // the memory turns over when the round does

        // Where the puzzle marks the map, or else where the bot's next goal
        // would take you, so the map and the bot point the same way.
        public bool Goal(MatchManager match, Readable reading, out Vector3 at)
        {
            var snap = match.State;
            var puzzle = match.world.puzzle;
            at = default;
            // The memory is not cleared here; it is cleared only when the round or seed changes.
            if (!puzzle || snap.roomSolved) return false;
            // A new round or room seed starts a fresh memory, and setting `goalAt` to -1 forces
            // the goal to be recomputed.
            if (snap.round != seenRound || snap.roomSeed != seenSeed)
            {
                seenRound = snap.round;
                seenSeed = snap.roomSeed;
                seen.read.Clear(); seen.value = 0; seen.timer = 0;
                goalAt = -1;
            }
            // Only when Add reports the reading as new does it invalidate the cached goal.
            if (reading && seen.read.Add(reading)) goalAt = -1;
            // A mark set by the puzzle takes precedence; the bot's next goal is only a fallback.
            if (puzzle.MapMark(snap, out at)) return true;

            // The bot goal is reused until the room's step or bits change or half a second passes.
            if (snap.roomStep != goalStep || snap.roomBits != goalBits || Time.time >= goalAt)
            {
                goalStep = snap.roomStep; goalBits = snap.roomBits;
                goalAt = Time.time + 0.5f;
                var next = puzzle.NextBotGoal(match, seen);
                hasGoal = next.action != BotAction.None;
                // Read points at the readable's centre, Use points at the target's position, and
                // other actions use `next.point`; None leaves `hasGoal` false.
                goal = next.action == BotAction.Read
                    ? next.readable.Center
                    : next.action == BotAction.Use ? next.target.transform.position : next.point;
            }
            at = goal;
            return hasGoal;
        }
        int seenSeed;
        int goalStep, goalBits;
        float goalAt;
        Vector3 goal;
        bool hasGoal;

        void Bake(FactoryWorld w)
        {
            world = w;
            // Destroys the previous room's texture so textures don't accumulate across rebakes.
            if (map) Object.Destroy(map);
            map = null;
            if (!w) return;
            hazards = w.GetComponentsInChildren<RoomHazard>();

            if (w.roomSize != Vector2.zero)
                area = new Rect(-w.roomSize.x / 2f - 1f, -1f, w.roomSize.x + 2f, w.roomSize.y + 2f);
            else
            {
                // Without a set size, the room is the box around the walls it holds.
                var box = new Bounds();
                bool any = false;
                foreach (var c in w.GetComponentsInChildren<Collider>())
                {
                    // Only non-trigger colliders on the solid layer shape the fallback box.
                    if (c.gameObject.layer != FactoryWorld.SolidLayer || c.isTrigger) continue;
                    if (any) box.Encapsulate(c.bounds); else { box = c.bounds; any = true; }
                }
                // With no walls there is nothing to bake, and `map` stays null.
                if (!any) return;
                area = new Rect(box.min.x, box.min.z, box.size.x, box.size.z);
            }

            // Cells are at least 0.25 m and coarse enough for at most 400 along the longer side:
            // 14 m gives 0.25 m and 56 cells, and 200 m gives 0.5 m and 400 cells.
            float s = Mathf.Max(0.25f, Mathf.Max(area.width, area.height) / MaxCells);
            int nx = Mathf.CeilToInt(area.width / s), nz = Mathf.CeilToInt(area.height / s);
            var cells = new Color32[nx * nz];
            // Half-extents: half a cell across and 0.6 m tall; centred 1 m up, the box checks from
            // 0.4 m to 1.6 m above the ground.
            var probe = new Vector3(s / 2f, 0.6f, s / 2f);

            for (int j = 0; j < nz; j++)
            for (int i = 0; i < nx; i++)
            {
                var p = new Vector3(area.xMin + (i + 0.5f) * s, 0, area.yMin + (j + 0.5f) * s);
                bool solid = Physics.CheckBox(p + Vector3.up, probe, Quaternion.identity,
                    FactoryWorld.SolidMask, QueryTriggerInteraction.Ignore);
                // The ray runs from 0.5 m down to -0.5 m to find floor; a solid cell counts as
                // open as well.
                bool open = solid || Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down,
                    1f, FactoryWorld.SolidMask, QueryTriggerInteraction.Ignore);
                // Row j follows z, and texture row 0 is drawn at the bottom, so north ends up at
                // the top.
                cells[j * nx + i] = solid ? Solid : open ? Floor : Color.clear;
            }

            map = new Texture2D(nx, nz, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
            };
            map.SetPixels32(cells);
            // Uploads the pixels and drops the CPU-side copy, since the map is never read back.
            map.Apply(false, true);

            // The marker textures are built once and kept across rooms.
            if (!arrow)
            {
                arrow = Shape(32, Arrow);
                door = Shape(32, Door);
                star = Shape(32, Star);
            }
            letter ??= new GUIStyle(GUI.skin.label)
            { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            letter.normal.textColor = Frame;
            legend ??= new GUIStyle(letter) { alignment = TextAnchor.MiddleLeft };
        }

        /// <summary>
        /// This is linear in x and inverted in z, because panel y grows downward.
        /// </summary>
        Vector2 ToPanel(Rect panel, Vector3 p) => new(
            panel.x + (p.x - area.xMin) / area.width * panel.width,
            panel.y + (1f - (p.z - area.yMin) / area.height) * panel.height);   // y up here, rows down

        static void Icon(Vector2 at, Texture2D icon, float size)
            => GUI.DrawTexture(new Rect(at.x - size / 2, at.y - size / 2, size, size), icon);

        // Shapes, not colours, so the markers read without colour.
        const int Arrow = 0;
        const int Door = 1;
        const int Star = 2;

        static Texture2D Shape(int n, int kind)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[n * n];
            for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                // x and y are pixel centres in -1..1; row 0 is drawn at the bottom, so +y is up
                // and an unrotated arrow points north.
                float x = (i + 0.5f) / n * 2f - 1f, y = (j + 0.5f) / n * 2f - 1f;
                bool hit, rim;
                if (kind == Arrow)
                {
                    // A point ahead of the wide back, outlined for contrast.
                    hit = y <= 0.9f && y >= -0.8f + Mathf.Abs(x) * 0.6f
                        && Mathf.Abs(x) <= (0.9f - y) * 0.55f;
                    rim = hit && (y > 0.75f || y < -0.62f + Mathf.Abs(x) * 0.6f
                        || Mathf.Abs(x) > (0.75f - y) * 0.5f);
                }
                else if (kind == Door)
                {
                    // A framed square with a dark doorway in its lower middle.
                    hit = Mathf.Abs(x) <= 0.9f && Mathf.Abs(y) <= 0.9f;
                    rim = hit && (Mathf.Abs(x) > 0.74f || Mathf.Abs(y) > 0.74f
                        || (Mathf.Abs(x) < 0.3f && y < 0.45f));
                }
                else
                {
                    // Five points, one of them straight up, outlined.
                    const float turn = Mathf.PI * 2f / 5f;
                    // The angle is measured from straight up and folded into one fifth of a turn:
                    // spoke is 1 along a point (edge 0.98) and 0 between points (edge 0.42).
                    float spoke = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(x, y), turn) - turn / 2f) / (turn / 2f);
                    float edge = Mathf.Lerp(0.42f, 0.98f, spoke), reach = Mathf.Sqrt(x * x + y * y);
                    hit = reach <= edge;
                    rim = hit && reach > edge - 0.2f;
                }
                // Rim pixels are near-black, the interior is white and the outside is transparent,
                // so the icons stay readable on any background.
                px[j * n + i] = hit
                    ? (rim ? new Color32(20, 20, 20, 255) : new Color32(255, 255, 255, 255))
                    : new Color32(0, 0, 0, 0);
            }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        static readonly Color Floor = new(0.07f, 0.07f, 0.07f, 0.82f);
        static readonly Color Solid = new(0.78f, 0.74f, 0.62f, 1f);
        static readonly Color Frame = new(0.9f, 0.83f, 0.65f, 0.9f);
        static readonly Color Safe = new(0.2f, 1f, 0.3f, 0.75f);
        static readonly Color Danger = new(1f, 0.15f, 0.1f, 0.85f);
        static readonly Color ExitColor = new(0.35f, 0.75f, 1f);
        static readonly Color Mark = new(1f, 0.65f, 0.15f);
    }
}

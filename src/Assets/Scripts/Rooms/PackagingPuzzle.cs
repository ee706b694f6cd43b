using System.Linq;
using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// The ORDER room: three diverter levers route a parcel to one of four docks
    /// (A/B/C/D). The board above SEND names tonight's customer; the DOCK ROTA sign
    /// lists which dock each customer fetches from. Holding SEND commits the current
    /// route and starts an 8 s ride; the right dock solves the room, a wrong one jams
    /// the line for 12 s.
    /// </summary>
    public sealed class PackagingPuzzle : RoomPuzzle
    {
        public const int Levers = 3;
        /// <summary>
        /// Indices 0-2 are the levers, and index 3 is the SEND switch.
        /// </summary>
        public const int Send = 3;
        public const float Ride = 8f;         // seconds from SEND to arrival
        public const float Jam = 12f;         // seconds the line stays jammed after a wrong dock
        private const int Salt = 2476;

        public struct Order
        {
            // a permutation of the four docks — which dock each customer fetches
            public int[] rota;
            public int customer;   // index 0-3, decided by the seed
            public int target;     // the dock this order goes to — rota[customer]
            public int gates;      // the gates' starting bits, never already routed to target
            public int number;     // 1000-9999
        }

        public static readonly string[] Customers = { "FLUFFWORKS", "TOYLAND", "CUDDLE & CO.", "BEARLY LTD." };
        public static readonly string[] Docks = { "A", "B", "C", "D" };
        /// <summary>
        /// Built once for 0-30 s, so Prompt doesn't format a new string every frame. The index is
        /// clamped into this range.
        /// </summary>
        private static readonly string[] JamText = Enumerable.Range(0, 31).Select(n => $"LINE JAMMED — CLEARING ({n} s)").ToArray();

        static int cachedSeed;
        static Order cached;

        // each lever's two outcomes: gate bit 0 first, gate bit 1 second
        static readonly string[,] Panels =
        {
            { "← A/B", "C/D →" },
            { "↑ A", "B ↓" },
            { "↑ C", "D ↓" },
        };
        const string Lit = "<color=#FFB648>";   // the lever's current state
        const string Dim = "<color=#4A4440>";   // the other state
        const string End = "</color>";

        public override string LockedHint => "SHIP TONIGHT'S ORDER";

        /// <summary>The dock the gates route to: bit 0 picks A/B or C/D, then bit 1
        /// picks A or B, bit 2 picks C or D.</summary>
        public static int Dock(int gates) => (gates & 1) != 0 ? ((gates & 4) != 0 ? 3 : 2) : ((gates & 2) != 0 ? 1 : 0);

        public override string Describe(int seed)
        {
            var o = For(seed);
            return
                $"{Customers[o.customer]} -> dock {Docks[o.target]}, gates {o.gates}";
        }

        public static Order For(int seed)
        {
            // the customer's dock first, then starting gates that don't already route there
            if (cached.rota != null && cachedSeed == seed) return cached;
            var rng = new SeedRng(seed ^ Salt);
            // The draws run in the order rota, customer, number. Reordering them changes every
            // seed's order.
            var order = new Order
            {
                rota = rng.Permutation(4),
                customer = rng.Range(4),
                number = 1000 + rng.Range(9000),
            };
            order.target = order.rota[order.customer];
            for (var tries = 0; tries < 20; tries++)   // almost always the first try
            {
                order.gates = rng.Range(8);
                if (Dock(order.gates) != order.target) break;
            }
            // Bit 0 moves the route between the A/B and C/D halves, so this flip can never land on
            // the target.
            if (Dock(order.gates) == order.target) order.gates ^= 1; // flipping bit 0 always changes the dock
            cachedSeed = seed;
            return cached = order;
        }

        public static int Gate(MatchSnapshot s, int lever) => (s.roomBits >> lever) & 1;
        public static bool InTransit(MatchSnapshot s) => s.roomStep == 1;
        public static bool Jammed(MatchSnapshot s) => s.roomStep == 0 && s.roomTimer > s.time; // a timer with no SEND running is the jam counter

        public override void Setup(MatchSnapshot s)
        {
            s.roomBits = For(s.roomSeed).gates;
            s.roomStep = 0;
            // A zero timer keeps Jammed false at the start of the room, as long as the match time
            // is not negative.
            s.roomTimer = 0;
        }

        public override bool Available(int index, MatchSnapshot s)
        {
            // A flip after SEND doesn't change a parcel already on its way: the outcome
            // locks when the switch is hit.
            return !s.roomSolved && (index < Levers || (!InTransit(s) && !Jammed(s)));
        }

        public override string Prompt(int index, MatchSnapshot s)
        {
            if (index < Levers) return $"TAP E — FLIP DIVERTER {index + 1}";
            if (s.roomSolved) return "ORDER DELIVERED";
            if (InTransit(s)) return "ORDER ON ITS WAY…";
            // CeilToInt shows 11.2 s left as 12.
            if (Jammed(s)) return JamText[Mathf.Clamp(Mathf.CeilToInt(s.roomTimer - s.time), 0, JamText.Length - 1)];
            return "HOLD E — SEND ORDER";
        }

        public override float Seconds(int index) => index < Levers ? 0.3f : 1.5f;

        public override void Use(MatchManager m, int index)
        {
            var s = m.State;
            if (index < Levers) { s.roomBits ^= 1 << index; Event(s, 5); return; }
            // Bits 0-2 stay the gates, and bits 3-4 are replaced with the routed dock. Example:
            // gates 5 route to D (3), giving 5 | 3 << 3 = 29.
            s.roomBits = (s.roomBits & 0b111) | Dock(s.roomBits & 0b111) << 3; // the routed dock is committed into bits 3-4
            s.roomStep = 1;
            // roomTimer holds the arrival time during the ride and is reused for the jam's end
            // afterwards.
            s.roomTimer = s.time + Ride;
            Event(s, 5);
        }

        public override void Step(MatchManager m, float dt)
        {
            var s = m.State;
            if (!InTransit(s) || s.time < s.roomTimer) return;
            // Arrival checks the dock committed at SEND, not the gates as they are now.
            if ((s.roomBits >> 3 & 3) == For(s.roomSeed).target)
            { s.roomStep = 0; s.roomSolved = true; Event(s, 2); return; }
            s.roomStep = 0;
            // With roomStep back at 0, a timer still ahead of the clock is what Jammed reads as
            // the jam.
            s.roomTimer = s.time + Jam;
            Event(s, 1);
        }

        public override int Progress(MatchSnapshot s) => InTransit(s) ? Levers : 0;

        public override string Notice(int roomEvent) => roomEvent != 1 ? null : "WRONG DOCK — LINE JAMMED";
        public override string ClickSound => "lever";

        public override string WorldText(Readable r, MatchSnapshot s) => SortedRota(For(s.roomSeed));

        static string SortedRota(Order o)
        {
            // rota[customer] is the dock each customer fetches — printed sorted by dock
            var s = "";
            for (var d = 0; d < 4; d++)
                for (var c = 0; c < 4; c++)
                    if (o.rota[c] == d) s += $"{Docks[d]}:  {Customers[c]}\n";
            return s + "\nSend the box to the dock of the\ncustomer named above SEND.";
        }

        public static string Screen(int seed) => "SHIP TO\n" + Customers[For(seed).customer];
        public static string ScreenInTransit(int seed, int dock) => "SENDING TO\nDOCK " + Docks[dock];

        public override void DrawRead(Rect page, Readable r, MatchSnapshot s) =>
            Write(page, "DOCK ROTA", SortedRota(For(s.roomSeed)));

        public override BotGoal NextBotGoal(MatchManager m, BotMemory memory)
        {
            var s = m.State;
            foreach (var r in readables)
                if (!memory.read.Contains(r)) return BotGoal.Read(r);
            // The bot waits near SEND during the ride or the jam, not at a lever.
            if (InTransit(s) || Jammed(s)) return BotGoal.Wait(HumanBot.StandPoint(switches[Send], s.human.position));
            var gates = s.roomBits & 0b111;
            var want = WantGates(For(s.roomSeed).target, gates);
            for (var l = 0; l < Levers; l++)
                if ((want >> l & 1) != (gates >> l & 1)) return BotGoal.Use(switches[l]); // one lever per call even when two need flipping
            return BotGoal.Use(switches[Send]);
        }

        /// <summary>The gates that route to the dock: bit 0 always, then only bit 1
        /// (A or B) or bit 2 (C or D); the other bit keeps its current value.</summary>
        public static int WantGates(int dock, int gates)
        {
            // Example: dock 2 from gates 0b110 sets bit 0 and then clears bit 2, giving 0b011,
            // which routes to C.
            gates = (gates & ~0b001) | (dock >= 2 ? 0b001 : 0); // A/B vs C/D
            if (dock < 2) gates = (gates & ~0b010) | (dock == 1 ? 0b010 : 0); // A vs B
            else gates = (gates & ~0b100) | (dock == 3 ? 0b100 : 0); // C vs D
            return gates;
        }

        /// <summary>Smoke checks for this room's rules and its view.</summary>
        public override void RoomChecks(MatchManager m)
        {
            // P1: Dock(bits) against the 8-row routing table
            int[] table = { 0, 2, 1, 2, 0, 3, 1, 3 };
            // Entry i of table is the dock that gates i should route to.
            var tableHolds = true;
            for (var i = 0; i < 8; i++) tableHolds &= Dock(i) == table[i];
            GameplaySmoke.Check(tableHolds, "P1 Dock(bits) matches the design's 8-row routing table");
            // P2: the gates never start routed to the target — 50 seeds
            var notSolved = true;
            for (var seed = 1; seed <= 50; seed++)
            {
                var o = For(seed * 6007);
                notSolved &= !(Dock(o.gates) == o.target);
            }
            GameplaySmoke.Check(notSolved, "P2 the gates never start routed to the target dock (50 seeds)");
            // P6: a flip is exactly one bit
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            var before = m.State.roomBits & 0b111;
            GameplaySmoke.Tap(m, switches[1]);
            GameplaySmoke.Check((m.State.roomBits & 0b111) == (before ^ 0b010) && m.State.roomEvent == 5, "P6 a lever tap flips exactly its own gate bit");
            // P7 + P8 + P11: panels and signs follow the gates, the board names the
            // customer, every panel shows both outcomes at a readable size
            var view = FindFirstObjectByType<PackagingPuzzleView>();
            var panelsFollow = true;
            for (var tap = 0; tap < Levers; tap++)
            {
                GameplaySmoke.Tap(m, switches[tap]);
                view.LateUpdate();
                for (var l = 0; l < Levers; l++)
                    panelsFollow &= view.leverPanels[l].text == PanelText(l, Gate(m.State, l)) && view.gateSigns[l].text == SignText(l, Gate(m.State, l));
            }
            GameplaySmoke.Check(panelsFollow, "P7 every lever panel and overhead gate sign follows its gate after each flip");
            view.LateUpdate();
            GameplaySmoke.Check(view.screen.text == Screen(m.State.roomSeed) && view.screen.text.Contains(Customers[For(m.State.roomSeed).customer]), "P8 the board above SEND names the order's customer");
            var sizesHold = true;
            for (var l = 0; l < Levers; l++) sizesHold &= view.leverPanels[l].text.Contains(Outcome(l, 0)) && view.leverPanels[l].text.Contains(Outcome(l, 1)) && view.leverPanels[l].characterSize >= 0.04f;
            GameplaySmoke.Check(sizesHold, "P11 every lever panel shows both outcomes at characterSize >= 0.04");
            // P9 + P10 + P3's committed bit: any direction sends, the board shows it
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            var route = Dock(m.State.roomBits & 0b111);
            var at = m.State.roomEventSerial;
            // The hold runs 0.2 s longer than the switch needs, so the send completes. The extra
            // tick then takes the frame that applies it.
            GameplaySmoke.Hold(m, switches[Send], Seconds(Send) + 0.2f);
            m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
            GameplaySmoke.Check(m.State.roomEventSerial == at + 1 && m.State.roomEvent == 5, "P9 SEND clicks (event 5), whatever the route");
            GameplaySmoke.Check(InTransit(m.State) && (m.State.roomBits >> 3 & 3) == route, "P3 SEND commits the routed dock into bits 3-4");
            view.LateUpdate();
            GameplaySmoke.Check(view.screen.text.Contains("DOCK " + Docks[route]), "P10 during the ride the console shows the committed dock");
            GameplaySmoke.Tap(m, switches[0]);
            GameplaySmoke.Check((m.State.roomBits >> 3 & 3) == route, "P3 flipping a lever after SEND doesn't change where the box goes");
            var win = m.State.roomEventSerial;
            GameplaySmoke.Advance(m, Ride);
            GameplaySmoke.Check(m.State.roomStep == 0 && m.State.roomEvent == 1 && m.State.roomEventSerial > win && !Available(Send, m.State), "P4 a wrong send arrives after 8 s: wrong event, line jammed");
            // 11 s into the 12 s jam SEND is still blocked, and 1.2 s later the jam has ended.
            GameplaySmoke.Advance(m, Jam - 1f);
            GameplaySmoke.Check(!Available(Send, m.State), "P4 SEND stays jammed for 12 s");
            GameplaySmoke.Advance(m, 1.2f);
            GameplaySmoke.Check(Available(Send, m.State), "P4 SEND is back once the jam clears");
            // P5: the right route solves 8 s after SEND, not before
            m.StartMatch();
            GameplaySmoke.Advance(m, 1.6f);
            var want = WantGates(For(m.State.roomSeed).target, m.State.roomBits & 0b111);
            for (var l = 0; l < Levers; l++)
                if ((want >> l & 1) != Gate(m.State, l)) GameplaySmoke.Tap(m, switches[l]);
            GameplaySmoke.Hold(m, switches[Send], Seconds(Send) + 0.2f);
            m.Tick(GameplaySmoke.Idle(m.State.human), GameplaySmoke.Idle(m.State.teddy), 0.02f);
            // The state is sampled 0.5 s before arrival and checked again 0.2 s after it.
            GameplaySmoke.Advance(m, Ride - 0.5f);
            var solved = m.State.roomSolved;
            GameplaySmoke.Advance(m, 0.7f);
            GameplaySmoke.Check(!solved && m.State.roomSolved, "P5 the right route solves the room 8 s after SEND");
        }

        /// <summary>
        /// The side matching the current gate is drawn in the Lit colour and the other side in Dim,
        /// so both outcomes always stay visible.
        /// </summary>
        public static string PanelText(int lever, int gate) => (gate == 0 ? Lit : Dim) + Panels[lever, 0] + End + "  |  " + (gate == 1 ? Lit : Dim) + Panels[lever, 1] + End;
        public static string Outcome(int lever, int side) => Panels[lever, side];
        public static string SignText(int lever, int gate) => lever == 0 ? (gate == 0 ? "←" : "→") : (gate == 0 ? "↑" : "↓");
    }
}

/*
 * Runs the match and owns its MatchSnapshot. ResetRound builds each round, and Tick advances it
 * from both players' commands: the Human, the teddy, the beam, biting, interaction and the room
 * puzzle. Damage, Respawn and Win move lives and the state machine from LOBBY or STARTING to
 * PLAYING, then to a win state, then to ROUND_END. Only an authority instance changes State; any
 * other instance takes whole snapshots through ApplySnapshot.
 */
using UnityEngine;

namespace TeddyGame
{
    public sealed class MatchManager : MonoBehaviour
    {
        static MatchManager instance;
        /// <summary>
        /// Searches the scene when nothing has set the cache yet. Unity's truth test also treats a
        /// destroyed object as missing, so a stale reference triggers a new search.
        /// </summary>
        public static MatchManager Instance => instance ? instance : instance = FindFirstObjectByType<MatchManager>();

        /// <summary>
        /// Replaced wholesale by ResetRound and ApplySnapshot, so any reference kept from before
        /// still points at the old snapshot.
        /// </summary>
        public MatchSnapshot State { get; private set; } = new();
        public GameSettings settings;
        public FactoryWorld world;
        public SpawnManager spawns;
        public ActorMotor human;
        public ActorMotor teddy;

        // Only the authority runs the rules; everyone else takes snapshots.
        public bool IsAuthority { get; set; } = true;
        public bool TeddyEnabled => settings.teddyEnabled;
        /// <summary>
        /// Meaningful only once a win state is reached. It reads Human on an escape or when the
        /// teddy has no lives left, and Teddy in every other case, mid-round included.
        /// </summary>
        public Role Winner => State.escaped || State.teddyLives == 0 ? Role.Human : Role.Teddy;

        public HumanFocusBeam focus = new();
        public TeddyAttack attack = new();
        public HumanInteraction interaction = new();

        void Awake()
        {
            instance = this;
            Physics.IgnoreLayerCollision(FactoryWorld.MotorLayer, FactoryWorld.BearLayer);
            Physics.IgnoreLayerCollision(FactoryWorld.MotorLayer, FactoryWorld.HumanLayer);
            // Frame rate and VSync for the match.
            Application.targetFrameRate = 120;
            QualitySettings.vSyncCount = 1;
            // Settings come from the inspector, else a Resources asset, else a fresh instance with
            // defaults. After these two lines settings is never null.
            if (!settings) settings = Resources.Load<GameSettings>("GameSettings");
            if (!settings) settings = ScriptableObject.CreateInstance<GameSettings>();
            teddy.gameObject.SetActive(TeddyEnabled);
            ResetRound(false);
        }

        public void StartMatch()
        {
            if (!IsAuthority) return;
            ResetRound(true);
        }

        /// <summary>
        /// Builds the next round from scratch. The round number goes up by one, lives and charges
        /// come from settings, and every other field, time included, starts at its default.
        /// </summary>
        public void ResetRound(bool start)
        {
            if (!IsAuthority) return;
            var round = State.round + 1;
            State = new MatchSnapshot
            {
                state = MatchState.RESETTING,
                round = round,
                humanLives = settings.lives,
                teddyLives = settings.lives,
                charges = settings.focusCapacity
            };
            State.human.position = spawns.HumanSpawn;
            State.human.yaw = spawns.HumanYaw;
            State.teddy.position = spawns.TeddySpawn(spawns.HumanSpawn);
            State.teddy.yaw = 180f;
            // Picks a random crate as the key crate; -1 means there are no crates. For example, 4
            // crates give 0 to 3, because the int Random.Range excludes its upper bound.
            State.keyCrate = world.crates.Length > 0 ? Random.Range(0, world.crates.Length) : -1;
            State.roomSeed = Random.Range(1, int.MaxValue);

            if (world.puzzle) world.puzzle.Setup(State);
            human.Teleport(State.human.position);
            teddy.Teleport(State.teddy.position);
            focus.Reset();
            attack.Reset();
            interaction = new HumanInteraction();
            world.SyncBears(State);
            // Time restarts at 0 in the new snapshot, so stateUntil = 1.5 means 1.5 s after the
            // reset. Tick leaves STARTING at that point.
            State.state = start ? MatchState.STARTING : MatchState.LOBBY;
            State.stateUntil = 1.5f;
        }

        /// <summary>
        /// Nothing is simulated until the timed state changes leave the round in PLAYING. The Human
        /// moves before the teddy, so the teddy's steps see the Human's new position.
        /// </summary>
        public void Tick(PlayerCommand humanCommand, PlayerCommand teddyCommand, float dt)
        {
            if (!IsAuthority) return;
            State.time += dt;
            if (State.state == MatchState.STARTING && State.time >= State.stateUntil)
                State.state = MatchState.PLAYING;
            if ((State.state == MatchState.HUMAN_WIN || State.state == MatchState.TEDDY_WIN) &&
                State.time >= State.stateUntil)
                State.state = MatchState.ROUND_END;
            if (State.state != MatchState.PLAYING) return;

            // --- The Human. ---
            Respawn(Role.Human);

            // The room puzzle may filter the Human's command before it's simulated.
            if (world.puzzle) world.puzzle.FilterHumanCommand(this, ref humanCommand);
            human.Simulate(State.human, humanCommand, dt, settings);

            if (TeddyEnabled)
            {
                Respawn(Role.Teddy);
                // Moving also gets a swapped bear back up from playing dead.
                var rise = State.teddy.playingDead && State.teddy.swapped &&
                           teddyCommand.move.sqrMagnitude > 0.01f;
                if ((teddyCommand.playDead || rise) && !State.teddy.dead)
                    TeddyPlayDead.Toggle(State.teddy, State.time, settings);
                if (teddyCommand.soulSwap)
                    TeddySoulSwap.TrySwap(this, teddyCommand.yaw, teddyCommand.pitch);
                teddy.Simulate(State.teddy, teddyCommand, dt, settings);
                TeddyDoors.Step(this, teddyCommand.interact);
                teddy.visual.ApplyPose(TeddyVisual.PoseFor(State.teddy));
            }

            // The torch can only be switched while alive.
            if (humanCommand.flashlight && !State.human.dead) State.human.flashlight = !State.human.flashlight;

            // --- The beam. ---
            focus.Recharge(State, settings);
            if (humanCommand.focus) focus.Fire(this);
            // Rechecked after each later step, so once a step ends PLAYING, no further step runs
            // this tick.
            if (State.state != MatchState.PLAYING) return;

            // --- Biting. ---
            if (TeddyEnabled)
            {
                if (teddyCommand.attack) attack.TryPounce(this, teddyCommand.yaw);
                attack.Step(this, dt);
            }
            if (State.state != MatchState.PLAYING) return;

            interaction.Step(this, humanCommand.interact, dt);
            if (State.state != MatchState.PLAYING || !world.puzzle) return;

            world.puzzle.Step(this, dt);
            // Walking out through the open exit wins the round for the Human.
            if (State.exitOpen && world.roomExit)
            {
                // Tests the Human in the exit's local space: at least 2 m out along its negative z
                // and less than 2.5 m from its centre sideways. Local (1, 0, -2.3) wins; (3, 0,
                // -2.3) does not.
                var p = world.roomExit.transform.InverseTransformPoint(State.human.position);
                if (p.z <= -2f && Mathf.Abs(p.x) < 2.5f && !State.human.dead) Win(Role.Human, true);
            }
        }

        /// <summary>
        /// Only works while PLAYING and on a living body, so hitting a body that is already dead
        /// costs no extra life. Lives are clamped at zero, and reaching zero hands the win to the
        /// other side.
        /// </summary>
        public void Damage(Role role, bool focusHit = true)
        {
            if (!IsAuthority || State.state != MatchState.PLAYING) return;
            var hurt = role == Role.Human ? State.human : State.teddy;
            if (hurt.dead) return;

            hurt.dead = true;
            hurt.sprinting = false;
            hurt.playingDead = false;
            hurt.respawnAt = State.time + settings.respawnSeconds;
            if (role == Role.Human)
            {
                State.humanLives = Mathf.Max(0, State.humanLives - 1);
                State.interactionProgress = 0f;
                if (world.puzzle) world.puzzle.OnHumanDied(this);
                if (State.humanLives == 0) Win(Role.Teddy);
            }
            else
            {
                State.teddyLives = Mathf.Max(0, State.teddyLives - 1);
                // The view flashes on each change of hitSerial, so a teddy kill with focusHit
                // false takes a life without the flash.
                if (focusHit) State.hitSerial++;
                if (State.teddyLives == 0) Win(Role.Human);
            }
        }

        /// <summary>
        /// Revives a body once the match clock reaches respawnAt. The teddy's spawn is chosen
        /// against the Human's current position, not the Human's spawn.
        /// </summary>
        void Respawn(Role role)
        {
            var body = role == Role.Human ? State.human : State.teddy;
            if (!body.dead || State.time < body.respawnAt) return;
            body.dead = false;
            body.verticalSpeed = 0f;
            body.stamina = 1f;
            body.pitch = 0f;
            body.yaw = role == Role.Human ? spawns.HumanYaw : 180f;
            body.position = role == Role.Human ? spawns.HumanSpawn : spawns.TeddySpawn(State.human.position);
            (role == Role.Human ? human : teddy).Teleport(body.position);
        }

        // escape is the Human getting out, which is a win for the Human, not a loss
        // for the teddy. The two are told apart on screen.
        // ROUND_END follows on a timer; `Winner` then tells who won.
        public void Win(Role role, bool escape = false)
        {
            if (!IsAuthority || State.state != MatchState.PLAYING) return;
            State.escaped = escape;
            State.state = role == Role.Human ? MatchState.HUMAN_WIN : MatchState.TEDDY_WIN;
            State.stateUntil = State.time + 1.5f;
            State.interactionProgress = 0f;
        }

        public void ApplySnapshot(MatchSnapshot snapshot)
        {
            if (!IsAuthority) State = snapshot;
        }

        /// <summary>
        /// Authority only, and unknown numbers do nothing. The teleport cases move both the
        /// snapshot position and the physics body so the two agree.
        /// </summary>
        public void DebugCommand(int command)
        {
            if (!IsAuthority) return;
            switch (command)
            {
                case 0: StartMatch(); break;                          // start
                case RoomDebugCommand.KillHuman: Damage(Role.Human); break;                    // kill_human
                case 2: Damage(Role.Teddy); break;                    // kill_teddy
                case 3: State.charges = settings.focusCapacity; State.rechargeAt = 0; break;
                case 4: State.generator = true; break;                // gen
                case 5: State.human.position = spawns.HumanSpawn; human.Teleport(State.human.position); break;   // tp_human
                case 6: State.teddy.position = spawns.TeddySpawn(State.human.position); teddy.Teleport(State.teddy.position); break; // tp_teddy
                case 7: State.hasKey = true; break;                   // key
                case 8: State.roomSolved = true; break;               // skip
            }
        }
    }

    // MatchManager.DebugCommand's numbers, as the room checks name them.
    public static class RoomDebugCommand
    {
        public const int KillHuman = 1;
    }
}

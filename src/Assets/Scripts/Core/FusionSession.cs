/*
 * Runs the MatchManager simulation over a Photon Fusion host-mode session for two players.
 * FusionSession starts or joins the runner, fills each polled input from LocalPlayerInput and
 * decides who may connect. On the host it also spawns the FusionMatchState object from Resources.
 * FusionMatchState ticks the match only where it has state authority: the host's own input steers
 * the Human and the other player's input steers Teddy, and the result is published as a NetMatch.
 * Other peers copy that snapshot into their local MatchManager on every rendered frame, and the
 * Net structs fix the wire layout and convert field by field.
 */
using System;
using System.Runtime.InteropServices;
using Fusion;
using Fusion.Sockets;
using Fusion.Photon.Realtime;
using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// Networked holder of the match snapshot; FixedUpdateNetwork and Render do nothing until
    /// Spawned has set bridge.
    /// </summary>
    public sealed class FusionMatchState : NetworkBehaviour
    {
        // Fusion's networked-property form — the weaver supplies the backing field.
        [Networked] public NetMatch Snapshot { get; set; }
        FusionSession bridge;

        public override void Spawned()
        {
            // Takes the first FusionSession in the scene and registers itself there, so Disconnect
            // can drop the reference.
            bridge = FindFirstObjectByType<FusionSession>();
            bridge.matchState = this;
            // Only the state authority seeds Snapshot, from the match as it stands at spawn time.
            if (HasStateAuthority) Snapshot = NetMatch.From(bridge.session.match.State);
        }

        public override void FixedUpdateNetwork()
        {
            // Peers without authority never tick the match; they only mirror Snapshot in Render.
            if (!HasStateAuthority || !bridge) return;
            var m = bridge.session.match;
            // Fallback commands keep each actor's current yaw and pitch with no buttons, so a
            // player with no input this tick neither moves nor turns.
            var h = new PlayerCommand { yaw = m.State.human.yaw, pitch = m.State.human.pitch };
            var t = new PlayerCommand { yaw = m.State.teddy.yaw, pitch = m.State.teddy.pitch };
            NetCommand command;
            // The host's own input drives the Human and any other player's input drives Teddy;
            // with the connect limit of two, that is the single guest.
            foreach (var player in Runner.ActivePlayers)
                if (Runner.TryGetInputForPlayer(player, out command))
                    (player == Runner.LocalPlayer ? ref h : ref t) = command.ToCommand();
            // Ticks with Fusion's fixed delta, then republishes the whole state so peers see this
            // tick's result.
            m.Tick(h, t, Runner.DeltaTime);
            Snapshot = NetMatch.From(m.State);
        }

        public override void Render()
        {
            if (!bridge) return;
            // Peers without authority overwrite their local match with the latest received
            // snapshot each frame; the host skips this because its match is the source.
            if (!HasStateAuthority) bridge.session.match.ApplySnapshot(Snapshot.ToSnapshot());
            // Fusion reports round-trip time in seconds; multiplying by 1000 stores milliseconds,
            // e.g. 0.045 becomes 45.
            bridge.session.ping = (float)Runner.GetPlayerRtt(Runner.LocalPlayer) * 1000F;
        }
    }

    // Explicit binary layouts for the networked input and match state.
    [StructLayout(LayoutKind.Explicit, Size = 52)]
    public unsafe struct NetCommand : INetworkInput
    {
        /// <summary>
        /// Offsets follow the field sizes: the Vector2 takes 8 bytes and each float and NetworkBool
        /// takes 4. The final byte at 48 leaves the 52-byte size padded to a multiple of four.
        /// </summary>
        [FieldOffset(0)] public Vector2 move;
        [FieldOffset(8)] public float yaw;
        [FieldOffset(12)] public float pitch;
        [FieldOffset(16)] public NetworkBool sprint;
        [FieldOffset(20)] public NetworkBool jump;
        [FieldOffset(24)] public NetworkBool playDead;
        [FieldOffset(28)] public NetworkBool attack;
        [FieldOffset(32)] public NetworkBool soulSwap;
        [FieldOffset(36)] public NetworkBool flashlight;
        [FieldOffset(40)] public NetworkBool focus;
        [FieldOffset(44)] public NetworkBool interact;
        [FieldOffset(48)] public byte typed;

        /// <summary>
        /// From copies a PlayerCommand onto the wire and keeps only the low byte of typed.
        /// ToCommand reverses it and bounds what a remote peer can send: move is clamped to length
        /// 1, so (3,4) arrives as (0.6,0.8). NaN or infinite yaw or pitch become 0, and pitch is
        /// clamped to ±80. typed survives only for byte values 48 through 57 or 8, so 65 becomes
        /// '\0'.
        /// </summary>
        public static NetCommand From(PlayerCommand c) => new NetCommand
        {
            typed = (byte)c.typed, move = c.move, yaw = c.yaw, pitch = c.pitch, sprint = c.sprint,
            jump = c.jump, playDead = c.playDead, attack = c.attack, soulSwap = c.soulSwap,
            flashlight = c.flashlight, focus = c.focus, interact = c.interact
        };

        /// Client-controlled wire data is sanitized before it can reach the pure simulation.
        public PlayerCommand ToCommand() => new PlayerCommand
        {
            move = Vector2.ClampMagnitude(move, 1f),
            yaw = float.IsNaN(yaw) || float.IsInfinity(yaw) ? 0f : yaw,
            pitch = float.IsNaN(pitch) || float.IsInfinity(pitch) ? 0f : Mathf.Clamp(pitch, -80f, 80f),
            sprint = sprint, jump = jump, playDead = playDead, attack = attack,
            soulSwap = soulSwap, flashlight = flashlight, focus = focus, interact = interact,
            typed = typed is >= 48 and <= 57 or 8 ? (char)typed : '\0'
        };
    }

    /// <summary>
    /// 72 bytes: a 12-byte position, eight floats and six NetworkBools at 4 bytes each, then the
    /// int pose at 68.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    public unsafe struct NetActor : INetworkStruct
    {
        [FieldOffset(0)] public Vector3 position;
        [FieldOffset(12)] public float yaw;
        [FieldOffset(16)] public float pitch;
        [FieldOffset(20)] public float verticalSpeed;
        [FieldOffset(24)] public float respawnAt;
        [FieldOffset(28)] public float wakeAt;
        [FieldOffset(32)] public float attackAt;
        [FieldOffset(36)] public float swapAt;
        [FieldOffset(40)] public float stamina;
        [FieldOffset(44)] public NetworkBool dead;
        [FieldOffset(48)] public NetworkBool playingDead;
        [FieldOffset(52)] public NetworkBool flashlight;
        [FieldOffset(56)] public NetworkBool sprinting;
        [FieldOffset(60)] public NetworkBool grounded;
        [FieldOffset(64)] public NetworkBool swapped;
        [FieldOffset(68)] public int pose;

        public static NetActor From(ActorState a) => new NetActor
        {
            position = a.position, yaw = a.yaw, pitch = a.pitch, verticalSpeed = a.verticalSpeed,
            respawnAt = a.respawnAt, wakeAt = a.wakeAt, attackAt = a.attackAt, swapAt = a.swapAt,
            stamina = a.stamina, dead = a.dead, playingDead = a.playingDead,
            flashlight = a.flashlight, sprinting = a.sprinting, grounded = a.grounded,
            swapped = a.swapped, pose = a.pose
        };

        /// <summary>
        /// From and ToActor copy the same sixteen fields. ToActor builds a new ActorState, so any
        /// ActorState field not listed here arrives with the value a new ActorState starts with.
        /// </summary>
        public ActorState ToActor() => new ActorState
        {
            position = position, yaw = yaw, pitch = pitch, verticalSpeed = verticalSpeed,
            respawnAt = respawnAt, wakeAt = wakeAt, attackAt = attackAt, swapAt = swapAt,
            stamina = stamina, dead = dead, playingDead = playingDead, flashlight = flashlight,
            sprinting = sprinting, grounded = grounded, swapped = swapped, pose = pose
        };
    }

    /// <summary>
    /// 284 bytes: the two NetActors fill bytes 0 to 143, and every later field is 4 bytes except
    /// the 12-byte swapBearPosition at 236. A MatchSnapshot field missing from both conversions is
    /// not sent.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 284)]
    public unsafe struct NetMatch : INetworkStruct
    {
        [FieldOffset(0)] public NetActor human;
        [FieldOffset(72)] public NetActor teddy;
        [FieldOffset(144)] public int state;
        [FieldOffset(148)] public int humanLives;
        [FieldOffset(152)] public int teddyLives;
        [FieldOffset(156)] public int charges;
        [FieldOffset(160)] public int shotSerial;
        [FieldOffset(164)] public int hitSerial;
        [FieldOffset(168)] public int attackSerial;
        [FieldOffset(172)] public int round;
        [FieldOffset(176)] public NetworkBool generator;
        [FieldOffset(180)] public NetworkBool escaped;
        [FieldOffset(184)] public NetworkBool doorsOpen;
        [FieldOffset(188)] public NetworkBool hasKey;
        [FieldOffset(192)] public int keyCrate;
        [FieldOffset(196)] public int searchedCrates;
        [FieldOffset(200)] public int doorCrack;
        [FieldOffset(204)] public float doorCrackUntil;
        [FieldOffset(208)] public float time;
        [FieldOffset(212)] public float rechargeAt;
        [FieldOffset(216)] public float interactionProgress;
        [FieldOffset(220)] public float stateUntil;
        [FieldOffset(224)] public int swapSerial;
        [FieldOffset(228)] public int swapBear;
        [FieldOffset(232)] public int swapBearPose;
        [FieldOffset(236)] public Vector3 swapBearPosition;
        [FieldOffset(248)] public float swapBearYaw;
        [FieldOffset(252)] public int roomSeed;
        [FieldOffset(256)] public int roomStep;
        [FieldOffset(260)] public int roomBits;
        [FieldOffset(264)] public int roomEvent;
        [FieldOffset(268)] public int roomEventSerial;
        [FieldOffset(272)] public float roomTimer;
        [FieldOffset(276)] public NetworkBool roomSolved;
        [FieldOffset(280)] public NetworkBool exitOpen;

        /// <summary>
        /// The MatchState enum travels as its int value and is cast back in ToSnapshot.
        /// </summary>
        public static NetMatch From(MatchSnapshot s) => new NetMatch
        {
            human = NetActor.From(s.human), teddy = NetActor.From(s.teddy), state = (int)s.state,
            humanLives = s.humanLives, teddyLives = s.teddyLives, charges = s.charges,
            shotSerial = s.shotSerial, hitSerial = s.hitSerial, attackSerial = s.attackSerial,
            round = s.round, generator = s.generator, escaped = s.escaped, doorsOpen = s.doorsOpen,
            hasKey = s.hasKey, keyCrate = s.keyCrate, searchedCrates = s.searchedCrates,
            doorCrack = s.doorCrack, doorCrackUntil = s.doorCrackUntil, time = s.time,
            rechargeAt = s.rechargeAt,
            interactionProgress = s.interactionProgress, stateUntil = s.stateUntil,
            swapSerial = s.swapSerial, swapBear = s.swapBear, swapBearPose = s.swapBearPose,
            swapBearPosition = s.swapBearPosition, swapBearYaw = s.swapBearYaw,
            roomSeed = s.roomSeed, roomStep = s.roomStep, roomBits = s.roomBits, roomEvent = s.roomEvent,
            roomEventSerial = s.roomEventSerial, roomTimer = s.roomTimer,
            roomSolved = s.roomSolved, exitOpen = s.exitOpen
        };

        public MatchSnapshot ToSnapshot() => new MatchSnapshot
        {
            human = human.ToActor(), teddy = teddy.ToActor(), state = (MatchState)state,
            humanLives = humanLives, teddyLives = teddyLives, charges = charges,
            shotSerial = shotSerial, hitSerial = hitSerial, attackSerial = attackSerial,
            round = round, generator = generator, escaped = escaped, doorsOpen = doorsOpen,
            hasKey = hasKey, keyCrate = keyCrate, searchedCrates = searchedCrates,
            doorCrack = doorCrack, doorCrackUntil = doorCrackUntil, time = time,
            rechargeAt = rechargeAt,
            interactionProgress = interactionProgress, stateUntil = stateUntil,
            swapSerial = swapSerial, swapBear = swapBear, swapBearPose = swapBearPose,
            swapBearPosition = swapBearPosition, swapBearYaw = swapBearYaw,
            roomSeed = roomSeed, roomStep = roomStep, roomBits = roomBits, roomEvent = roomEvent,
            roomEventSerial = roomEventSerial, roomTimer = roomTimer,
            roomSolved = roomSolved, exitOpen = exitOpen
        };
    }

    /// <summary>
    /// Implements INetworkSession for SessionManager and receives every runner callback; it holds
    /// the current runner, and OnShutdown ignores any other runner.
    /// </summary>
    public sealed class FusionSession : MonoBehaviour, INetworkSession, INetworkRunnerCallbacks
    {
        public SessionManager session;
        public NetworkRunner runner;
        public FusionMatchState matchState;
        /// <summary>
        /// False while no runner exists; otherwise true only when the runner is the server.
        /// </summary>
        public bool IsHost => runner && runner.IsServer;

        public void Initialize(SessionManager session) => this.session = session;

        /// <summary>
        /// Exceptions from async void cannot reach the caller, so every error is caught below and
        /// turned into a Leave plus a status message.
        /// </summary>
        public async void Connect(bool host, string code, string appId)
        {
            try
            {
                session.status = "Connecting to Photon…";
                var go = new GameObject("Fusion Host Mode Runner");
                runner = go.AddComponent<NetworkRunner>();
                // ProvideInput makes Fusion poll OnInput on this peer, and each poll drains the
                // local input.
                runner.ProvideInput = true;
                runner.AddCallbacks(this);
                // Copies the global Photon settings so that the app ID and the fixed region apply
                // only to this runner.
                var settings = PhotonAppSettings.Global.AppSettings.GetCopy(); settings.AppIdFusion = appId; settings.FixedRegion = "us";
                // The session code is the session name. The session is hidden and capped at two
                // players, and clients may not create one, so a guest can only join a code that a
                // host has already started.
                var args = new StartGameArgs
                {
                    GameMode = host ? Fusion.GameMode.Host : Fusion.GameMode.Client, SessionName = code, PlayerCount = 2,
                    IsVisible = false, EnableClientSessionCreation = false, CustomPhotonAppSettings = settings,
                    SceneManager = go.AddComponent<NetworkSceneManagerDefault>()
                };
                var result = await runner.StartGame(args);
                // busy is cleared on success and failure alike, so SessionManager.Connect accepts
                // a new attempt.
                session.busy = false;
                if (!result.Ok) { session.status = "Connection failed: " + result.ShutdownReason; Destroy(go); runner = null; return; }
                session.connected = true;
                // The host's MatchManager stays authoritative; a guest's match becomes a mirror
                // fed by FusionMatchState.Render.
                session.match.IsAuthority = host;
                session.status = host ? "Waiting for Teddy to join…" : "Connected. Waiting for host.";
                if (host)
                {
                    // Only the host spawns the state object; a missing prefab throws into the
                    // catch below, which leaves the session.
                    var prefab = Resources.Load<NetworkObject>("FusionMatchState");
                    if (!prefab) throw new InvalidOperationException("Run Teddy/Prepare Fusion Prefab in the Editor.");
                    runner.Spawn(prefab);
                }
                session.input.ResetLook();
            }
            catch (Exception ex) { session.Leave(); session.status = "Connection error: " + ex.Message; Debug.LogException(ex); }
        }

        public void StartRound()
        {
            // Rounds start only on the host and only once both players are present; clients and
            // lone hosts do nothing.
            if (IsHost && session.otherConnected) session.match.StartMatch();
        }

        public async void Disconnect()
        {
            // Fields are cleared before the await, so this runner's OnShutdown no longer matches
            // runner and returns early, and this method does the destroy.
            var old = runner; runner = null; matchState = null;
            if (old)
            {
                await old.Shutdown(true);
                // Unity's overloaded null check: the object may already have been destroyed during
                // the awaited shutdown.
                if (old) Destroy(old.gameObject);
            }
        }

        public void OnInput(NetworkRunner r, NetworkInput input) => input.Set(NetCommand.From(session.input.Consume()));
        public void OnPlayerJoined(NetworkRunner r, PlayerRef player) => UpdatePlayers(r);
        /// <summary>
        /// On the host, losing the guest resets the round with ResetRound(false) and posts a
        /// waiting message.
        /// </summary>
        public void OnPlayerLeft(NetworkRunner r, PlayerRef player) { UpdatePlayers(r); if (r.IsServer) { session.match.ResetRound(false); session.status = "Teddy disconnected. Waiting for a new guest."; } }
        void UpdatePlayers(NetworkRunner r)
        {
            // Active players include the host itself, so a count of two means the guest is
            // present.
            var count = 0; foreach (var _ in r.ActivePlayers) count++;
            session.otherConnected = count == 2;
            // Status changes here only on reaching two; a drop to one keeps whatever message was
            // set elsewhere.
            if (count == 2) session.status = "Both players connected. Host can start.";
        }
        public void OnShutdown(NetworkRunner r, ShutdownReason reason)
        {
            // Ignores the shutdown of a runner that Disconnect or a failed Connect has already
            // dropped.
            if (r != runner) return;
            session.connected = session.otherConnected = session.busy = false;
            // Restores offline defaults: the local match becomes authoritative again and the round
            // resets.
            session.match.IsAuthority = true; session.match.ResetRound(false);
            session.status = "Session ended: " + reason; runner = null;
            if (r) Destroy(r.gameObject);
        }
        public void OnConnectRequest(NetworkRunner r, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token)
        {
            var count = 0; foreach (var _ in r.ActivePlayers) count++;
            // Accepts a joiner only while fewer than two players are active and the match is still
            // in LOBBY, so nobody joins a full or running match.
            if (count < 2 && session.match.State.state == MatchState.LOBBY) request.Accept(); else request.Refuse();
        }
        /// <summary>
        /// A player whose input is missing gets a zeroed command: no movement, no buttons, and yaw
        /// and pitch of 0.
        /// </summary>
        public void OnInputMissing(NetworkRunner r, PlayerRef player, NetworkInput input) => input.Set(default(NetCommand));
        public void OnConnectedToServer(NetworkRunner r) { }
        public void OnDisconnectedFromServer(NetworkRunner r, NetDisconnectReason reason) => session.status = "Disconnected: " + reason;
        public void OnConnectFailed(NetworkRunner r, NetAddress address, NetConnectFailedReason reason) => session.status = "Connection failed: " + reason;
        public void OnUserSimulationMessage(NetworkRunner r, SimulationMessagePtr message) { }
        public void OnSessionListUpdated(NetworkRunner r, System.Collections.Generic.List<SessionInfo> list) { }
        public void OnCustomAuthenticationResponse(NetworkRunner r, System.Collections.Generic.Dictionary<string, object> data) { }
        /// <summary>
        /// Host migration is not followed; the whole session is left.
        /// </summary>
        public void OnHostMigration(NetworkRunner r, HostMigrationToken token) => session.Leave();
        public void OnReliableDataReceived(NetworkRunner r, PlayerRef player, ReliableKey key, ReadOnlySpan<byte> data) { }
        public void OnReliableDataProgress(NetworkRunner r, PlayerRef player, ReliableKey key, float progress) { }
        public void OnSceneLoadDone(NetworkRunner r) { }
        public void OnSceneLoadStart(NetworkRunner r) { }
        public void OnObjectEnterAOI(NetworkRunner r, NetworkObject obj, PlayerRef player) { }
        public void OnObjectExitAOI(NetworkRunner r, NetworkObject obj, PlayerRef player) { }
    }
}

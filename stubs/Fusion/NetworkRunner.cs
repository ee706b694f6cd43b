// Stand-in for Photon Fusion 2's NetworkRunner in host mode: the host listens on loopback TCP and a
// client connects to the host of its session name; there is no Photon relay in between.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Fusion.Sockets;
using UnityEngine;

namespace Fusion
{
    public sealed class NetworkRunner : MonoBehaviour
    {
        // Every message on the wire is [int32 length][byte kind][payload].
        enum Msg : byte { Join, Welcome, Refused, NotFound, Joined, Left, Spawn, State, Input, Ping, Pong }

        // One TCP link: the host keeps one per guest, a client one to its host.
        sealed class Peer
        {
            public TcpClient tcp;
            public NetworkStream stream;
            public bool accepted;
            public PlayerRef player;
            public readonly Queue<byte[]> inputs = new Queue<byte[]>();
        }

        public bool ProvideInput { get; set; }
        public bool IsServer { get; private set; }
        public PlayerRef LocalPlayer { get; private set; }
        /// <summary>
        /// Unity's fixed step here; in Fusion it is the length of one tick at the runner's tick
        /// rate.
        /// </summary>
        public float DeltaTime => Time.fixedDeltaTime;
        public IEnumerable<PlayerRef> ActivePlayers => players;

        readonly List<INetworkRunnerCallbacks> callbacks = new List<INetworkRunnerCallbacks>();
        readonly List<PlayerRef> players = new List<PlayerRef>();
        readonly List<PlayerRef> toAnnounce = new List<PlayerRef>();
        readonly List<Peer> peers = new List<Peer>();
        readonly List<NetworkObject> objects = new List<NetworkObject>();
        readonly Dictionary<PlayerRef, byte[]> tickInputs = new Dictionary<PlayerRef, byte[]>();
        // Socket threads queue their news here; the runner handles it on the main thread.
        readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        TaskCompletionSource<StartGameResult> start;
        TcpListener listener;
        string session;
        volatile bool closed;
        bool running, counted;
        // Online play runs at real time, so both processes tick at the same rate; the player's own
        // setting comes back when the last runner closes.
        static int online;
        static bool realTimeBefore;
        int nextPlayer = 2, nextObject = 1, updates, announceAt;
        long pingSent;
        double rtt;

        public void AddCallbacks(params INetworkRunnerCallbacks[] list) => callbacks.AddRange(list);

        public Task<StartGameResult> StartGame(StartGameArgs args)
        {
            start = new TaskCompletionSource<StartGameResult>();
            if (online++ == 0) realTimeBefore = EngineHost.RealTime;
            EngineHost.RealTime = counted = true;
            var host = Environment.GetEnvironmentVariable("TEDDY_RELAY_HOST");
            if (string.IsNullOrWhiteSpace(host)) host = "127.0.0.1";
            // A null session name becomes the empty name here, so all such games meet on one port.
            // Fusion instead makes up a random session name.
            session = args.SessionName ?? "";
            var port = PortFor(session);
            if (args.GameMode == GameMode.Host) Listen(host, port);
            else Task.Run(() => Connect(host, port));
            return start.Task;
        }

        // The port is TEDDY_RELAY_PORT, or else a stable hash of the session name into 20000-29999.
        static int PortFor(string session)
        {
            if (int.TryParse(Environment.GetEnvironmentVariable("TEDDY_RELAY_PORT"), out var port)) return port;
            uint h = 2166136261;
            foreach (var c in session ?? "") h = (h ^ c) * 16777619;
            return 20000 + (int)(h % 10000);
        }

        static IPAddress Address(string host) => IPAddress.TryParse(host, out var ip) ? ip
            : Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);

        void Listen(string host, int port)
        {
            try
            {
                listener = new TcpListener(Address(host), port);
                listener.Start();
            }
            catch (SocketException)
            {
                // Someone already hosts this session name.
                inbox.Enqueue(() => Complete(ShutdownReason.GameIdAlreadyExists));
                return;
            }
            var l = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var peer = Link(l.AcceptTcpClient());
                        inbox.Enqueue(() => peers.Add(peer));
                        new Thread(() => Read(peer)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            inbox.Enqueue(() =>
            {
                IsServer = running = true;
                LocalPlayer = new PlayerRef(1);
                Announce(LocalPlayer);
                Complete(ShutdownReason.Ok);
            });
        }

        void Connect(string host, int port)
        {
            var tcp = new TcpClient();
            try { tcp.Connect(Address(host), port); }
            catch (SocketException)
            {
                tcp.Dispose();
                inbox.Enqueue(() => Complete(ShutdownReason.GameNotFound));
                return;
            }
            if (closed) { tcp.Dispose(); return; }
            var peer = Link(tcp);
            inbox.Enqueue(() =>
            {
                peers.Add(peer);
                Send(peer, Msg.Join, w => w.Write(session));
            });
            Read(peer);
        }

        static Peer Link(TcpClient tcp)
        {
            tcp.NoDelay = true;
            return new Peer { tcp = tcp, stream = tcp.GetStream() };
        }

        // Blocking reads on the calling background thread until the link closes.
        void Read(Peer peer)
        {
            try
            {
                var head = new byte[4];
                while (true)
                {
                    peer.stream.ReadExactly(head);
                    var body = new byte[BitConverter.ToInt32(head)];
                    peer.stream.ReadExactly(body);
                    inbox.Enqueue(() => Receive(peer, body));
                }
            }
            catch (Exception) { inbox.Enqueue(() => Lost(peer)); }
        }

        void Send(Peer peer, Msg kind, Action<BinaryWriter> write = null)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            w.Write((byte)kind);
            write?.Invoke(w);
            var buffer = ms.GetBuffer();
            BitConverter.TryWriteBytes(buffer.AsSpan(0, 4), (int)ms.Length - 4);
            // A broken link is noticed by its reader.
            try { peer.stream.Write(buffer, 0, (int)ms.Length); } catch (Exception) { }
        }

        void Broadcast(Msg kind, Action<BinaryWriter> write)
        {
            foreach (var p in peers.ToArray())
                if (p.accepted) Send(p, kind, write);
        }

        void Receive(Peer peer, byte[] body)
        {
            var r = new BinaryReader(new MemoryStream(body));
            switch ((Msg)r.ReadByte())
            {
                case Msg.Join: Request(peer, r.ReadString()); break;
                case Msg.Input:
                    if (!peer.accepted) break;
                    peer.inputs.Enqueue(r.ReadBytes(body.Length - 1));
                    // A client that got ahead drops its oldest inputs rather than lag further.
                    while (peer.inputs.Count > 5) peer.inputs.Dequeue();
                    break;
                case Msg.Ping: var sent = r.ReadInt64(); Send(peer, Msg.Pong, w => w.Write(sent)); break;
                case Msg.Pong: rtt = (Stopwatch.GetTimestamp() - r.ReadInt64()) / (double)Stopwatch.Frequency; break;
                case Msg.Welcome:
                    LocalPlayer = new PlayerRef(r.ReadInt32());
                    for (int i = r.ReadInt32(); i > 0; i--) Announce(new PlayerRef(r.ReadInt32()));
                    Announce(LocalPlayer);
                    running = true;
                    Complete(ShutdownReason.Ok);
                    break;
                case Msg.Refused:
                    Fire(c => c.OnConnectFailed(this, default, NetConnectFailedReason.ServerRefused));
                    Complete(ShutdownReason.ConnectionRefused);
                    break;
                case Msg.NotFound: Complete(ShutdownReason.GameNotFound); break;
                case Msg.Joined: Join(new PlayerRef(r.ReadInt32())); break;
                case Msg.Left: Leave(new PlayerRef(r.ReadInt32())); break;
                case Msg.Spawn: SpawnCopy(r); break;
                case Msg.State:
                    var id = r.ReadInt32();
                    var o = objects.Find(x => x.id == id);
                    if (o) NetworkedState.Read(r, o);
                    break;
            }
        }

        // Host: a guest asks to join; the callbacks accept or refuse it. A guest of another session
        // (ports can collide, TEDDY_RELAY_PORT is one for all) finds no such game here.
        void Request(Peer peer, string name)
        {
            var found = name == session;
            var request = new NetworkRunnerCallbackArgs.ConnectRequest();
            // The client never sends a connection token, so the callback always gets null. Fusion
            // passes the token from the client's StartGameArgs.
            if (found) Fire(c => c.OnConnectRequest(this, request, null));
            if (!found || !request.accepted)
            {
                Send(peer, found ? Msg.Refused : Msg.NotFound);
                peers.Remove(peer);
                peer.tcp.Close();
                return;
            }
            peer.accepted = true;
            peer.player = new PlayerRef(nextPlayer++);
            Send(peer, Msg.Welcome, w =>
            {
                w.Write(peer.player.id);
                w.Write(players.Count);
                foreach (var p in players) w.Write(p.id);
            });
            foreach (var o in objects) Send(peer, Msg.Spawn, w => WriteSpawn(w, o));
            foreach (var p in peers)
                if (p != peer && p.accepted) Send(p, Msg.Joined, w => w.Write(peer.player.id));
            Join(peer.player);
        }

        // A link closed: on the host a guest left, on a client the host is gone.
        void Lost(Peer peer)
        {
            if (!peers.Remove(peer)) return;
            if (IsServer)
            {
                if (!peer.accepted) return;
                Broadcast(Msg.Left, w => w.Write(peer.player.id));
                Leave(peer.player);
            }
            else if (start != null) Complete(ShutdownReason.ConnectionRefused);
            else
            {
                Fire(c => c.OnDisconnectedFromServer(this, NetDisconnectReason.ByRemote));
                Shutdown(false, ShutdownReason.GameClosed);
            }
        }

        // Players known at start are announced a frame after StartGame's task completes, so its
        // continuation runs first, as with Fusion.
        void Announce(PlayerRef player)
        {
            toAnnounce.Add(player);
            announceAt = updates + 2;
        }

        void Join(PlayerRef player)
        {
            players.Add(player);
            Fire(c => c.OnPlayerJoined(this, player));
        }

        void Leave(PlayerRef player)
        {
            players.Remove(player);
            tickInputs.Remove(player);
            Fire(c => c.OnPlayerLeft(this, player));
        }

        void Complete(ShutdownReason reason)
        {
            var task = start;
            start = null;
            if (reason != ShutdownReason.Ok) Close();
            task?.SetResult(new StartGameResult(reason));
        }

        void Fire(Action<INetworkRunnerCallbacks> call)
        {
            foreach (var c in callbacks.ToArray()) call(c);
        }

        /// <summary>
        /// Copies are placed at the prefab's own position and rotation and get no input authority.
        /// Fusion's Spawn also takes an optional position, rotation and input authority.
        /// </summary>
        public NetworkObject Spawn(NetworkObject prefab)
        {
            var o = Create(prefab, nextObject++, prefab.name, true);
            foreach (var b in o.behaviours) b.Spawned();
            Broadcast(Msg.Spawn, w => WriteSpawn(w, o));
            return o;
        }

        static void WriteSpawn(BinaryWriter w, NetworkObject o)
        {
            w.Write(o.id);
            w.Write(o.prefabName);
            NetworkedState.Write(w, o);
        }

        // Client: the host spawned an object; make the same prefab (a Resources asset under its name).
        void SpawnCopy(BinaryReader r)
        {
            var id = r.ReadInt32();
            var name = r.ReadString();
            var prefab = Resources.Load<NetworkObject>(name);
            if (!prefab) { Debug.LogError("NetworkRunner: no Resources prefab named " + name); return; }
            var o = Create(prefab, id, name, false);
            NetworkedState.Read(r, o);
            foreach (var b in o.behaviours) b.Spawned();
        }

        // A copy of the prefab, registered under id with its behaviours bound to this runner.
        NetworkObject Create(NetworkObject prefab, int id, string prefabName, bool authority)
        {
            var o = Instantiate(prefab, prefab.transform.position, prefab.transform.rotation);
            o.id = id;
            o.prefabName = prefabName;
            o.behaviours = o.GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (var b in o.behaviours)
            {
                b.Runner = this;
                b.HasStateAuthority = authority;
            }
            objects.Add(o);
            return o;
        }

        public bool TryGetInputForPlayer<T>(PlayerRef player, out T input) where T : unmanaged, INetworkInput
        {
            if (tickInputs.TryGetValue(player, out var data) && data.Length >= Unsafe.SizeOf<T>())
            {
                input = MemoryMarshal.Read<T>(data);
                return true;
            }
            input = default;
            return false;
        }

        // Seconds; a client measures it with pings, the host's own is zero.
        public double GetPlayerRtt(PlayerRef player) => !IsServer && player == LocalPlayer ? rtt : 0;

        void Pump()
        {
            while (!closed && inbox.TryDequeue(out var action)) action();
        }

        // One network tick per fixed step.
        void FixedUpdate()
        {
            Pump();
            if (!running) return;
            tickInputs.Clear();
            if (ProvideInput)
            {
                var input = new NetworkInput();
                Fire(c => c.OnInput(this, input));
                if (input.data != null)
                {
                    if (IsServer) tickInputs[LocalPlayer] = input.data;
                    else if (peers.Count > 0) Send(peers[0], Msg.Input, w => w.Write(input.data));
                }
            }
            // Clients stop here and never call FixedUpdateNetwork, so there is no client
            // prediction or resimulation, unlike Fusion, where clients also simulate ticks.
            if (!IsServer) return;
            foreach (var p in peers)
                if (p.accepted && p.inputs.Count > 0) tickInputs[p.player] = p.inputs.Dequeue();
            foreach (var b in Behaviours())
                if (running && b && b.HasStateAuthority) b.FixedUpdateNetwork();
            // Every tick sends each object's full state to every accepted guest, whereas Fusion
            // sends only what changed.
            foreach (var o in objects.ToArray())
                if (o) Broadcast(Msg.State, w => { w.Write(o.id); NetworkedState.Write(w, o); });
        }

        void Update()
        {
            Pump();
            if (!running) return;
            updates++;
            if (toAnnounce.Count > 0 && updates >= announceAt)
            {
                var list = toAnnounce.ToArray();
                toAnnounce.Clear();
                foreach (var p in list) Join(p);
            }
            if (!IsServer && peers.Count > 0 && Stopwatch.GetElapsedTime(pingSent).TotalSeconds > 0.5)
            {
                pingSent = Stopwatch.GetTimestamp();
                Send(peers[0], Msg.Ping, w => w.Write(pingSent));
            }
            foreach (var b in Behaviours())
                if (running && b) b.Render();
        }

        NetworkBehaviour[] Behaviours() => objects.Where(o => o).SelectMany(o => o.behaviours).ToArray();

        /// <summary>
        /// All the work is done before returning, so the task is already complete. In Fusion,
        /// Shutdown finishes asynchronously and its task completes later.
        /// </summary>
        public Task Shutdown(bool destroyGameObject = true, ShutdownReason shutdownReason = ShutdownReason.Ok)
        {
            if (!closed)
            {
                Close();
                Fire(c => c.OnShutdown(this, shutdownReason));
            }
            if (destroyGameObject && this) Destroy(gameObject);
            return Task.CompletedTask;
        }

        // Closes the links (the other side notices) and despawns this runner's objects.
        void Close()
        {
            if (closed) return;
            closed = true;
            running = false;
            listener?.Stop();
            foreach (var p in peers) p.tcp.Close();
            peers.Clear();
            players.Clear();
            foreach (var o in objects)
                if (o) Destroy(o.gameObject);
            objects.Clear();
            if (counted && --online == 0) EngineHost.RealTime = realTimeBefore;
            if (start != null) Complete(ShutdownReason.OperationCanceled);
        }

        void OnDestroy() => Close();
    }
}

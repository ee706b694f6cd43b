// Stand-in for Photon Fusion 2's small types: player refs, networked structs, start arguments, callbacks.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Fusion.Photon.Realtime;
using Fusion.Sockets;
using UnityEngine;

namespace Fusion
{
    /// <summary>
    /// Fusion's small value types and callback contracts for the game to compile against. A tick's
    /// input travels as the bytes of an unmanaged struct. Players are bare ints compared by value.
    /// A StartGameResult is Ok only for ShutdownReason.Ok.
    /// </summary>
    public interface INetworkStruct { }

    public interface INetworkInput : INetworkStruct { }

    // Marks a property the host carries to the clients after every tick (by the value's raw bytes).
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NetworkedAttribute : Attribute { }

    // Four bytes on the wire, as the game's explicit layouts expect.
    [StructLayout(LayoutKind.Sequential)]
    public struct NetworkBool
    {
        int value;

        public static implicit operator bool(NetworkBool b) => b.value != 0;
        public static implicit operator NetworkBool(bool b) => new NetworkBool { value = b ? 1 : 0 };
        public override string ToString() => (value != 0).ToString();
    }

    public readonly struct PlayerRef : IEquatable<PlayerRef>
    {
        internal readonly int id;

        internal PlayerRef(int id) => this.id = id;
        public bool Equals(PlayerRef other) => id == other.id;
        public override bool Equals(object obj) => obj is PlayerRef p && p.id == id;
        public override int GetHashCode() => id;
        public static bool operator ==(PlayerRef a, PlayerRef b) => a.id == b.id;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a.id != b.id;
        public override string ToString() => "[Player:" + id + "]";
    }

    // The input a runner provides for one tick; OnInput fills it with Set.
    public sealed class NetworkInput
    {
        internal byte[] data;

        public void Set<T>(T input) where T : unmanaged, INetworkInput => data = NetworkedState.Bytes(input);
    }

    /// <summary>
    /// This stub has only Host and Client, numbered 0 and 1, unlike Fusion, whose GameMode also has
    /// Single, Shared, Server and AutoHostOrClient.
    /// </summary>
    public enum GameMode { Host, Client }

    public enum ShutdownReason { Ok, OperationCanceled, GameNotFound, GameIdAlreadyExists, ConnectionRefused, GameClosed }

    public struct StartGameArgs
    {
        public GameMode GameMode;
        public string SessionName;
        public int? PlayerCount;
        public bool? IsVisible;
        public bool? EnableClientSessionCreation;
        public FusionAppSettings CustomPhotonAppSettings;
        public INetworkSceneManager SceneManager;
    }

    public sealed class StartGameResult
    {
        public ShutdownReason ShutdownReason { get; }
        public bool Ok => ShutdownReason == ShutdownReason.Ok;

        internal StartGameResult(ShutdownReason reason) => ShutdownReason = reason;
    }

    public interface INetworkSceneManager { }

    // The game keeps the scene it is in; this only fills StartGameArgs.SceneManager.
    public class NetworkSceneManagerDefault : MonoBehaviour, INetworkSceneManager { }

    public static class NetworkRunnerCallbackArgs
    {
        public sealed class ConnectRequest
        {
            // Accepted unless a callback refuses, as when nobody answers the request.
            internal bool accepted = true;

            public void Accept() => accepted = true;
            public void Refuse() => accepted = false;
        }
    }

    // Types that only appear in callback signatures.
    public struct SimulationMessagePtr { }
    public sealed class SessionInfo { }
    public sealed class HostMigrationToken { }

    public interface INetworkRunnerCallbacks
    {
        void OnInput(NetworkRunner runner, NetworkInput input);
        void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input);
        void OnPlayerJoined(NetworkRunner runner, PlayerRef player);
        void OnPlayerLeft(NetworkRunner runner, PlayerRef player);
        void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason);
        void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token);
        void OnConnectedToServer(NetworkRunner runner);
        void OnDisconnectedFromServer(NetworkRunner runner, NetDisconnectReason reason);
        void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason);
        void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message);
        void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList);
        void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data);
        void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken);
        void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ReadOnlySpan<byte> data);
        void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, ReliableKey key, float progress);
        void OnSceneLoadDone(NetworkRunner runner);
        void OnSceneLoadStart(NetworkRunner runner);
        void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player);
        void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player);
    }
}

namespace Fusion.Sockets
{
    public struct NetAddress { }

    public struct ReliableKey { }

    public enum NetDisconnectReason { ByRemote }

    public enum NetConnectFailedReason { ServerRefused }
}

namespace Fusion.Photon.Realtime
{
    public sealed class FusionAppSettings
    {
        public string AppIdFusion;
        public string FixedRegion;

        public FusionAppSettings GetCopy() => (FusionAppSettings)MemberwiseClone();
    }

    public sealed class PhotonAppSettings
    {
        /// <summary>
        /// Here Global is a fresh instance whose AppIdFusion and FixedRegion are null, unlike
        /// Fusion, where it is the project's configured settings asset.
        /// </summary>
        public static PhotonAppSettings Global { get; } = new PhotonAppSettings();
        public FusionAppSettings AppSettings = new FusionAppSettings();
    }
}

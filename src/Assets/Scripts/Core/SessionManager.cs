using UnityEngine;

namespace TeddyGame
{
    /// Owns the offline sandbox, supplies the selected sessions with local input, and keeps
    /// one MatchManager authoritative for all rules.
    public sealed class SessionManager : MonoBehaviour
    {
        public MatchManager match;
        public LocalPlayerInput input;
        public Role localRole;
        public bool offline;
        public bool connected;
        public bool otherConnected;
        public bool busy;
        [Tooltip("Offline only: the AI drives the Human even when the local player is the Human, and the camera rides along.")]
        public bool watchBot;
        public float ping;
        public string sessionCode = "TEDDY01";
        public string status = "Host is Human. Guest is Teddy.";
        public string appId = "";

        public readonly HumanBot bot = new HumanBot();
        public INetworkSession network;
        public bool IsHost => offline || network != null && network.IsHost;

        /// <summary>
        /// The PhotonAppId resource overrides the inspector appId. Only the first concrete
        /// INetworkSession type in the assembly is attached. If there is none, network stays null
        /// and Connect reports the missing SDK.
        /// </summary>
        void Start()
        {
            // The Photon App ID may ship as a Resources text asset.
            var resourceAppId = Resources.Load<TextAsset>("PhotonAppId");
            if (resourceAppId) appId = resourceAppId.text.Trim();
            // Use the first network session implementation present in this build.
            foreach (var type in GetType().Assembly.GetTypes())
                if (typeof(INetworkSession).IsAssignableFrom(type) && !type.IsInterface && !type.IsAbstract)
                { network = (INetworkSession)gameObject.AddComponent(type); network.Initialize(this); break; }
        }

        /// Start no-network play. Watch mode hands the Human to the bot while the camera rides along.
        public void Offline(Role role = Role.Human, bool watch = false)
        {
            // Teddy can only be chosen while the match has Teddy enabled; otherwise the player is
            // the Human.
            offline = true; connected = otherConnected = true; localRole = match.TeddyEnabled ? role : Role.Human;
            watchBot = watch;
            match.IsAuthority = true; match.StartMatch(); input.ResetLook();
        }

        /// <summary>
        /// Offline, the bot drives the Human whenever the local player is Teddy or watch mode is
        /// on.
        /// </summary>
        public bool BotPlaysHuman => offline && (localRole != Role.Human || watchBot);

        /// Starts a networked session. The host plays the Human and owns the match object;
        /// the guest plays Teddy.
        public void Connect(bool host)
        {
            if (busy) return;
            if (!GameUI.OnlineAllowed()) { status = GameUI.OfflineOnly; return; }
            if (network == null) { status = "Fusion 2 SDK is not installed. Offline validation is available."; return; }
            if (string.IsNullOrWhiteSpace(appId)) { status = "Enter your Fusion App ID first."; return; }
            offline = false; busy = true; localRole = host ? Role.Human : Role.Teddy;
            // Trimming and upper-casing let both peers type the code in any case and still meet.
            network.Connect(host, sessionCode.Trim().ToUpperInvariant(), appId.Trim());
        }

        /// Host restarts the shared round after the guest has joined.
        public void StartRound()
        {
            if (offline) match.StartMatch();
            else network?.StartRound();
            input.ResetLook();
        }

        /// Shuts down the shared runner and restores offline sandbox state.
        public void Leave()
        {
            network?.Disconnect();
            // Authority returns to the local match so offline play works after leaving.
            connected = otherConnected = busy = offline = input.menuOpen = false; match.IsAuthority = true; match.ResetRound(false); status = "Disconnected.";
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }

        void FixedUpdate()
        {
            // Offline only; networked ticks run in FusionMatchState.FixedUpdateNetwork.
            if (!offline || !connected) return;
            var local = input.Consume();
            var human = BotPlaysHuman ? bot.Think(match, Time.fixedDeltaTime) : localRole == Role.Human ? local : Idle(match.State.human);
            var teddy = localRole == Role.Teddy ? local : Idle(match.State.teddy);
            match.Tick(human, teddy, Time.fixedDeltaTime);
        }

        /// <summary>
        /// Holds the actor's current look angles so an undriven actor does not turn.
        /// </summary>
        static PlayerCommand Idle(ActorState actor) => new PlayerCommand { yaw = actor.yaw, pitch = actor.pitch };
    }
}

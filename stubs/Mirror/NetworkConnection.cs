// Stand-in for the networking library's connection base (Mirror.NetworkConnection), written from this project's calls.
namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;

        /// <summary>Set by the authenticator's accept; handlers that require authentication check it.</summary>
        public bool isAuthenticated;

        /// <summary>Free slot for the authenticator's result.</summary>
        public object authenticationData;

        internal bool isReady;

        internal NetworkConnection(int connectionId)
        {
            this.connectionId = connectionId;
        }

        /// <summary>The connection's player object, set by NetworkServer.AddPlayerForConnection.</summary>
        public NetworkIdentity identity { get; internal set; }

        public abstract void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage;

        public abstract void Disconnect();
    }
}

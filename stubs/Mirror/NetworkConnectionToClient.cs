// Stand-in for the networking library's server-side connection (Mirror.NetworkConnectionToClient), written from this project's calls.
namespace Mirror
{
    /// <summary>
    /// The server's end of one client's connection. Id 0 is the host's own client
    /// (StartHost); others count up from 1.
    /// </summary>
    public class NetworkConnectionToClient : NetworkConnection
    {
        internal readonly LoopbackLink link;

        internal NetworkConnectionToClient(int connectionId, string address, LoopbackLink link) : base(connectionId)
        {
            this.address = address;
            this.link = link;
        }

        /// <summary>The client's address: "localhost" for the host's own client, else the loopback IP it used.</summary>
        public string address { get; }

        /// <summary>Queues the message; the client's handler gets it in a later frame.</summary>
        public override void Send<T>(T message, int channelId = Channels.Reliable)
        {
            link.SendToClient(message);
        }

        /// <summary>
        /// Closes the connection. Messages already sent still reach the client; in the next frame
        /// the server drops the connection (OnServerDisconnect) and the client sees the disconnect.
        /// </summary>
        public override void Disconnect()
        {
            isReady = false;
            link.CloseFromServer();
        }

        public override string ToString()
        {
            return $"connection({connectionId})";
        }
    }
}

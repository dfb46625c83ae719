// Stand-in for the networking library's network object id (Mirror.NetworkIdentity), written from this project's calls.
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Network identity of a GameObject. NetworkServer.AddPlayerForConnection gives it its netId
    /// (from 1 up) and owner and sets its flags.
    /// </summary>
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }

        public bool isServer { get; internal set; }

        /// <summary>True while the in-process client (NetworkClient) is ready and sees this object.</summary>
        public bool isClient { get; internal set; }

        /// <summary>True for the player object of the in-process client (NetworkClient.localPlayer).</summary>
        public bool isLocalPlayer => ReferenceEquals(NetworkClient.localPlayer, this);

        public NetworkConnectionToClient connectionToClient { get; internal set; }
    }
}

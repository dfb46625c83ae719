// Stand-in for the networking library's client (Mirror.NetworkClient), written from this project's calls.
using System;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// The process's own client, started by NetworkManager.StartClient/StartHost. Its handlers
    /// stay registered until the client stops.
    /// </summary>
    public static class NetworkClient
    {
        internal static readonly InProcessClient main = new InProcessClient(true);

        /// <summary>Set by the NetworkManager: the connection opened / closed.</summary>
        internal static Action onConnected;
        internal static Action onDisconnected;

        static NetworkClient()
        {
            Loopback.EnsureHooked();
        }

        /// <summary>
        /// Raised when the process's own client disconnects or fails to connect, whichever side
        /// closed, after the NetworkManager's OnClientDisconnect. Kept when the client stops.
        /// </summary>
        public static event Action OnDisconnectedEvent;

        /// <summary>True while connecting or connected.</summary>
        public static bool active => main.isActive;

        /// <summary>True after Ready() until the client disconnects.</summary>
        public static bool ready { get; private set; }

        /// <summary>This client's player object, set by NetworkServer.AddPlayerForConnection.</summary>
        public static NetworkIdentity localPlayer { get; internal set; }

        /// <summary>
        /// Replaces any handler for T. A handler that requires authentication receiving a message
        /// before the authenticator's ClientAccept disconnects the client.
        /// </summary>
        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            main.AddHandler(handler, requireAuthentication);
        }

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage
        {
            return main.UnregisterHandler<T>();
        }

        /// <summary>Queues the message; the server's handler gets it in a later frame.</summary>
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            main.Send(message, channelId);
        }

        /// <summary>Tells the server this client wants to see spawned objects.</summary>
        public static bool Ready()
        {
            if (ready)
            {
                Debug.LogError("[Mirror] NetworkClient is already ready.");
                return false;
            }
            if (!main.isConnected)
            {
                Debug.LogError("[Mirror] NetworkClient.Ready: not connected.");
                return false;
            }
            ready = true;
            main.Send(new ReadyMessage());
            return true;
        }

        /// <summary>Asks the server's NetworkManager for this client's player; needs Ready() first.</summary>
        public static bool AddPlayer()
        {
            if (!main.isConnected)
            {
                Debug.LogError("[Mirror] NetworkClient.AddPlayer: not connected.");
                return false;
            }
            if (!ready)
            {
                Debug.LogError("[Mirror] NetworkClient.AddPlayer: the client is not ready.");
                return false;
            }
            main.Send(new AddPlayerMessage());
            return true;
        }

        internal static void Connect(string address, ushort port)
        {
            Loopback.Connect(main, address, port, false);
        }

        internal static void ConnectHost()
        {
            Loopback.Connect(main, "localhost", 0, true);
        }

        internal static void Disconnect()
        {
            main.Disconnect();
        }

        internal static void Shutdown()
        {
            main.Clear();
            ready = false;
            localPlayer = null;
            onConnected = null;
            onDisconnected = null;
        }

        internal static void OnMainConnected()
        {
            Call(onConnected);
        }

        internal static void OnMainDisconnected()
        {
            ready = false;
            localPlayer = null;
            NetworkServer.HideFromLocalClient();
            Call(onDisconnected);
            Call(OnDisconnectedEvent);
        }

        internal static void ResetStatics()
        {
            Shutdown();
        }

        private static void Call(Action callback)
        {
            try
            {
                callback?.Invoke();
            }
            catch (Exception exception)
            {
                Debug.LogError(exception.ToString());
            }
        }
    }
}

// Stand-in for the networking library's server (Mirror.NetworkServer), written from this project's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// The in-process server: connections, message handlers and spawned objects. Handlers stay
    /// registered until Shutdown (StopServer), so they may be registered before the server starts.
    /// </summary>
    public static class NetworkServer
    {
        private static readonly Dictionary<Type, Handler> handlers = new Dictionary<Type, Handler>();
        private static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        private static int maxConnections;
        private static uint nextNetId = 1;
        private static int nextConnectionId = 1;

        static NetworkServer()
        {
            Loopback.EnsureHooked();
        }

        public static bool active { get; private set; }

        /// <summary>Open connections by connectionId; a connection leaves when it disconnects.</summary>
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        internal static ushort listenPort;

        /// <summary>Set by the NetworkManager: a connection opened / closed.</summary>
        internal static Action<NetworkConnectionToClient> OnConnectedEvent;
        internal static Action<NetworkConnectionToClient> OnDisconnectedEvent;

        internal static bool HasRoom => connections.Count < maxConnections;

        /// <summary>
        /// Replaces any handler for T. A handler that requires authentication is only called for
        /// an authenticated connection; for any other the connection is dropped.
        /// </summary>
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            // An old handler for T is replaced silently here; Mirror's RegisterHandler logs a
            // warning when T already has one and points to ReplaceHandler.
            handlers[typeof(T)] = new Handler { Invoke = (conn, message) => handler(conn, (T)message), RequireAuthentication = requireAuthentication };
        }

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage
        {
            return handlers.Remove(typeof(T));
        }

        /// <summary>Sends to every connection, authenticated or not.</summary>
        public static void SendToAll<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (!active)
            {
                Debug.LogWarning($"[Mirror] SendToAll {typeof(T).Name}: the server is not active.");
                return;
            }
            foreach (NetworkConnectionToClient connection in connections.Values.ToArray())
            {
                connection.Send(message, channelId);
            }
        }

        /// <summary>
        /// Makes player the connection's player object: marks the connection ready, gives the
        /// object the next netId and its owner, makes it the NetworkClient.localPlayer when the
        /// connection is the in-process client's, then calls OnStartServer on its
        /// NetworkBehaviours, and OnStartClient / OnStartLocalPlayer when the in-process client
        /// sees it. False when the object has no NetworkIdentity or the connection has a player.
        /// </summary>
        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player == null ? null : player.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogWarning($"[Mirror] AddPlayerForConnection: {player?.name} has no NetworkIdentity.");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.Log($"[Mirror] AddPlayerForConnection: {conn} already has a player.");
                return false;
            }
            conn.identity = identity;
            identity.connectionToClient = conn;
            if (IsLocalClient(conn))
            {
                NetworkClient.localPlayer = identity;
            }
            SetClientReady(conn);
            Spawn(identity);
            return true;
        }

        internal static void Listen(int maxConns, ushort port)
        {
            maxConnections = maxConns;
            listenPort = port;
            active = true;
            RegisterHandler<ReadyMessage>((conn, message) => SetClientReady(conn), true);
            RegisterHandler<CommandMessage>(OnCommandMessage, true);
        }

        /// <summary>
        /// Drops every connection at once (each gets OnServerDisconnect), destroys what is still
        /// spawned and clears connections and handlers.
        /// </summary>
        internal static void Shutdown()
        {
            if (active)
            {
                Loopback.CloseAllServerSides();
            }
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                Unspawn(identity);
            }
            active = false;
            listenPort = 0;
            handlers.Clear();
            connections.Clear();
            spawned.Clear();
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
        }

        internal static void OnConnected(LoopbackLink link, string address)
        {
            NetworkConnectionToClient conn = new NetworkConnectionToClient(link.host ? 0 : nextConnectionId++, address, link);
            link.server = conn;
            connections[conn.connectionId] = conn;
            Call(OnConnectedEvent, conn);
        }

        internal static void OnDisconnected(NetworkConnectionToClient conn)
        {
            conn.isReady = false;
            connections.Remove(conn.connectionId);
            if (OnDisconnectedEvent != null)
            {
                Call(OnDisconnectedEvent, conn);
            }
            else
            {
                DestroyPlayerForConnection(conn);
            }
        }

        /// <summary>
        /// An unknown message, or one that needs authentication from an unauthenticated
        /// connection, drops the connection; so does an exception in the handler.
        /// </summary>
        internal static void HandleMessage(NetworkConnectionToClient conn, object message, Type type)
        {
            if (!active)
            {
                return;
            }
            if (!handlers.TryGetValue(type, out Handler handler))
            {
                Debug.LogWarning($"[Mirror] Disconnecting {conn}: no handler registered for {type.Name}.");
                conn.Disconnect();
                return;
            }
            if (handler.RequireAuthentication && !conn.isAuthenticated)
            {
                Debug.LogWarning($"[Mirror] Disconnecting {conn}: {type.Name} requires authentication.");
                conn.Disconnect();
                return;
            }
            try
            {
                handler.Invoke(conn, message);
            }
            catch (Exception exception)
            {
                Debug.LogError($"[Mirror] Disconnecting {conn}: handler for {type.Name} threw {exception}");
                conn.Disconnect();
            }
        }

        /// <summary>When the in-process client's connection becomes ready it sees every spawned object.</summary>
        internal static void SetClientReady(NetworkConnectionToClient conn)
        {
            if (conn.isReady)
            {
                return;
            }
            conn.isReady = true;
            if (IsLocalClient(conn))
            {
                foreach (NetworkIdentity identity in spawned.Values.ToArray())
                {
                    ShowToLocalClient(identity);
                }
            }
        }

        /// <summary>Unspawns the connection's player (OnStopServer) and destroys it at the end of the frame.</summary>
        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            // Only the player object is removed here; Mirror's DestroyPlayerForConnection also
            // destroys every other object the connection owns and removes the connection from
            // observers.
            NetworkIdentity identity = conn.identity;
            conn.identity = null;
            if (!(identity is null))
            {
                Unspawn(identity);
            }
        }

        /// <summary>The in-process client left: no object is on a client any more.</summary>
        internal static void HideFromLocalClient()
        {
            // No OnStopClient callbacks run as objects leave the in-process client in this stub.
            foreach (NetworkIdentity identity in spawned.Values)
            {
                identity.isClient = false;
            }
        }

        internal static void ClearDirtyBits()
        {
            if (!active)
            {
                return;
            }
            foreach (NetworkIdentity identity in spawned.Values)
            {
                if (identity == null)
                {
                    continue;
                }
                foreach (NetworkBehaviour behaviour in identity.gameObject.GetComponents<NetworkBehaviour>())
                {
                    behaviour.ClearSyncVarDirtyBits();
                }
            }
        }

        internal static void ResetStatics()
        {
            active = false;
            listenPort = 0;
            maxConnections = 0;
            handlers.Clear();
            connections.Clear();
            spawned.Clear();
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            nextNetId = 1;
            nextConnectionId = 1;
        }

        private static bool IsLocalClient(NetworkConnectionToClient conn)
        {
            return ReferenceEquals(conn.link.client, NetworkClient.main) && ReferenceEquals(NetworkClient.main.link, conn.link);
        }

        private static void Spawn(NetworkIdentity identity)
        {
            identity.netId = nextNetId++;
            spawned[identity.netId] = identity;
            identity.isServer = true;
            foreach (NetworkBehaviour behaviour in identity.gameObject.GetComponents<NetworkBehaviour>())
            {
                Call(behaviour.OnStartServer, behaviour, "OnStartServer");
            }
            NetworkConnectionToClient local = NetworkClient.main.serverConnection;
            if (local != null && local.isReady)
            {
                ShowToLocalClient(identity);
            }
        }

        private static void ShowToLocalClient(NetworkIdentity identity)
        {
            if (identity == null || identity.isClient)
            {
                return;
            }
            identity.isClient = true;
            NetworkBehaviour[] behaviours = identity.gameObject.GetComponents<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                Call(behaviour.OnStartClient, behaviour, "OnStartClient");
            }
            // OnStartAuthority is never called by this stub; Mirror also calls it on the client
            // for objects that client owns, including its player.
            if (identity.isLocalPlayer)
            {
                foreach (NetworkBehaviour behaviour in behaviours)
                {
                    Call(behaviour.OnStartLocalPlayer, behaviour, "OnStartLocalPlayer");
                }
            }
        }

        private static void Unspawn(NetworkIdentity identity)
        {
            spawned.Remove(identity.netId);
            if (identity == null)
            {
                return;
            }
            if (identity.isServer)
            {
                foreach (NetworkBehaviour behaviour in identity.gameObject.GetComponents<NetworkBehaviour>())
                {
                    Call(behaviour.OnStopServer, behaviour, "OnStopServer");
                }
            }
            // isClient is cleared without calling OnStopClient on the behaviours; Mirror calls
            // OnStopClient when an object the host client sees is destroyed.
            identity.isServer = false;
            identity.isClient = false;
            if (ReferenceEquals(NetworkClient.localPlayer, identity))
            {
                NetworkClient.localPlayer = null;
            }
            identity.connectionToClient = null;
            UnityEngine.Object.Destroy(identity.gameObject);
        }

        private static void OnCommandMessage(NetworkConnectionToClient conn, CommandMessage message)
        {
            if (!spawned.TryGetValue(message.NetId, out NetworkIdentity identity) || identity == null)
            {
                Debug.LogWarning($"[Mirror] Command {message.Function} for unknown netId {message.NetId}.");
                return;
            }
            NetworkBehaviour[] behaviours = identity.gameObject.GetComponents<NetworkBehaviour>();
            if (message.ComponentIndex < 0 || message.ComponentIndex >= behaviours.Length)
            {
                Debug.LogWarning($"[Mirror] Command {message.Function} for unknown component {message.ComponentIndex}.");
                return;
            }
            // No ownership check is made here, so any authenticated connection can call a command
            // on any spawned object; Mirror drops a command that requires authority unless it
            // comes from the object's owner connection.
            RemoteCalls.RemoteProcedureCalls.InvokeCommand(message.Function, new NetworkReader(message.Payload), behaviours[message.ComponentIndex], conn);
        }

        private static void Call(Action<NetworkConnectionToClient> callback, NetworkConnectionToClient conn)
        {
            try
            {
                callback?.Invoke(conn);
            }
            catch (Exception exception)
            {
                Debug.LogError(exception.ToString());
            }
        }

        private static void Call(Action callback, NetworkBehaviour behaviour, string name)
        {
            try
            {
                callback();
            }
            catch (Exception exception)
            {
                Debug.LogError($"[Mirror] Exception in {behaviour.GetType().Name}.{name}: {exception}");
            }
        }

        private sealed class Handler
        {
            public Action<NetworkConnectionToClient, object> Invoke;
            public bool RequireAuthentication;
        }
    }
}

// Stand-in for the networking library's manager (Mirror.NetworkManager), written from this project's calls.
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Starts and stops the in-process server and client and calls the virtual callbacks and the
    /// authenticator's, in the library's order. Server connection: OnServerAuthenticate, then
    /// (after ServerAccept) OnServerConnect; AddPlayer request: OnServerAddPlayer; close:
    /// OnServerDisconnect. Client: OnClientAuthenticate, then (after ClientAccept)
    /// OnClientConnect; close or failed connect: OnClientDisconnect.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>The last NetworkManager woken.</summary>
        public static NetworkManager singleton { get; internal set; }

        public int maxConnections = 100;
        /// <summary>
        /// sendRate is never read in this stub; in Mirror it sets how many times a second the
        /// server and client update and send.
        /// </summary>
        public int sendRate = 60;
        /// <summary>When true, OnClientConnect asks for the player itself.</summary>
        public bool autoCreatePlayer = true;
        public NetworkAuthenticator authenticator;
        /// <summary>Found on this GameObject when left empty.</summary>
        public Transport transport;
        public GameObject playerPrefab;
        /// <summary>Address StartClient connects to, at the transport's port.</summary>
        public string networkAddress = "localhost";

        private bool clientStarted;

        public virtual void Awake()
        {
            // Any later manager simply takes over singleton here; Mirror's Awake, with
            // dontDestroyOnLoad on by default, keeps the first manager, destroys later duplicates
            // and sets the active transport.
            singleton = this;
        }

        public virtual void OnDestroy()
        {
            if (ReferenceEquals(singleton, this))
            {
                singleton = null;
            }
        }

        public virtual void OnApplicationQuit()
        {
            StopClient();
            StopServer();
        }

        /// <summary>Listens on the transport's port with maxConnections.</summary>
        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("[Mirror] Server already started.");
                return;
            }
            if (!ResolveTransport())
            {
                return;
            }
            if (authenticator != null)
            {
                authenticator.manager = this;
                authenticator.OnStartServer();
            }
            NetworkServer.OnConnectedEvent = OnServerConnectInternal;
            NetworkServer.OnDisconnectedEvent = OnServerDisconnect;
            NetworkServer.Listen(maxConnections, Port);
            NetworkServer.RegisterHandler<AddPlayerMessage>(OnServerAddPlayerInternal, true);
            OnStartServer();
        }

        /// <summary>Connects to networkAddress at the transport's port; the result comes in a later frame.</summary>
        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("[Mirror] Client already started.");
                return;
            }
            if (!ResolveTransport())
            {
                return;
            }
            SetupClient();
            NetworkClient.Connect(networkAddress, Port);
            OnStartClient();
        }

        /// <summary>Server plus this process's client on connection 0, connected at once.</summary>
        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("[Mirror] Server or client already started.");
                return;
            }
            StartServer();
            if (!NetworkServer.active)
            {
                return;
            }
            SetupClient();
            OnStartClient();
            NetworkClient.ConnectHost();
        }

        public void StopServer()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            if (authenticator != null)
            {
                authenticator.OnStopServer();
            }
            OnStopServer();
            NetworkServer.Shutdown();
        }

        public void StopClient()
        {
            if (!clientStarted)
            {
                return;
            }
            clientStarted = false;
            if (authenticator != null)
            {
                authenticator.OnStopClient();
            }
            OnStopClient();
            NetworkClient.Disconnect();
            NetworkClient.Shutdown();
        }

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnServerConnect(NetworkConnectionToClient conn)
        {
        }

        /// <summary>Removes the connection's player.</summary>
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        /// <summary>Creates playerPrefab at the origin as the connection's player.</summary>
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            // The player always starts at the origin with identity rotation here; Mirror's
            // OnServerAddPlayer asks GetStartPosition and uses a registered NetworkStartPosition's
            // position and rotation when one exists, otherwise keeping the prefab's own transform.
            GameObject player = Instantiate(playerPrefab, Vector3.zero, Quaternion.identity);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        /// <summary>Makes the client ready, and asks for the player when autoCreatePlayer is set.</summary>
        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready)
            {
                NetworkClient.Ready();
            }
            if (autoCreatePlayer)
            {
                NetworkClient.AddPlayer();
            }
        }

        /// <summary>Stops the client.</summary>
        public virtual void OnClientDisconnect()
        {
            StopClient();
        }

        internal void OnServerAuthenticated(NetworkConnectionToClient conn)
        {
            conn.isAuthenticated = true;
            OnServerConnect(conn);
        }

        internal void OnClientAuthenticated()
        {
            NetworkClient.main.isAuthenticated = true;
            OnClientConnect();
        }

        private ushort Port => transport is PortTransport portTransport ? portTransport.Port : (ushort)0;

        private bool ResolveTransport()
        {
            if (transport == null)
            {
                transport = GetComponent<Transport>();
            }
            if (transport == null)
            {
                Debug.LogError("[Mirror] No Transport on the NetworkManager.");
                return false;
            }
            return true;
        }

        private void SetupClient()
        {
            clientStarted = true;
            if (authenticator != null)
            {
                authenticator.manager = this;
                authenticator.OnStartClient();
            }
            NetworkClient.onConnected = OnClientConnectInternal;
            NetworkClient.onDisconnected = OnClientDisconnect;
        }

        private void OnServerConnectInternal(NetworkConnectionToClient conn)
        {
            if (authenticator != null)
            {
                authenticator.OnServerAuthenticate(conn);
            }
            else
            {
                OnServerAuthenticated(conn);
            }
        }

        private void OnServerAddPlayerInternal(NetworkConnectionToClient conn, AddPlayerMessage message)
        {
            if (autoCreatePlayer && playerPrefab == null)
            {
                Debug.LogError("[Mirror] The PlayerPrefab is empty on the NetworkManager.");
                return;
            }
            if (autoCreatePlayer && playerPrefab.GetComponent<NetworkIdentity>() == null)
            {
                Debug.LogError("[Mirror] The PlayerPrefab does not have a NetworkIdentity.");
                return;
            }
            if (conn.identity != null)
            {
                Debug.LogError("[Mirror] There is already a player for this connection.");
                return;
            }
            OnServerAddPlayer(conn);
        }

        private void OnClientConnectInternal()
        {
            if (authenticator != null)
            {
                authenticator.OnClientAuthenticate();
            }
            else
            {
                OnClientAuthenticated();
            }
        }
    }
}

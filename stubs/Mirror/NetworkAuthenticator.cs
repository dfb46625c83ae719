// Stand-in for the networking library's authenticator base (Mirror.NetworkAuthenticator), written from this project's calls.
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Decides whether a connection may join. The NetworkManager calls OnServerAuthenticate for
    /// each new server connection and OnClientAuthenticate when its own client connects.
    /// </summary>
    public abstract class NetworkAuthenticator : MonoBehaviour
    {
        internal NetworkManager manager;

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnServerAuthenticate(NetworkConnectionToClient conn)
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnClientAuthenticate()
        {
        }

        /// <summary>Marks the connection authenticated; the manager then calls OnServerConnect.</summary>
        protected void ServerAccept(NetworkConnectionToClient conn)
        {
            if (manager != null)
            {
                manager.OnServerAuthenticated(conn);
            }
            else
            {
                conn.isAuthenticated = true;
            }
        }

        /// <summary>Disconnects the connection.</summary>
        protected void ServerReject(NetworkConnectionToClient conn)
        {
            conn.Disconnect();
        }

        /// <summary>Marks the client authenticated; the manager then calls OnClientConnect.</summary>
        protected void ClientAccept()
        {
            if (manager != null)
            {
                manager.OnClientAuthenticated();
            }
            else
            {
                NetworkClient.main.isAuthenticated = true;
            }
        }

        /// <summary>Disconnects the client.</summary>
        protected void ClientReject()
        {
            NetworkClient.main.isAuthenticated = false;
            NetworkClient.Disconnect();
        }
    }
}

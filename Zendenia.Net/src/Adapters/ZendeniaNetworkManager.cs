/*
 * Mirror network manager that registers client message handlers on client start, turns away
 * connections over the limit, and reports each connect and disconnect through the NetServices
 * callbacks. For each joining player it builds spawn data, either defaults or the optional
 * resolver's result, then instantiates and initializes the player object.
 */
using Mirror;
using UnityEngine;

namespace Zendenia.Net.Adapters
{
    public sealed class ZendeniaNetworkManager : NetworkManager
    {
        public override void OnStartClient()
        {
            ClientNetEvents.RegisterHandlers();
            base.OnStartClient();
        }

        public override void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            // Authentication data that is not an int falls back to player id 0.
            int playerId = conn.authenticationData is int authId ? authId : 0;

            PlayerSpawnInfo spawnInfo = new PlayerSpawnInfo
            {
                PlayerId = playerId,
                DisplayName = "Выживший",
                Position = Vector3.zero,
                Role = default
            };

            if(NetServices.SpawnResolver != null)
            {
                // The resolver's result replaces every default, including name, position and role.
                spawnInfo = NetServices.SpawnResolver(new NetworkConnectionInfo
                {
                    ConnectionId = conn.connectionId,
                    PlayerId = playerId,
                    Address = conn.address ?? string.Empty
                });
            }

            GameObject player = Instantiate(playerPrefab, spawnInfo.Position, Quaternion.Euler(0f, spawnInfo.Yaw, 0f));
            player.name = string.Format("Player_{0}", spawnInfo.PlayerId);

            PlayerNet playerNet = player.GetComponent<PlayerNet>();
            if(playerNet != null)
            {
                // This runs before AddPlayerForConnection, so the spawn data is applied before
                // Mirror spawns the object to clients.
                playerNet.ServerInitialize(spawnInfo);
            }

            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public override void OnServerConnect(NetworkConnectionToClient conn)
        {
            if(NetworkServer.connections.Count > maxConnections)
            {
                // A rejected connection returns early, so it never reaches base handling or the
                // PlayerConnected callback.
                conn.Disconnect();
                return;
            }

            base.OnServerConnect(conn);
            NetServices.PlayerConnected?.Invoke(conn.connectionId);
        }

        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            // Listeners are notified before base handling cleans up the connection.
            NetServices.PlayerDisconnected?.Invoke(conn.connectionId);
            base.OnServerDisconnect(conn);
        }
    }
}

using Mirror;
using UnityEngine;
using Zendenia.Bootstrap;
using Zendenia.Net.Adapters;
using Zendenia.Net.Auth;

namespace Zendenia.Examples
{
    /// <summary>
    /// Builds in code what the server scene holds: the network manager with its authenticator,
    /// transport and interest management, the player prefab, and ServerEntry.
    /// </summary>
    public static class ServerScene
    {
        public static ZendeniaNetworkManager Build()
        {
            EngineLoop.SceneName = "ServerScene";

            var prefab = new GameObject("Player");
            prefab.SetActive(false);
            prefab.AddComponent<PlayerNet>();

            var network = new GameObject("NetworkManager");
            var transport = network.AddComponent<LoopbackTransport>();
            network.AddComponent<DistanceInterestManagement>();
            var manager = network.AddComponent<ZendeniaNetworkManager>();
            manager.transport = transport;
            manager.authenticator = network.AddComponent<ZendeniaAuthenticator>();
            manager.playerPrefab = prefab;

            new GameObject("ServerEntry").AddComponent<ServerEntry>();
            return manager;
        }
    }
}

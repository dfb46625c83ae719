/*
 * Prepares a server from its configuration. LoadConfig reads command-line overrides and a
 * config.json from the data directory, and Start launches the runtime. Apply then copies the
 * connection limit, send rate, authenticator, interest range and port onto the Mirror
 * NetworkManager.
 */
using Mirror;
using Zendenia.Core.Config;
using Zendenia.Net.Auth;
using UnityEngine;

namespace Zendenia.Server
{
    public static class ServerBootstrap
    {
        public static ServerRuntime Start(ServerConfig config, NetworkManager manager)
        {
            var runtime = ServerRuntime.Start(config);
            Apply(manager, config);
            return runtime;
        }

        public static void Apply(NetworkManager manager, ServerConfig config)
        {
            if (manager == null || config == null) return;
            var queueLimit = Mathf.Max(0, config.MaxQueuedPlayers);
            // Leaves room for every player slot, every queue slot and two extra connections, so
            // MaxPlayers 30 with MaxQueuedPlayers 10 gives 42.
            manager.maxConnections = Mathf.Max(1, config.MaxPlayers) + queueLimit + 2;
            // A TickRate of 120 becomes 60, and a TickRate of 5 becomes 10.
            manager.sendRate = Mathf.Clamp(config.TickRate, 10, 60);
            // Mirror will not create a player object automatically when a client connects.
            manager.autoCreatePlayer = false;
            if (manager.authenticator == null) manager.authenticator = manager.GetComponent<ZendeniaAuthenticator>();

            var interest = manager.GetComponent<DistanceInterestManagement>();
            if (interest != null) interest.visRange = config.InterestRadius;

            var port = manager.transport as PortTransport;
            if (port != null) port.Port = (ushort)config.Port;
        }

        public static string ResolveDataDirectory(string overrideDirectory)
        {
            if (!string.IsNullOrEmpty(overrideDirectory)) return overrideDirectory;
            var parent = System.IO.Path.GetDirectoryName(Application.dataPath);
            // The folder sits next to the application's data folder, and when that folder has no
            // parent the persistent data path is used instead.
            return string.IsNullOrEmpty(parent) ? System.IO.Path.Combine(Application.persistentDataPath, "ServerData") : System.IO.Path.Combine(parent, "ServerData");
        }

        public static ServerConfig LoadConfig(string[] args)
        {
            string directory = null;
            int port = -1;
            // The loop stops one short of the end because each flag reads the argument after it,
            // so a flag given last is ignored, and a repeated flag keeps its last value.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-dataDir") directory = args[i + 1];
                if (args[i] == "-port" && int.TryParse(args[i + 1], out var parsed)) port = parsed;
            }

            var path = System.IO.Path.Combine(ResolveDataDirectory(directory), "config.json");
            var config = ServerConfig.LoadOrCreate(path);
            if (!string.IsNullOrEmpty(directory)) config.DataDirectory = directory;
            // A port that is zero, negative or unparsable leaves the port from the file unchanged.
            if (port > 0) config.Port = port;
            return config;
        }
    }
}

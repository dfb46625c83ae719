using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;
using Zendenia.Core.Config;
using Zendenia.Examples;
using Zendenia.Net.Adapters;
using Zendenia.Net.Auth;
using Zendenia.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zendenia.Tests
{
    /// <summary>
    /// The dedicated server started the way ServerHost starts it (the scene, ServerEntry, the
    /// frame loop) on a fresh folder. The engine has no command line here, so the folder is the
    /// default one: ServerData under the working folder.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public const float FrameTime = 0.05f;
        public readonly string Root;
        public readonly ServerConfig Config;
        public ZendeniaNetworkManager Manager { get; private set; }
        public ServerRuntime Runtime => ServerRuntime.Instance;
        public string DataDir => Path.Combine(Root, "ServerData");

        readonly bool client;

        /// <summary>With client set, the scene is ClientHost's: the server's objects and ClientEntry.</summary>
        public TestServer(Action<ServerConfig> configure = null, string root = null, bool client = false)
        {
            this.client = client;
            Root = root ?? Directory.CreateTempSubdirectory("zendenia-srv").FullName;
            Config = File.Exists(Path.Combine(Root, "ServerData", "config.json"))
                ? ServerConfig.LoadOrCreate(Path.Combine(Root, "ServerData", "config.json"))
                : new ServerConfig { StatusPort = FreePort(), EnableServerConsole = false };
            configure?.Invoke(Config);
            Directory.CreateDirectory(DataDir);
            Config.Save(Path.Combine(DataDir, "config.json"));
            Start();
        }

        void Start()
        {
            EngineLoop.Reset();
            Environment.CurrentDirectory = Root;
            // No test reaches the outside AI service: without a key the server keeps to its templates.
            Environment.SetEnvironmentVariable("ZENDENIA_AI_KEY", null);
            // The client keeps its profile under the user's config folder: here, the test's own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            if (client) ClientScene.Build();
            else ServerScene.Build();
            Manager = (ZendeniaNetworkManager)NetworkManager.singleton;
            Assert.True(RunUntil(() => Runtime != null && NetworkServer.active), "the server did not start");
        }

        /// <summary>Ctrl+C: OnApplicationQuit saves and shuts the runtime down.</summary>
        public void Stop()
        {
            Application.Quit();
            EngineLoop.Run(1000f);
            EngineLoop.Reset();
        }

        /// <summary>Stops and starts again on the same folder.</summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        public void Dispose() => Stop();

        public void Frames(int count, float dt = FrameTime)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(dt);
        }

        public bool RunUntil(Func<bool> done, int maxFrames = 400, float dt = FrameTime)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                EngineLoop.RunFrame(dt);
            }
            return done();
        }

        public string Console(string line)
        {
            Runtime.Commands.TryExecute(Zendenia.Core.Commands.CommandContext.Console(), line, out string reply);
            return reply;
        }

        /// <summary>The process's own client, made the way ZendeniaNetworkManager and ZendeniaAuthenticator make it.</summary>
        public PlayerNet Join(string name, string password = "", int playerId = 0, string token = "", Action<AuthResponseMessage> received = null)
        {
            AuthPayload.PlayerId = playerId;
            AuthPayload.Token = token;
            AuthPayload.PlayerName = name;
            AuthPayload.Password = password;
            AuthPayload.ResponseReceived = received;
            Manager.networkAddress = "127.0.0.1";
            Manager.StartClient();
            // What the client's WorldItemViewManager registers beside ClientNetEvents.
            NetworkClient.RegisterHandler<Zendenia.Net.Messages.WorldItemEventMessage>(_ => { }, false);
            NetworkClient.RegisterHandler<Zendenia.Net.Messages.WorldItemsSnapshotMessage>(_ => { }, false);
            // As ClientEntry does: the player is asked for once the client is ready.
            if (!RunUntil(() => NetworkClient.ready, 40)) return null;
            NetworkClient.AddPlayer();
            RunUntil(() => NetworkClient.localPlayer != null, 40);
            return NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerNet>() : null;
        }

        public RemotePlayer Connect(string name, string password = "", int playerId = 0, string token = "")
        {
            var remote = new RemotePlayer(InProcessClient.Connect("127.0.0.1", (ushort)Config.Port));
            RunUntil(() => remote.Client.isConnected, 10);
            remote.Client.Send(new AuthRequestMessage { PlayerId = playerId, Token = token, Name = name, Password = password });
            RunUntil(() => remote.Has<AuthResponseMessage>(), 40);
            if (remote.Last<AuthResponseMessage>().Code == 100)
            {
                remote.Client.AddPlayer();
                RunUntil(() => remote.Player != null, 40);
            }
            return remote;
        }

        /// <summary>A registered player on a further connection, in the world.</summary>
        public RemotePlayer Enter(string name, string password = "secret-pass")
        {
            Register(name, password);
            RemotePlayer player = Connect(name, password);
            Assert.NotNull(player.Player);
            return player;
        }

        public void Register(string name, string password)
        {
            var result = Runtime.Players.RegisterAccount(name, name.ToLowerInvariant() + "@example.org", password);
            Assert.True(result.Success, result.Error);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>A further player on its own connection, recording every message the server sends it.</summary>
    public sealed class RemotePlayer
    {
        public readonly InProcessClient Client;
        public readonly List<object> Inbox = new List<object>();

        public RemotePlayer(InProcessClient client)
        {
            Client = client;
            MethodInfo register = typeof(RemotePlayer).GetMethod(nameof(Record), BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (Type type in typeof(AuthRequestMessage).Assembly.GetTypes().Where(t => t.IsValueType && typeof(NetworkMessage).IsAssignableFrom(t)))
                register.MakeGenericMethod(type).Invoke(this, null);
        }

        void Record<T>() where T : struct, NetworkMessage => Client.RegisterHandler<T>(m => Inbox.Add(m));

        public PlayerNet Player => Client.serverConnection?.identity?.GetComponent<PlayerNet>();
        public bool Has<T>() => Inbox.OfType<T>().Any();
        public T Last<T>() => Inbox.OfType<T>().LastOrDefault();
        public IEnumerable<T> All<T>() => Inbox.OfType<T>();

        /// <summary>Runs one of PlayerNet's [Command]s through the registered remote call, as the owner.</summary>
        public void Command(string function, Action<NetworkWriter> arguments = null)
        {
            var writer = new NetworkWriter();
            arguments?.Invoke(writer);
            Client.SendCommand(Player, function, writer);
        }
    }
}

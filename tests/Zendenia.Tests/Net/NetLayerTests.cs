/*
 * Tests of the networking layer below the client UI. The first runs the CharacterMover step
 * against an AabbGrid, and the second checks that the Mirror authenticator refuses a login with a
 * reason the client receives. That test builds a NetworkManager on a loopback transport by hand
 * and pumps EngineLoop frames itself, resetting EngineLoop before and after.
 */
using Mirror;
using UnityEngine;
using Xunit;
using Zendenia.Core.Math;
using Zendenia.Core.Physics;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Auth;

namespace Zendenia.Tests.Net
{
    public class NetLayerTests
    {
        [Fact]
        public void MovementStopsAtAWallAndLandsOnTheGround()
        {
            var grid = new AabbGrid(4f);
            // The box's near face lies at x = 2, and the first assertion measures the stopping
            // point against that face.
            grid.Add(new Aabb(new Vec3(2f, 0f, -5f), new Vec3(3f, 3f, 5f)));
            MoveSettings settings = MoveSettings.Default;

            // Yaw 90 walks along +X, into the wall.
            MoveState state = MoveState.At(new Vec3(0f, 0f, 0f));
            var walk = new MoveInput { MoveZ = 1f, Yaw = 90f };
            // 120 steps of 1/30 s give four seconds of walking, which is enough to reach the wall
            // from the origin.
            for (int i = 0; i < 120; i++) state = CharacterMover.Step(state, walk, settings, grid, 0f, 1f / 30f);
            Assert.True(state.Grounded);
            // The body must stop about one radius short of the face, within a tolerance of 0.01.
            Assert.InRange(state.Position.X, 1.5f, 2f - settings.Radius + 0.01f);

            // A fall from 10 m ends on the floor.
            state = MoveState.At(new Vec3(-3f, 10f, 0f));
            // With no input the body falls from a height of 10, away from the box, and must come
            // to rest at y 0 with x unchanged.
            for (int i = 0; i < 120; i++) state = CharacterMover.Step(state, new MoveInput(), settings, grid, 0f, 1f / 30f);
            Assert.True(state.Grounded);
            Assert.Equal(0f, state.Position.Y, 3);
            Assert.Equal(-3f, state.Position.X, 3);
        }

        [Fact]
        public void AuthenticatorRejectsWhileTheServerIsStartingAndTheClientHearsWhy()
        {
            EngineLoop.Reset();
            NetServices.AuthHandler = null;
            var network = new GameObject("NetworkManager");
            var transport = network.AddComponent<LoopbackTransport>();
            var manager = network.AddComponent<ZendeniaNetworkManager>();
            manager.transport = transport;
            manager.authenticator = network.AddComponent<ZendeniaAuthenticator>();
            manager.StartServer();

            string failed = null;
            // Failed records the refusal reason the client is given.
            AuthPayload.Failed = reason => failed = reason;
            AuthPayload.PlayerName = "Volkov";
            manager.networkAddress = "127.0.0.1";
            manager.StartClient();
            // Runs up to ten frames of 0.05 s and stops as soon as a reason arrives.
            for (int i = 0; i < 10 && failed == null; i++) EngineLoop.RunFrame(0.05f);

            Assert.Contains("запускается", failed);
            Assert.Equal(0, CountAuthenticated());
            // Thirty more frames give the server time to drop the refused connection, after which
            // no connections may remain.
            for (int i = 0; i < 30; i++) EngineLoop.RunFrame(0.05f);
            Assert.Empty(NetworkServer.connections);
            EngineLoop.Reset();
        }

        static int CountAuthenticated()
        {
            int n = 0;
            // Counts the server connections that Mirror marks as authenticated.
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values) if (conn.isAuthenticated) n++;
            return n;
        }
    }
}

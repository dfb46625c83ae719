// Stand-in for the networking library's transport update: moves queued messages between the in-process server and clients.
using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Holds every link and pumps them from EngineLoop.EarlyUpdate: pending connects open (or
    /// fail), messages from earlier frames reach their handlers, requested closes take effect.
    /// After LateUpdate the spawned objects' SyncVar dirty bits are cleared, as after a sync.
    /// EngineLoop.Reset clears all networking state.
    /// </summary>
    internal static class Loopback
    {
        private static readonly List<LoopbackLink> links = new List<LoopbackLink>();
        private static bool hooked;

        internal static void EnsureHooked()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;
            EngineLoop.EarlyUpdate += Pump;
            EngineLoop.PostLateUpdate += NetworkServer.ClearDirtyBits;
            EngineLoop.Resetting += ResetAll;
        }

        /// <summary>
        /// Starts a connection attempt; it opens or fails at the next pump. A host link (StartHost)
        /// opens at once.
        /// </summary>
        internal static void Connect(InProcessClient client, string address, ushort port, bool host)
        {
            EnsureHooked();
            LoopbackLink link = new LoopbackLink(client, address, port, host);
            client.link = link;
            links.Add(link);
            if (host)
            {
                Open(link);
            }
        }

        internal static void Pump()
        {
            int frame = Time.frameCount;
            foreach (LoopbackLink link in links.ToArray())
            {
                if (!link.opened)
                {
                    if (link.clientClosed)
                    {
                        links.Remove(link);
                    }
                    else if (link.requestFrame < frame)
                    {
                        // Only a loopback address at the port this process's server listens on can
                        // connect here, and only while that server is active and has room; a real
                        // socket transport can reach any reachable host, so a remote address that
                        // would work over a network fails in this stub.
                        if (IsLoopback(link.address) && NetworkServer.active && NetworkServer.listenPort == link.port && NetworkServer.HasRoom)
                        {
                            Open(link);
                        }
                        else
                        {
                            Debug.LogWarning($"[Mirror] Could not connect to {link.address}:{link.port}.");
                            TeardownClient(link);
                            links.Remove(link);
                        }
                    }
                    continue;
                }
                while (!link.serverClosing && !link.serverClosed && link.toServer.Count > 0 && link.toServer.Peek().Frame < frame)
                {
                    LoopbackLink.Packet packet = link.toServer.Dequeue();
                    NetworkServer.HandleMessage(link.server, packet.Message, packet.Type);
                }
                while (!link.clientClosed && link.toClient.Count > 0 && link.toClient.Peek().Frame < frame)
                {
                    LoopbackLink.Packet packet = link.toClient.Dequeue();
                    link.client.HandleMessage(link, packet.Message, packet.Type);
                }
                if (link.closeFrame >= 0 && link.closeFrame < frame)
                {
                    TeardownServer(link);
                    TeardownClient(link);
                    links.Remove(link);
                }
            }
        }

        /// <summary>StopServer: every server side closes at once; clients see it at the next pump.</summary>
        internal static void CloseAllServerSides()
        {
            foreach (LoopbackLink link in links.ToArray())
            {
                if (link.opened && !link.serverClosed)
                {
                    link.CloseFromServer();
                    TeardownServer(link);
                }
            }
        }

        internal static void TeardownServer(LoopbackLink link)
        {
            if (link.serverClosed)
            {
                return;
            }
            link.serverClosed = true;
            if (link.server != null)
            {
                NetworkServer.OnDisconnected(link.server);
            }
        }

        internal static void TeardownClient(LoopbackLink link)
        {
            if (link.clientClosed)
            {
                return;
            }
            link.clientClosed = true;
            link.client.OnLinkClosed(link);
        }

        private static void Open(LoopbackLink link)
        {
            link.opened = true;
            string serverSideAddress = link.host ? "localhost" : IPAddress.TryParse(link.address, out IPAddress ip) && ip.Equals(IPAddress.IPv6Loopback) ? "::1" : "127.0.0.1";
            NetworkServer.OnConnected(link, serverSideAddress);
            if (!link.clientClosed)
            {
                link.client.OnLinkOpened(link);
            }
        }

        private static bool IsLoopback(string address)
        {
            if (string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return IPAddress.TryParse(address, out IPAddress ip) && IPAddress.IsLoopback(ip);
        }

        private static void ResetAll()
        {
            links.Clear();
            NetworkServer.ResetStatics();
            NetworkClient.ResetStatics();
            NetworkManager.singleton = null;
        }
    }
}

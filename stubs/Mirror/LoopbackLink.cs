// Stand-in for one transport connection of the networking library: an in-process pair of message queues.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// One client-server connection. Each direction is a queue of message structs stamped with
    /// the frame they were sent in; Loopback.Pump hands over only those from earlier frames.
    /// A close takes effect at the next pump, after the messages sent before it.
    /// </summary>
    internal sealed class LoopbackLink
    {
        internal struct Packet
        {
            public object Message;
            public Type Type;
            public int Frame;
        }

        internal readonly InProcessClient client;
        internal readonly string address;
        internal readonly ushort port;
        internal readonly bool host;
        internal readonly int requestFrame;
        internal readonly Queue<Packet> toServer = new Queue<Packet>();
        internal readonly Queue<Packet> toClient = new Queue<Packet>();
        internal NetworkConnectionToClient server;
        internal bool opened;
        internal int closeFrame = -1;
        /// <summary>The server asked to close: it sends and receives nothing more.</summary>
        internal bool serverClosing;
        internal bool serverClosed;
        internal bool clientClosed;

        internal LoopbackLink(InProcessClient client, string address, ushort port, bool host)
        {
            this.client = client;
            this.address = address;
            this.port = port;
            this.host = host;
            requestFrame = Time.frameCount;
        }

        internal bool SendToServer<T>(T message)
        {
            if (!opened || clientClosed)
            {
                return false;
            }
            toServer.Enqueue(new Packet { Message = message, Type = typeof(T), Frame = Time.frameCount });
            return true;
        }

        internal void SendToClient<T>(T message)
        {
            if (!opened || serverClosing || serverClosed || clientClosed)
            {
                return;
            }
            toClient.Enqueue(new Packet { Message = message, Type = typeof(T), Frame = Time.frameCount });
        }

        internal void CloseFromServer()
        {
            if (serverClosing || serverClosed)
            {
                return;
            }
            serverClosing = true;
            toServer.Clear();
            MarkClose();
        }

        /// <summary>The client side is torn down at once; the server sees it at the next pump.</summary>
        internal void CloseFromClient()
        {
            if (clientClosed)
            {
                return;
            }
            toClient.Clear();
            MarkClose();
            Loopback.TeardownClient(this);
        }

        private void MarkClose()
        {
            if (closeFrame < 0)
            {
                closeFrame = Time.frameCount;
            }
        }
    }
}

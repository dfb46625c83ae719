// Stand-in for a client connection of the networking library (the library's NetworkClient side), usable more than once per process.
using System;
using System.Collections.Generic;
using Mirror.RemoteCalls;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// A client-side connection with its own handler table. NetworkClient uses one for the
    /// process's own client; tests open more (a second player) with Connect. The server sees each
    /// as a normal NetworkConnectionToClient and runs it through the NetworkManager and its
    /// authenticator, so the caller sends the authenticator's request itself, e.g.
    /// <code>
    /// var c = InProcessClient.Connect("127.0.0.1", port);   // opens at the next frame
    /// c.RegisterHandler&lt;AuthResponseMessage&gt;(m => ...);  // and a handler for every message the server may send
    /// c.Send(new AuthRequestMessage { ... });              // once c.isConnected
    /// c.AddPlayer();                                       // after the server accepted
    /// c.SendCommand(player, "CmdChat", writer);            // a [Command] with NetworkWriter-encoded arguments
    /// </code>
    /// A message with no registered handler disconnects the client, as the library does.
    /// </summary>
    public sealed class InProcessClient
    {
        private readonly Dictionary<Type, Handler> handlers = new Dictionary<Type, Handler>();
        private readonly bool isMain;
        internal LoopbackLink link;
        internal bool isAuthenticated;

        internal InProcessClient(bool isMain)
        {
            this.isMain = isMain;
        }

        /// <summary>
        /// Starts connecting to the server in this process. Only a loopback address at the port
        /// the server listens on connects (at the next frame); anything else fails at the next
        /// frame, leaving isConnected false.
        /// </summary>
        public static InProcessClient Connect(string address, ushort port)
        {
            InProcessClient client = new InProcessClient(false);
            Loopback.Connect(client, address, port, false);
            return client;
        }

        public bool isConnected => link != null && link.opened && !link.clientClosed;

        internal bool isActive => link != null && !link.clientClosed;

        /// <summary>The server's end of this connection once connected (its identity is the player), else null.</summary>
        public NetworkConnectionToClient serverConnection => isConnected ? link.server : null;

        /// <summary>Replaces any handler for T.</summary>
        public void RegisterHandler<T>(Action<T> handler) where T : struct, NetworkMessage
        {
            AddHandler(handler, false);
        }

        public bool UnregisterHandler<T>() where T : struct, NetworkMessage
        {
            return handlers.Remove(typeof(T));
        }

        /// <summary>Queues the message; the server's handler gets it in a later frame.</summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (link == null || !link.SendToServer(message))
            {
                Debug.LogError($"[Mirror] Send {typeof(T).Name}: the client is not connected.");
            }
        }

        /// <summary>Marks this client ready and asks the server's NetworkManager for its player.</summary>
        public void AddPlayer()
        {
            Send(new ReadyMessage());
            Send(new AddPlayerMessage());
        }

        /// <summary>
        /// Sends a [Command] of target (a spawned object) to the server, which runs it through
        /// RemoteProcedureCalls if this client owns the object. function is the method name
        /// ("CmdChat") or the registered full name; arguments hold the parameters written in order
        /// (e.g. WriteString for a string, WriteVarInt for an int), null for none.
        /// </summary>
        public void SendCommand(NetworkBehaviour target, string function, NetworkWriter arguments)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            string fullName = RemoteProcedureCalls.ResolveCommand(target.GetType(), function);
            if (fullName == null)
            {
                throw new ArgumentException($"{target.GetType().Name} has no registered command {function}.", nameof(function));
            }
            Send(new CommandMessage
            {
                NetId = target.netId,
                ComponentIndex = Array.IndexOf(target.gameObject.GetComponents<NetworkBehaviour>(), target),
                Function = fullName,
                Payload = arguments != null ? arguments.ToArray() : Array.Empty<byte>()
            });
        }

        /// <summary>Closes the connection; the server sees the disconnect in the next frame.</summary>
        public void Disconnect()
        {
            link?.CloseFromClient();
        }

        internal void AddHandler<T>(Action<T> handler, bool requireAuthentication) where T : struct, NetworkMessage
        {
            handlers[typeof(T)] = new Handler { Invoke = message => handler((T)message), RequireAuthentication = requireAuthentication };
        }

        internal void Clear()
        {
            handlers.Clear();
            link = null;
            isAuthenticated = false;
        }

        internal void OnLinkOpened(LoopbackLink opened)
        {
            if (isMain && ReferenceEquals(opened, link))
            {
                NetworkClient.OnMainConnected();
            }
        }

        internal void OnLinkClosed(LoopbackLink closed)
        {
            if (!ReferenceEquals(closed, link))
            {
                return;
            }
            isAuthenticated = false;
            if (isMain)
            {
                NetworkClient.OnMainDisconnected();
            }
        }

        /// <summary>
        /// A message with no handler, or one that needs authentication before it, disconnects
        /// this client; so does an exception in the handler.
        /// </summary>
        internal void HandleMessage(LoopbackLink from, object message, Type type)
        {
            if (!ReferenceEquals(from, link))
            {
                return;
            }
            if (!handlers.TryGetValue(type, out Handler handler))
            {
                Debug.LogWarning($"[Mirror] Client disconnecting: no handler registered for {type.Name}.");
                Disconnect();
                return;
            }
            if (handler.RequireAuthentication && !isAuthenticated)
            {
                Debug.LogWarning($"[Mirror] Client disconnecting: {type.Name} requires authentication.");
                Disconnect();
                return;
            }
            try
            {
                handler.Invoke(message);
            }
            catch (Exception exception)
            {
                Debug.LogError($"[Mirror] Client disconnecting: handler for {type.Name} threw {exception}");
                Disconnect();
            }
        }

        private sealed class Handler
        {
            public Action<object> Invoke;
            public bool RequireAuthentication;
        }
    }
}

// Stand-in for the networking library's remote call registry (Mirror.RemoteCalls.RemoteProcedureCalls), written from this project's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror.RemoteCalls
{
    /// <summary>
    /// Registry of the weaver-style invokers, keyed by the function's full signature text (e.g.
    /// "System.Void Ns.Type::CmdChat(System.String)"). Filled by static constructors, so Reset
    /// keeps it. Commands sent by an InProcessClient are run through it.
    /// </summary>
    public static class RemoteProcedureCalls
    {
        private static readonly Dictionary<string, Invoker> invokers = new Dictionary<string, Invoker>();

        public static void RegisterCommand(Type componentType, string functionFullName, RemoteCallDelegate func, bool requiresAuthority)
        {
            Register(componentType, functionFullName, func, true, requiresAuthority);
        }

        public static void RegisterRpc(Type componentType, string functionFullName, RemoteCallDelegate func)
        {
            Register(componentType, functionFullName, func, false, false);
        }

        /// <summary>
        /// The registered full name of a command of the type, given either that full name or the
        /// bare method name ("CmdChat"); null when none matches.
        /// </summary>
        internal static string ResolveCommand(Type componentType, string function)
        {
            foreach (KeyValuePair<string, Invoker> entry in invokers)
            {
                Invoker invoker = entry.Value;
                if (!invoker.IsCommand || !invoker.ComponentType.IsAssignableFrom(componentType))
                {
                    continue;
                }
                if (entry.Key == function || entry.Key.Contains("::" + function + "(", StringComparison.Ordinal))
                {
                    return entry.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs a command received from sender on the component. A command that requires authority
        /// runs only when sender owns the component's object; otherwise it is skipped with a warning.
        /// </summary>
        internal static bool InvokeCommand(string functionFullName, NetworkReader reader, NetworkBehaviour component, NetworkConnectionToClient sender)
        {
            if (!invokers.TryGetValue(functionFullName, out Invoker invoker) || !invoker.IsCommand || !invoker.ComponentType.IsInstanceOfType(component))
            {
                Debug.LogWarning($"[Mirror] No command {functionFullName} for {component?.GetType().Name}.");
                return false;
            }
            if (invoker.RequiresAuthority && !ReferenceEquals(component.connectionToClient, sender))
            {
                Debug.LogWarning($"[Mirror] Command {functionFullName} received for an object without authority from {sender}.");
                return false;
            }
            invoker.Function(component, reader, sender);
            return true;
        }

        private static void Register(Type componentType, string functionFullName, RemoteCallDelegate func, bool isCommand, bool requiresAuthority)
        {
            if (invokers.TryGetValue(functionFullName, out Invoker existing))
            {
                if (existing.ComponentType != componentType || existing.IsCommand != isCommand)
                {
                    Debug.LogError($"[Mirror] Remote call {functionFullName} is already registered differently.");
                }
                return;
            }
            invokers[functionFullName] = new Invoker
            {
                ComponentType = componentType,
                Function = func,
                IsCommand = isCommand,
                RequiresAuthority = requiresAuthority
            };
        }

        private sealed class Invoker
        {
            public Type ComponentType;
            public RemoteCallDelegate Function;
            public bool IsCommand;
            public bool RequiresAuthority;
        }
    }
}

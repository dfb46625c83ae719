using UnityEngine;
using Zendenia.Client.Bootstrap;

namespace Zendenia.Examples
{
    /// <summary>
    /// Builds in code what the client scene holds: the server scene's objects (the networking
    /// stand-in is in-process, so the server runs here too) and ClientEntry, pointed at this
    /// machine's loopback address.
    /// </summary>
    public static class ClientScene
    {
        public static ClientEntry Build()
        {
            ClientProfile.DefaultServerIp = "127.0.0.1";
            ServerScene.Build();
            return new GameObject("ClientEntry").AddComponent<ClientEntry>();
        }
    }
}

using UnityEngine;

namespace Zendenia.Examples
{
    /// <summary>
    /// The host's part for the game client: the scene, then the frame loop until Ctrl+C, which
    /// sends OnApplicationQuit so the server saves and shuts down.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ClientScene.Build();
            EngineLoop.Run(60f);
        }
    }
}

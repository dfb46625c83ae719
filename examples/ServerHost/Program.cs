using UnityEngine;

namespace Zendenia.Examples
{
    /// <summary>
    /// The host's part for the dedicated server: the scene, then the frame loop until Ctrl+C,
    /// which sends OnApplicationQuit so the runtime saves and shuts down.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ServerScene.Build();
            EngineLoop.Run(60f);
        }
    }
}

// Stand-in for the game engine's application info (UnityEngine.Application), written from this project's calls.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>True when the process was started with -batchmode.</summary>
        public static bool isBatchMode => Array.FindIndex(Environment.GetCommandLineArgs(), a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase)) >= 0;

        /// <summary>The player's data folder, here "Data" under the current working folder.</summary>
        public static string dataPath => Path.Combine(Environment.CurrentDirectory, "Data");

        /// <summary>The per-user data folder, here "PersistentData" under the current working folder.</summary>
        public static string persistentDataPath => Path.Combine(Environment.CurrentDirectory, "PersistentData");

        /// <summary>EngineLoop.Run stops after the current frame.</summary>
        public static void Quit()
        {
            EngineLoop.RequestQuit();
        }
    }
}

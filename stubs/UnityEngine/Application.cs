// Stand-in for the game engine's application info (UnityEngine.Application), written from this project's calls.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>True when the process was started with -batchmode.</summary>
        public static bool isBatchMode => Array.FindIndex(Environment.GetCommandLineArgs(), a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase)) >= 0;

        /// <summary>A built player, never the editor.</summary>
        public static bool isEditor => false;

        /// <summary>Always true: code runs only inside the frame loop's process.</summary>
        public static bool isPlaying => true;

        /// <summary>
        /// The stand-in is a headless build, reported as the engine's server build for the
        /// operating system; it is never the engine's Windows player unless a test sets it
        /// (stand-in: the setter; the value is kept through EngineLoop.Reset).
        /// </summary>
        public static RuntimePlatform platform
        {
            get => platformOverride ??
                (OperatingSystem.IsWindows() ? RuntimePlatform.WindowsServer :
                OperatingSystem.IsMacOS() ? RuntimePlatform.OSXServer : RuntimePlatform.LinuxServer);
            set => platformOverride = value;
        }

        private static RuntimePlatform? platformOverride;

        /// <summary>The player's data folder, here "Data" under the current working folder.</summary>
        public static string dataPath => Path.Combine(Environment.CurrentDirectory, "Data");

        /// <summary>The per-user data folder, here "PersistentData" under the current working folder.</summary>
        public static string persistentDataPath => Path.Combine(Environment.CurrentDirectory, "PersistentData");

        /// <summary>No browser is opened; the address is logged.</summary>
        public static void OpenURL(string url)
        {
            Debug.Log("[Application] OpenURL " + url);
        }

        /// <summary>EngineLoop.Run stops after the current frame.</summary>
        public static void Quit()
        {
            EngineLoop.RequestQuit();
        }
    }
}

// Stand-in for the game engine's log (UnityEngine.Debug), written from this project's calls.
using System;

namespace UnityEngine
{
    /// <summary>Logs to the console: messages and warnings to stdout, errors to stderr.</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(Text(message));
        }

        public static void LogWarning(object message)
        {
            Console.Out.WriteLine("Warning: " + Text(message));
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + Text(message));
        }

        private static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }
    }
}

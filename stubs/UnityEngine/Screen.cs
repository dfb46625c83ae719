// Stand-in for the game engine's screen info (UnityEngine.Screen), written from this project's calls.
namespace UnityEngine
{
    /// <summary>A fixed 1920×1080 screen; nothing is shown on it.</summary>
    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }
}

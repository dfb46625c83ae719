// Stand-in for the game engine's immediate-mode GUI (UnityEngine.GUI), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// Immediate-mode drawing. The frame loop never sends OnGUI, since nothing is drawn, so these
    /// exist for the callers to compile and draw nothing.
    /// </summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }
}

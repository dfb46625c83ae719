// Stand-in for the game engine's GUI utilities (UnityEngine.GUIUtility), written from this project's calls.
namespace UnityEngine
{
    public static class GUIUtility
    {
        /// <summary>The clipboard, kept in the process (the system clipboard is not touched).</summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}

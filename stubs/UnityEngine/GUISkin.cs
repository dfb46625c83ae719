// Stand-in for the game engine's immediate-mode GUI style set (UnityEngine.GUISkin), written from this project's calls.
namespace UnityEngine
{
    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }
}

// Stand-in for the game engine's GUI style state (UnityEngine.GUIStyleState), written from this project's calls.
namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }
}

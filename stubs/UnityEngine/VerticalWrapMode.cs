// Stand-in for the game engine's text overflow mode (UnityEngine.VerticalWrapMode), written from this project's calls.
namespace UnityEngine
{
    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }
}

// Stand-in for the game engine's 3D text alignment (UnityEngine.TextAlignment), written from this project's calls.
namespace UnityEngine
{
    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }
}

// Stand-in for the game engine's texture wrap modes (UnityEngine.TextureWrapMode), written from this project's calls.
namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }
}

// Stand-in for the game engine's texture pixel formats (UnityEngine.TextureFormat), written from this project's calls.
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }
}

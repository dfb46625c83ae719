// Stand-in for the game engine's mesh index size (UnityEngine.Rendering.IndexFormat), written from this project's calls.
namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}

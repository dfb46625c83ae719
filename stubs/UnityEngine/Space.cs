// Stand-in for the game engine's coordinate space choice (UnityEngine.Space), written from this project's calls.
namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }
}

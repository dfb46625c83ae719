// Stand-in for the game engine's texture filter modes (UnityEngine.FilterMode), written from this project's calls.
namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }
}

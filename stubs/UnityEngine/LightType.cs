// Stand-in for the game engine's light kinds (UnityEngine.LightType), written from this project's calls.
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }
}

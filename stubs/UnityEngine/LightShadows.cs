// Stand-in for the game engine's light shadow modes (UnityEngine.LightShadows), written from this project's calls.
namespace UnityEngine
{
    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }
}

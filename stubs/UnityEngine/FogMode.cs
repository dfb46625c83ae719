// Stand-in for the game engine's fog falloff modes (UnityEngine.FogMode), written from this project's calls.
namespace UnityEngine
{
    public enum FogMode
    {
        Linear = 1
    }
}

// Stand-in for the game engine's light importance (UnityEngine.LightRenderMode), written from this project's calls.
namespace UnityEngine
{
    public enum LightRenderMode
    {
        Auto = 0
    }
}

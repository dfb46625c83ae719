// Stand-in for the game engine's canvas render modes (UnityEngine.RenderMode), written from this project's calls.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }
}

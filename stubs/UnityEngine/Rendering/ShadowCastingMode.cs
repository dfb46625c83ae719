// Stand-in for the game engine's renderer shadow setting (UnityEngine.Rendering.ShadowCastingMode), written from this project's calls.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}

// Stand-in for the game engine's URP tonemapping curve (UnityEngine.Rendering.Universal.TonemappingMode), written from this project's calls.
namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode
    {
        None = 0,
        Neutral = 1,
        ACES = 2
    }
}

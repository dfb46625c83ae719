// Stand-in for the game engine's blend factors (UnityEngine.Rendering.BlendMode), written from this project's calls.
namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}

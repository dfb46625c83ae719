// Stand-in for the game engine's audio distance falloff (UnityEngine.AudioRolloffMode), written from this project's calls.
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }
}

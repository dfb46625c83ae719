// Stand-in for the game engine's object query order (UnityEngine.FindObjectsSortMode), written from this project's calls.
namespace UnityEngine
{
    /// <summary>The stand-in always returns creation order.</summary>
    public enum FindObjectsSortMode
    {
        None = 0
    }
}

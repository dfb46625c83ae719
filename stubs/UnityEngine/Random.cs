// Stand-in for the game engine's random numbers (UnityEngine.Random), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// The server names this class only in a using alias and calls none of its members.
    /// </summary>
    public static class Random
    {
    }
}

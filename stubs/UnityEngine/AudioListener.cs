// Stand-in for the game engine's audio listener (UnityEngine.AudioListener), written from this project's calls.
namespace UnityEngine
{
    /// <summary>The ears of the scene; the global volume and pause are data.</summary>
    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        public static bool pause { get; set; }
    }
}

// Stand-in for the game engine's timed wait (UnityEngine.WaitForSeconds), written from this project's calls.
namespace UnityEngine
{
    /// <summary>Suspends a coroutine for the given scaled time, at least until the next frame.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}

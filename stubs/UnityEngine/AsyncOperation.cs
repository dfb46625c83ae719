// Stand-in for the game engine's background operation handle (UnityEngine.AsyncOperation), written from this project's calls.
namespace UnityEngine
{
    /// <summary>A coroutine that yields it resumes once isDone is true (set from any thread).</summary>
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool done;

        public bool isDone => done;

        internal void Complete()
        {
            done = true;
        }
    }
}

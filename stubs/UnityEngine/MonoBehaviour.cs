// Stand-in for the game engine's script base (UnityEngine.MonoBehaviour), written from this project's calls.
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Script component. The engine finds the messages Awake, OnEnable, Start, Update, LateUpdate,
    /// OnDisable, OnDestroy and OnApplicationQuit by name (public or private, parameterless) and
    /// EngineLoop sends them.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool enabledSent;
        internal int executionOrder;

        /// <summary>
        /// Runs the routine up to its first yield at once. It resumes after the frame's Update:
        /// `yield return null` waits one frame, WaitForSeconds waits scaled time (at least one
        /// frame), a yielded IEnumerator runs nested and the outer one resumes when it ends.
        /// Deactivating or destroying the object stops it. An inactive object starts nothing.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                return null;
            }
            if (destroyed || gameObject is null || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine);
        }

        /// <summary>Ends the coroutine; it does not resume again.</summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.owner, this))
            {
                routine.done = true;
            }
        }

        /// <summary>Ends every coroutine this behaviour started.</summary>
        public void StopAllCoroutines()
        {
            EngineLoop.StopCoroutines(this);
        }
    }
}

// Stand-in for the game engine's component base (UnityEngine.Component), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// A part of a GameObject. Its name is the GameObject's name.
    /// </summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject is null ? null : gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject is null ? default : gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject is null ? default : gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject is null ? new T[0] : gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }
}

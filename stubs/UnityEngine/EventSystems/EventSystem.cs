// Stand-in for the game engine's UI input dispatcher (UnityEngine.EventSystems.EventSystem), written from this project's calls.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Present so that the UI counts as interactive; a click reaches a button only through its
    /// onClick.Invoke() (no pointer raycasting is modelled).
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        /// <summary>The last EventSystem woken that is still alive.</summary>
        public static EventSystem current { get; private set; }

        protected override void Awake()
        {
            current = this;
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(current, this))
            {
                current = null;
            }
        }
    }
}

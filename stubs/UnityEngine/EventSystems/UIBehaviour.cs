// Stand-in for the game engine's UI component base (UnityEngine.EventSystems.UIBehaviour), written from this project's calls.
namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components; subclasses override the messages they need.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }
    }
}

// Stand-in for the game engine's UI input module base (UnityEngine.EventSystems.BaseInputModule), written from this project's calls.
namespace UnityEngine.EventSystems
{
    public abstract class BaseInputModule : UIBehaviour
    {
    }
}

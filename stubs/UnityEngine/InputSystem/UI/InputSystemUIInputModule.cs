// Stand-in for the Input System package's UI module (UnityEngine.InputSystem.UI.InputSystemUIInputModule), written from this project's calls.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    /// <summary>Marks the EventSystem as fed by the Input System; does nothing else here.</summary>
    public sealed class InputSystemUIInputModule : BaseInputModule
    {
    }
}

// Stand-in for the game engine's UI click finder (UnityEngine.UI.GraphicRaycaster), written from this project's calls.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Marks a canvas as taking clicks; no raycasting is modelled.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }
}

// Stand-in for the game engine's UI rectangle clip (UnityEngine.UI.RectMask2D), written from this project's calls.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Clips children to its rectangle when drawn; nothing is drawn here.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }
}

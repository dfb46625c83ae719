// Stand-in for the game engine's UI interactive base (UnityEngine.UI.Selectable), written from this project's calls.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>An element that can be interacted with; its values are data here.</summary>
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    }
}

// Stand-in for the game engine's UI drawable base (UnityEngine.UI.Graphic), written from this project's calls.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A UI element with a colour on a RectTransform. It holds its values; nothing is drawn, so
    /// OnPopulateMesh is never called by the stand-in.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        /// <summary>Whether pointer clicks stop at this element.</summary>
        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>Marks the mesh for a rebuild; without drawing there is none.</summary>
        public virtual void SetVerticesDirty()
        {
        }

        /// <summary>The element's rectangle in its own space.</summary>
        public Rect GetPixelAdjustedRect()
        {
            return rectTransform.rect;
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }
}

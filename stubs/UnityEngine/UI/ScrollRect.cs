// Stand-in for the game engine's UI scroll view (UnityEngine.UI.ScrollRect), written from this project's calls.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Scroll area settings and position; nothing scrolls without a pointer.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        private float verticalPosition = 1f;

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>0 shows the bottom of the content, 1 the top; clamped to [0, 1].</summary>
        public float verticalNormalizedPosition
        {
            get { return verticalPosition; }
            set { verticalPosition = Mathf.Clamp01(value); }
        }
    }
}

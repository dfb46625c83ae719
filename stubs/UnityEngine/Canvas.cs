// Stand-in for the game engine's UI canvas (UnityEngine.Canvas), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// Root of a UI tree. A canvas with no canvas above it covers the screen; its CanvasScaler, if
    /// any, gives the pixels per canvas unit. Nothing is drawn.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>True when no parent object carries a Canvas.</summary>
        internal bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parentTransform; !(t is null); t = t.parentTransform)
                {
                    if (t.gameObject.GetComponent<Canvas>() != null)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        internal float ScaleFactor()
        {
            UI.CanvasScaler scaler = gameObject.GetComponent<UI.CanvasScaler>();
            return scaler != null ? scaler.ScaleFactor() : 1f;
        }
    }
}

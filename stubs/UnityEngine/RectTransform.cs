// Stand-in for the game engine's UI layout transform (UnityEngine.RectTransform), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// A Transform laid out as a rectangle inside its parent's rectangle: anchors (fractions of
    /// the parent), the pivot (fraction of itself), the pivot's offset from the anchor point, and
    /// the size beyond the anchors' span. A root canvas's rectangle is the screen.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        internal RectTransform()
        {
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Scale(sizeDelta, pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Scale(change, Vector2.one - pivot);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Scale(change, pivot);
            }
        }

        /// <summary>The rectangle in its own space, the pivot at the origin, in canvas units.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The rectangle on the screen in pixels, origin at the lower left.</summary>
        internal Rect ScreenRect()
        {
            Canvas canvas = gameObject.GetComponent<Canvas>();
            if (canvas != null && canvas.isRootCanvas)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
            if (!(parentTransform is RectTransform parentRect))
            {
                Vector2 size = sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
            Rect outer = parentRect.ScreenRect();
            float scale = CanvasScale();
            Vector2 parentSize = new Vector2(outer.width / scale, outer.height / scale);
            Vector2 own = Size(parentSize);
            Vector2 anchorPoint = new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
            Vector2 pivotAt = Scale(anchorPoint, parentSize) + anchoredPosition;
            Vector2 min = pivotAt - Scale(pivot, own);
            return new Rect(outer.x + min.x * scale, outer.y + min.y * scale, own.x * scale, own.y * scale);
        }

        private Vector2 Size()
        {
            Canvas canvas = gameObject.GetComponent<Canvas>();
            if (canvas != null && canvas.isRootCanvas)
            {
                float scale = canvas.ScaleFactor();
                return new Vector2(Screen.width / scale, Screen.height / scale);
            }
            if (parentTransform is RectTransform parentRect)
            {
                Rect outer = parentRect.rect;
                return Size(new Vector2(outer.width, outer.height));
            }
            return sizeDelta;
        }

        private Vector2 Size(Vector2 parentSize)
        {
            return Scale(anchorMax - anchorMin, parentSize) + sizeDelta;
        }

        /// <summary>Pixels per canvas unit of the root canvas above (1 without one).</summary>
        private float CanvasScale()
        {
            for (Transform t = this; !(t is null); t = t.parentTransform)
            {
                Canvas canvas = t.gameObject.GetComponent<Canvas>();
                if (canvas != null && canvas.isRootCanvas)
                {
                    return canvas.ScaleFactor();
                }
            }
            return 1f;
        }

        private static Vector2 Scale(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }
    }
}

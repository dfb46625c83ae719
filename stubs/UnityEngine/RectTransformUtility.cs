// Stand-in for the game engine's UI rectangle helpers (UnityEngine.RectTransformUtility), written from this project's calls.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        /// <summary>
        /// True when the screen point (pixels, origin lower left) lies inside the rectangle. Only a
        /// screen-space overlay layout is modelled, so the camera must be null.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return rect != null && rect.ScreenRect().Contains(screenPoint);
        }
    }
}

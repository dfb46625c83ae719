// Stand-in for the game engine's rectangle (UnityEngine.Rect), written from this project's calls.
namespace UnityEngine
{
    /// <summary>Axis-aligned rectangle from (x, y) with width and height.</summary>
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        internal bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
    }
}

// Stand-in for the game engine's 2D vector (UnityEngine.Vector2), written from this project's calls.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float sqrMagnitude => x * x + y * y;

        /// <summary>Unit vector in the same direction; a vector shorter than 1e-5 gives zero.</summary>
        public Vector2 normalized
        {
            get
            {
                float length = Mathf.Sqrt(sqrMagnitude);
                return length > 1e-5f ? new Vector2(x / length, y / length) : new Vector2(0f, 0f);
            }
        }
    }
}

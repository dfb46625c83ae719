// Stand-in for the game engine's line renderer (UnityEngine.LineRenderer), written from this project's calls.
namespace UnityEngine
{
    /// <summary>A polyline's points and style, kept as data.</summary>
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get { return positions.Length; }
            set { System.Array.Resize(ref positions, value); }
        }

        public bool useWorldSpace { get; set; } = true;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public int numCapVertices { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
            positions[index] = position;
        }
    }
}

// Stand-in for the game engine's 3D text (UnityEngine.TextMesh), written from this project's calls.
namespace UnityEngine
{
    /// <summary>A world-space text label; it holds its text and style.</summary>
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;

        public Font font { get; set; }

        public int fontSize { get; set; }

        public float characterSize { get; set; } = 1f;

        public TextAnchor anchor { get; set; }

        public TextAlignment alignment { get; set; }

        public Color color { get; set; } = Color.white;
    }
}

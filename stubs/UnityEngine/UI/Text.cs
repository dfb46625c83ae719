// Stand-in for the game engine's UI text (UnityEngine.UI.Text), written from this project's calls.
namespace UnityEngine.UI
{
    /// <summary>A text label; it holds the string and its style.</summary>
    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public float lineSpacing { get; set; } = 1f;

        public bool supportRichText { get; set; } = true;

        public VerticalWrapMode verticalOverflow { get; set; }
    }
}

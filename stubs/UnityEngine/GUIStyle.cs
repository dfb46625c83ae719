// Stand-in for the game engine's immediate-mode GUI style (UnityEngine.GUIStyle), written from this project's calls.
namespace UnityEngine
{
    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>A copy of another style.</summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }

        public TextAnchor alignment { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }
}

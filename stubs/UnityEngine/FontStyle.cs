// Stand-in for the game engine's font style (UnityEngine.FontStyle), written from this project's calls.
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }
}

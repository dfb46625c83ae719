// Stand-in for the game engine's font asset (UnityEngine.Font), written from this project's calls.
namespace UnityEngine
{
    /// <summary>A font by name; no glyphs are loaded.</summary>
    public sealed class Font : Object
    {
        public Font(string name)
        {
            objectName = name;
        }
    }
}

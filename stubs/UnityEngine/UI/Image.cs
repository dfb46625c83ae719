// Stand-in for the game engine's UI image (UnityEngine.UI.Image), written from this project's calls.
namespace UnityEngine.UI
{
    /// <summary>A flat coloured rectangle (no sprite is used by this project).</summary>
    public class Image : MaskableGraphic
    {
    }
}

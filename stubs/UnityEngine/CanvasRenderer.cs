// Stand-in for the game engine's UI mesh holder (UnityEngine.CanvasRenderer), written from this project's calls.
namespace UnityEngine
{
    /// <summary>Required by graphics; holds nothing here since nothing is drawn.</summary>
    public sealed class CanvasRenderer : Component
    {
    }
}

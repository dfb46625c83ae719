// Stand-in for the game engine's post-processing volume (UnityEngine.Rendering.Volume), written from this project's calls.
namespace UnityEngine.Rendering
{
    /// <summary>Holds a profile; nothing is drawn, so no effect is applied.</summary>
    public sealed class Volume : Behaviour
    {
        public bool isGlobal { get; set; }

        public VolumeProfile profile { get; set; }
    }
}

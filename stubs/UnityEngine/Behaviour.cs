// Stand-in for the game engine's switchable component base (UnityEngine.Behaviour), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// A component with an enabled flag. For lights, cameras, listeners, canvases and raycasters
    /// the flag is data; the stand-in's frame loop does not read it.
    /// </summary>
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }
}

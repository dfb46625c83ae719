// Stand-in for the game engine's post-processing effect base (UnityEngine.Rendering.VolumeComponent), written from this project's calls.
namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject
    {
    }
}

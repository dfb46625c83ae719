// Stand-in for the game engine's renderer reflection probe setting (UnityEngine.Rendering.ReflectionProbeUsage), written from this project's calls.
namespace UnityEngine.Rendering
{
    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }
}

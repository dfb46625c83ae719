// Stand-in for the game engine's renderer light probe setting (UnityEngine.Rendering.LightProbeUsage), written from this project's calls.
namespace UnityEngine.Rendering
{
    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }
}

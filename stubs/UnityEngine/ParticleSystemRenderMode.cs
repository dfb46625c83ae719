// Stand-in for the game engine's particle draw modes (UnityEngine.ParticleSystemRenderMode), written from this project's calls.
namespace UnityEngine
{
    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1
    }
}

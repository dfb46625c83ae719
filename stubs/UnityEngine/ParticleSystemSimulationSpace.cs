// Stand-in for the game engine's particle simulation spaces (UnityEngine.ParticleSystemSimulationSpace), written from this project's calls.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }
}

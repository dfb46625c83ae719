// Stand-in for the game engine's particle emitter shapes (UnityEngine.ParticleSystemShapeType), written from this project's calls.
namespace UnityEngine
{
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Box = 5
    }
}

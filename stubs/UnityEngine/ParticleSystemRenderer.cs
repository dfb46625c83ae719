// Stand-in for the game engine's particle renderer (UnityEngine.ParticleSystemRenderer), written from this project's calls.
namespace UnityEngine
{
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }

        public float lengthScale { get; set; } = 2f;
    }
}

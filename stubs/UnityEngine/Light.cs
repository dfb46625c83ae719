// Stand-in for the game engine's light (UnityEngine.Light), written from this project's calls.
namespace UnityEngine
{
    /// <summary>Light settings, kept as data; nothing is lit.</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;

        public LightShadows shadows { get; set; }

        public LightRenderMode renderMode { get; set; }
    }
}

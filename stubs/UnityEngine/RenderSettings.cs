// Stand-in for the game engine's scene render settings (UnityEngine.RenderSettings), written from this project's calls.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Ambient light, fog and sky, kept as data.</summary>
    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }

        public static Color ambientLight { get; set; }

        public static bool fog { get; set; }

        public static FogMode fogMode { get; set; }

        public static Color fogColor { get; set; }

        public static float fogStartDistance { get; set; }

        public static float fogEndDistance { get; set; } = 300f;

        public static Material skybox { get; set; }
    }
}

// Stand-in for the game engine's texture base (UnityEngine.Texture), written from this project's calls.
namespace UnityEngine
{
    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public int anisoLevel { get; set; } = 1;
    }
}

// Stand-in for the game engine's byte colour (UnityEngine.Color32), written from this project's calls.
namespace UnityEngine
{
    /// <summary>RGBA colour with byte channels.</summary>
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }
}

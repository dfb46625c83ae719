// Stand-in for the game engine's 2D texture (UnityEngine.Texture2D), written from this project's calls.
using System;

namespace UnityEngine
{
    /// <summary>A width × height pixel array, row 0 at the bottom; nothing is uploaded.</summary>
    public sealed class Texture2D : Texture
    {
        private readonly Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            pixels = new Color32[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            CheckLength(colors.Length);
            for (int i = 0; i < colors.Length; i++)
            {
                pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckLength(colors.Length);
            Array.Copy(colors, pixels, colors.Length);
        }

        /// <summary>Would upload the pixels to the GPU; there is none.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        private void CheckLength(int length)
        {
            if (length != pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
        }
    }
}

/*
 * Generates the intro's backdrop textures procedurally. CreateSky paints an opaque gradient with
 * Perlin mottling. CreateCity paints a transparent layer of rectangular building silhouettes in a
 * near or far variant, so the layers can be stacked over the sky. Both methods fill a 512×288
 * Color32 buffer row by row, and SetPixels32 treats row 0 as the texture's bottom. Apply(false,
 * true) then uploads it without mipmaps and discards the CPU copy, so the returned textures cannot
 * be read or rewritten afterwards.
 */
using Zendenia.Core.Math;
using UnityEngine;

namespace Zendenia.Client.Intro
{
    public static class IntroBackdrop
    {
        private const int Width = 512;
        private const int Height = 288;

        public static Texture2D CreateSky()
        {
            Texture2D texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { name = "IntroSky" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[Width * Height];
            Color top = new Color(.31f, .29f, .26f), bottom = new Color(.07f, .09f, .11f);
            for (int y = 0; y < Height; y++)
            {
                // The colour named top fills row 0 and bottom fills the last row. The 0.75 power
                // biases the blend toward bottom: at the middle row, t ≈ 0.5 lands about 0.59 of
                // the way along.
                float t = y / (float)(Height - 1);
                Color gradient = Color.Lerp(top, bottom, Mathf.Pow(t, .75f));
                for (int x = 0; x < Width; x++)
                {
                    float noise = Mathf.PerlinNoise(x * .012f + 3.1f, y * .02f + 7.7f);
                    // A warm tint of 0.10 at row 0 fades linearly to zero by row Height/1.4 ≈ 206.
                    // Green and blue are scaled to 0.9 and 0.7 of the red amount.
                    float horizon = Mathf.Clamp01(1f - y / (float)Height * 1.4f) * .10f;
                    Color color = gradient + new Color(horizon, horizon * .9f, horizon * .7f);
                    // Noise darkens each pixel by up to 22%. From row 159 (above 0.55 × Height),
                    // spots with noise over 0.62 also get a flat 0.05 lift.
                    color *= 1f - noise * .22f;
                    if (y > Height * .55f && noise > .62f) color += new Color(.05f, .05f, .05f);
                    pixels[y * Width + x] = color;
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        public static Texture2D CreateCity(bool near)
        {
            // Each variant uses its own fixed seed and stream values. Every draw below advances
            // the sequence, and near && Chance skips a draw for the far variant. Adding, removing
            // or reordering draws therefore shifts every later building.
            Pcg32 random = new Pcg32(near ? 85724641UL : 36433651UL, near ? 3UL : 5UL);
            Texture2D texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
            {
                name = near ? "IntroCityNear" : "IntroCityFar",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color32[] pixels = new Color32[Width * Height];
            Color32 clear = new Color32(0, 0, 0, 0);
            // The layer starts fully transparent, so only buildings, antennas and windows cover
            // what lies behind it.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = clear;
            Color color = near ? new Color(.055f, .060f, .065f, 1f) : new Color(.13f, .14f, .15f, .85f);
            int minHeight = near ? 34 : 18, maxHeight = near ? 120 : 74;
            for (int x = 0; x < Width;)
            {
                int width = random.Range(near ? 14 : 9, near ? 30 : 22);
                int height = random.Range(minHeight, maxHeight);
                // Buildings grow up from row top. The far layer starts 6 rows up, which leaves a
                // transparent strip along its bottom.
                int top = near ? 0 : 6;
                // Both loops clip to the texture, so a building past the right edge or top is cut
                // off rather than indexing out of range.
                for (int px = x; px < Mathf.Min(Width, x + width); px++)
                    for (int py = top; py < top + height && py < Height; py++)
                        pixels[py * Width + px] = color;
                if (random.Chance(.45f))
                {
                    // A two-pixel-wide antenna rises from the roof at the building's middle
                    // column. The bounds checks drop columns past the right edge: x 500 with width
                    // 28 puts antennaX at 514, off the texture.
                    int antennaX = x + width / 2;
                    int antennaTop = top + height;
                    int antennaHeight = random.Range(8, near ? 34 : 20);
                    for (int py = antennaTop; py < antennaTop + antennaHeight && py < Height; py++)
                    {
                        if (antennaX >= 0 && antennaX < Width) pixels[py * Width + antennaX] = color;
                        if (antennaX + 1 < Width) pixels[py * Width + antennaX + 1] = color;
                    }
                }
                if (near && random.Chance(.5f))
                {
                    // Adds one amber window pixel, inset at least 2 columns and 6 rows. The Max
                    // calls keep each upper bound above its lower bound for narrow or short
                    // buildings.
                    int windowX = x + random.Range(2, Mathf.Max(3, width - 3));
                    int windowY = top + random.Range(6, Mathf.Max(8, height - 8));
                    if (windowX >= 0 && windowX < Width && windowY >= 0 && windowY < Height)
                        pixels[windowY * Width + windowX] = new Color32(196, 148, 74, 255);
                }
                // The next building starts after this one's width plus a random gap, and the loop
                // ends once x reaches Width.
                x += width + random.Range(0, 4);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }
    }
}

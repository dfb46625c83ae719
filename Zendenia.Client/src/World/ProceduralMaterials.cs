/*
 * Builds materials for each SurfaceKind at runtime from generated 256×256 noise textures and
 * caches them in a static dictionary. Get returns the cached material or calls Create. Create
 * picks a base colour, noise scale, smoothness and metallic for the kind, then calls
 * GenerateTexture. GenerateTexture mixes two octaves of Perlin noise with a kind-specific pattern
 * such as bricks, wood grain, rust or stone slabs. Create then uses the first shader it can find
 * and sets only the properties that shader exposes. GetLightCone separately builds one shared
 * additive transparent material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zendenia.Client.World
{
    // Без ассетов: все материалы столицы собираются из процедурных шумовых
    // текстур. Узор намеренно мягкий — в сумерках резкая текстура лишь
    // отвлекает, а не добавляет объёма.
    public static class ProceduralMaterials
    {
        /// <summary>
        /// Texture side in pixels, so each texture holds 65,536 pixels.
        /// </summary>
        private const int Size = 256;
        /// <summary>
        /// One material per kind, shared by every caller for the whole process.
        /// </summary>
        private static readonly Dictionary<SurfaceKind, Material> Cache = new();
        private static Material lightCone;

        public static Material Get(SurfaceKind kind)
        {
            // Unity's overloaded != treats a destroyed Material as null, so a destroyed entry is
            // rebuilt. A cached null left by a failed Create is retried the same way.
            if (Cache.TryGetValue(kind, out var material) && material != null) return material;
            material = Create(kind);
            Cache[kind] = material;
            return material;
        }

        private static Material Create(SurfaceKind kind)
        {
            Color baseColor;
            // Defaults that the cases below override. Only Metal, RustyMetal and Water set
            // metallic above 0.
            var scale = 0.03f;
            var smoothness = 0.05f;
            var metallic = 0f;
            switch (kind)
            {
                case SurfaceKind.Asphalt:
                    baseColor = new Color(0.16f, 0.16f, 0.165f);
                    scale = 0.09f;
                    break;
                case SurfaceKind.WetAsphalt:
                    baseColor = new Color(0.063f, 0.078f, 0.094f);
                    scale = 0.06f;
                    smoothness = 0.55f;
                    break;
                case SurfaceKind.Grass:
                    baseColor = new Color(0.21f, 0.25f, 0.15f);
                    scale = 0.08f;
                    smoothness = 0.02f;
                    break;
                case SurfaceKind.Foliage:
                    baseColor = new Color(0.09f, 0.13f, 0.1f);
                    scale = 0.12f;
                    smoothness = 0.02f;
                    break;
                case SurfaceKind.Concrete:
                    baseColor = new Color(0.45f, 0.44f, 0.41f);
                    scale = 0.06f;
                    smoothness = 0.08f;
                    break;
                case SurfaceKind.ConcreteStain:
                    baseColor = new Color(0.28f, 0.28f, 0.29f);
                    scale = 0.06f;
                    smoothness = 0.12f;
                    break;
                case SurfaceKind.Curb:
                    baseColor = new Color(0.243f, 0.267f, 0.294f);
                    scale = 0.06f;
                    smoothness = 0.18f;
                    break;
                case SurfaceKind.Sidewalk:
                    baseColor = new Color(0.165f, 0.18f, 0.2f);
                    scale = 0.06f;
                    smoothness = 0.18f;
                    break;
                case SurfaceKind.Brick:
                    baseColor = new Color(0.42f, 0.31f, 0.26f);
                    scale = 0.05f;
                    smoothness = 0.1f;
                    break;
                case SurfaceKind.BrickDark:
                    baseColor = new Color(0.30f, 0.20f, 0.16f);
                    scale = 0.05f;
                    smoothness = 0.1f;
                    break;
                case SurfaceKind.Plaster:
                    baseColor = new Color(0.55f, 0.52f, 0.47f);
                    scale = 0.06f;
                    smoothness = 0.06f;
                    break;
                case SurfaceKind.Wood:
                    baseColor = new Color(0.35f, 0.27f, 0.19f);
                    scale = 0.03f;
                    smoothness = 0.12f;
                    break;
                case SurfaceKind.Metal:
                    baseColor = new Color(0.34f, 0.34f, 0.36f);
                    scale = 0.08f;
                    smoothness = 0.3f;
                    metallic = 0.55f;
                    break;
                case SurfaceKind.RustyMetal:
                    baseColor = new Color(0.42f, 0.30f, 0.20f);
                    scale = 0.08f;
                    smoothness = 0.2f;
                    metallic = 0.4f;
                    break;
                case SurfaceKind.RoofTile:
                    baseColor = new Color(0.086f, 0.102f, 0.118f);
                    scale = 0.05f;
                    smoothness = 0.12f;
                    break;
                case SurfaceKind.WindowDark:
                    baseColor = new Color(0.043f, 0.055f, 0.071f);
                    scale = 0.04f;
                    smoothness = 0.65f;
                    break;
                case SurfaceKind.WindowGlow:
                    baseColor = new Color(1.0f, 0.58f, 0.21f);
                    scale = 0.03f;
                    smoothness = 0.4f;
                    break;
                case SurfaceKind.Sand:
                    baseColor = new Color(0.52f, 0.45f, 0.34f);
                    scale = 0.14f;
                    smoothness = 0.03f;
                    break;
                case SurfaceKind.Water:
                    baseColor = new Color(0.075f, 0.145f, 0.17f);
                    scale = 0.035f;
                    smoothness = 0.82f;
                    metallic = 0.15f;
                    break;
                case SurfaceKind.Puddle:
                    baseColor = new Color(0.031f, 0.051f, 0.071f);
                    scale = 0.05f;
                    smoothness = 0.92f;
                    break;
                case SurfaceKind.Stone:
                    baseColor = new Color(0.58f, 0.55f, 0.48f);
                    scale = 0.05f;
                    smoothness = 0.06f;
                    break;
                case SurfaceKind.RoofShingle:
                    baseColor = new Color(0.100f, 0.098f, 0.095f);
                    scale = 0.04f;
                    smoothness = 0.14f;
                    break;
                // Any kind without its own case falls back to a neutral brown.
                default:
                    baseColor = new Color(0.27f, 0.25f, 0.22f);
                    scale = 0.07f;
                    smoothness = 0.03f;
                    break;
            }

            // The texture is generated before the shader lookup, so it is built even when Create
            // later returns null.
            var texture = GenerateTexture(kind, baseColor, scale);
            // The shaders are tried in order, and the first one found wins.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Texture");
            if (shader == null) shader = Shader.Find("Hidden/InternalErrorShader");
            if (shader == null)
            {
                Debug.LogError("[Materials] Ни один шейдер не найден. Проверьте Always Included Shaders.");
                // Get caches this null, and the next Get tries again.
                return null;
            }
            var mat = new Material(shader) { name = "Mat_" + kind };
            // mainTexture работает и с URP (_BaseMap), и со структурой
            // шейдеров Unlit — без него материал был бы чёрным.
            mat.mainTexture = texture;
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", texture);
            // The tint is white so the colour comes entirely from the generated texture.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            // Each property is set only if the chosen shader has it, so one code path serves every
            // fallback shader.
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);

            // The emission colour has components above 1, making lit windows brighter than their
            // albedo.
            if (kind == SurfaceKind.WindowGlow)
            {
                mat.EnableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissionColor"))
                    mat.SetColor("_EmissionColor", new Color(2.0f, 1.2f, 0.45f));
            }

            return mat;
        }

        private static Texture2D GenerateTexture(SurfaceKind kind, Color baseColor, float scale)
        {
            // Текстура с мип-уровнями: шумовой узор на такстельной сетке даёт
            // муар, когда пиксели текстуры уходят за пределы одного фрагмента.
            // Мипы отфильтровывают этот муар на любых углах.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = "Proc_" + kind,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 2
            };
            // Row-major layout: pixel (x, y) is stored at y × 256 + x.
            var pixels = new Color32[Size * Size];
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    var noise = OctaveNoise(x, y, scale);
                    // The brightness factor spans 0.72 to 1.27; noise 0.5 gives 0.995.
                    var color = baseColor * (0.72f + noise * 0.55f);
                    switch (kind)
                    {
                        case SurfaceKind.Brick:
                        case SurfaceKind.BrickDark:
                            color = ApplyBrick(color, x, y);
                            break;
                        case SurfaceKind.Wood:
                            color = ApplyWood(color, x, y);
                            break;
                        case SurfaceKind.Metal:
                        case SurfaceKind.RustyMetal:
                            color = ApplyRust(color, x, y, noise);
                            break;
                        case SurfaceKind.Asphalt:
                            // Only the brightest noise peaks get brightened, giving sparse light
                            // specks.
                            if (noise > 0.82f) color *= 1.35f;
                            break;
                        case SurfaceKind.WetAsphalt:
                            if (noise > 0.82f) color *= 1.35f;
                            break;
                        case SurfaceKind.Concrete:
                        case SurfaceKind.ConcreteStain:
                        case SurfaceKind.Curb:
                        case SurfaceKind.Sidewalk:
                            // The top noise values are darkened to 80% as speckles.
                            if (noise > 0.88f) color *= 0.8f;
                            break;
                        case SurfaceKind.Plaster:
                            if (noise > 0.88f) color *= 0.8f;
                            break;
                        case SurfaceKind.RoofTile:
                        case SurfaceKind.RoofShingle:
                            // Roof surfaces get bright flecks where noise exceeds 0.85.
                            if (noise > 0.85f) color *= 1.25f;
                            break;
                        case SurfaceKind.Stone:
                            color = ApplyStone(color, x, y);
                            break;
                    }
                    // Color × float scales alpha too, so alpha is reset to fully opaque after all
                    // the multiplications.
                    color.a = 1f;
                    // The implicit Color-to-Color32 conversion clamps channels, so values pushed
                    // above 1 saturate at 255.
                    pixels[y * Size + x] = color;
                }
            }
            tex.SetPixels32(pixels);
            // Apply(true, true) builds the mip chain and drops the CPU-side copy, so pixels cannot
            // be read back afterwards.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Two Perlin octaves weighted 0.65 and 0.35; the second has 3.7× the frequency and a fixed
        /// offset. The clamp keeps the result in 0–1 because PerlinNoise can slightly overshoot.
        /// </summary>
        private static float OctaveNoise(int x, int y, float scale)
        {
            var n = Mathf.PerlinNoise(x * scale, y * scale) * 0.65f
                + Mathf.PerlinNoise(x * scale * 3.7f + 11.3f, y * scale * 3.7f + 7.1f) * 0.35f;
            return Mathf.Clamp01(n);
        }

        /// <summary>
        /// Bricks are 64 × 32 pixels with 3-pixel mortar on their top and left edges, darkened to
        /// 68%. Some bricks are lifted to 112%: those whose column plus row is a multiple of 3.
        /// </summary>
        private static Color ApplyBrick(Color color, int x, int y)
        {
            const int BrickH = 32;
            const int BrickW = 64;
            const int Mortar = 3;
            int row = y / BrickH;
            // Odd rows shift by 64 / 2 = 32 pixels. At y = 40 the row is 1 and localY is 8; at x =
            // 10, localX is 42, so the pixel is brick, not mortar.
            int offset = (row % 2) * BrickW / 2;
            int localY = y % BrickH;
            int localX = (x + offset) % BrickW;
            bool isMortar = localY < Mortar || localX < Mortar;
            if (isMortar)
            {
                color *= 0.68f;
            }
            else if (((x + offset) / BrickW + row) % 3 == 0)
            {
                color *= 1.12f;
            }
            return color;
        }

        private static Color ApplyWood(Color color, int x, int y)
        {
            // Sampling much faster along y than x stretches the noise into streaks along x.
            var grain = Mathf.PerlinNoise(x * 0.02f, y * 0.35f);
            color *= 0.8f + grain * 0.45f;
            // Rows 0–1 of every 42 are darkened to 60%, forming board seams.
            if (y % 42 < 2) color *= 0.6f;
            return color;
        }

        private static Color ApplyRust(Color color, int x, int y, float noise)
        {
            // A separate, offset noise field decides where rust appears, independent of the
            // brightness noise.
            var rust = Mathf.PerlinNoise(x * 0.035f + 31f, y * 0.035f + 17f);
            if (rust > 0.62f)
            {
                // InverseLerp clamps, so rust 0.785 gives t = 0.5 and a 0.425 blend toward rust,
                // while anything from 0.95 up blends at the full 0.85.
                var t = Mathf.InverseLerp(0.62f, 0.95f, rust);
                var rustColor = new Color(0.45f, 0.25f, 0.13f);
                color = Color.Lerp(color, rustColor, t * 0.85f);
            }
            // The surface is then rescaled by 0.85 to 1.15 using the same brightness noise.
            color *= 0.85f + noise * 0.3f;
            return color;
        }

        /// <summary>
        /// The stone is laid out as 34 × 30 pixel slabs with 3-pixel joints darkened to 66%. Inside
        /// a slab, low-frequency gravel noise scales brightness between 0.9 and 1.18.
        /// </summary>
        private static Color ApplyStone(Color color, int x, int y)
        {
            float gravel = Mathf.PerlinNoise(x * 0.045f + 5f, y * 0.045f - 9f);
            const int SlabW = 34;
            const int SlabH = 30;
            const int Mortar = 3;
            int cellX = x / SlabW;
            int cellY = y / SlabH;
            // Простое целочисленное хеширование: каждая плита получает
            // стабильный лёгкий сдвиг тона (рука мастера, а не сетка).
            int hash = cellX * 73856093 ^ cellY * 19349663;
            int localX = x % SlabW;
            int localY = y % SlabH;
            // && binds tighter than ||. So a pixel is darkened if it lies on a joint, or if its
            // slab's hash has its two low bits clear and the pixel lies in the slab's first 7
            // columns.
            if (localX < Mortar || localY < Mortar || (hash & 3) == 0 && localX < 7)
            {
                color *= 0.66f;
            }
            else
            {
                color *= 0.9f + gravel * 0.28f;
            }
            return color;
        }

        /// <summary>
        /// Maps each quarter type to a wall surface; any type not listed gets Concrete.
        /// </summary>
        public static SurfaceKind ForQuarter(Core.World.Generation.QuarterType quarter)
        {
            switch (quarter)
            {
                case Core.World.Generation.QuarterType.Homesteads: return SurfaceKind.Brick;
                case Core.World.Generation.QuarterType.Merchant: return SurfaceKind.ConcreteStain;
                case Core.World.Generation.QuarterType.Workers: return SurfaceKind.BrickDark;
                case Core.World.Generation.QuarterType.UpperTerraces: return SurfaceKind.Plaster;
                default: return SurfaceKind.Concrete;
            }
        }

        /// <summary>
        /// Created on first call and reused afterwards; it does not go through Cache.
        /// </summary>
        public static Material GetLightCone()
        {
            if (lightCone != null) return lightCone;
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Hidden/InternalErrorShader");
            lightCone = new Material(shader) { name = "LampCone" };
            // Alpha 0.09 keeps the cone a faint glow.
            var tint = new Color(1f, 0.72f, 0.40f, 0.09f);
            if (lightCone.HasProperty("_BaseColor")) lightCone.SetColor("_BaseColor", tint);
            if (lightCone.HasProperty("_Color")) lightCone.SetColor("_Color", tint);
            // Прозрачная поверхность URP + UnlitShader: без перенастройки
            // конус был бы непрозрачной жёлтой крышей над фонарём.
            if (lightCone.HasProperty("_Surface")) lightCone.SetFloat("_Surface", 1f);
            // SrcAlpha/One blending is additive: it brightens what lies behind by the colour times
            // 0.09 and never darkens it.
            if (lightCone.HasProperty("_SrcBlend")) lightCone.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (lightCone.HasProperty("_DstBlend")) lightCone.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            // With ZWrite off, the cone does not hide objects drawn after it.
            if (lightCone.HasProperty("_ZWrite")) lightCone.SetFloat("_ZWrite", 0f);
            lightCone.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Queue 3000 is Unity's Transparent queue, so the cone is drawn after opaque geometry.
            lightCone.renderQueue = 3000;
            return lightCone;
        }
    }
}

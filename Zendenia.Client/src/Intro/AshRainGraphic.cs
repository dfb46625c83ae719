/*
 * Animates drifting ash or, when Rain is set, slanted rain streaks as a UI graphic. Awake seeds a
 * fixed particle set. Update advances an unscaled clock and flags the mesh dirty every frame.
 * OnPopulateMesh then works out each particle's position from its seed and that clock, and AddQuad
 * emits one quad per particle. Because positions are derived rather than stored, no particle data
 * changes after Awake.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zendenia.Client.Intro
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class AshRainGraphic : MaskableGraphic
    {
        /// <summary>
        /// Count, the speed, size and BaseAlpha ranges, and Rain's 3.2 speed factor are baked into
        /// the particles in Awake, so changing them later has no effect. Drift, Rain's drift,
        /// height and tilt, and color are read on every rebuild.
        /// </summary>
        public int Count = 140;
        public float SpeedMin = 0.06f;
        public float SpeedMax = 0.16f;
        public float SizeMin = 1.5f;
        public float SizeMax = 4f;
        public float Drift = 0.004f;
        public float BaseAlpha = 0.35f;
        public bool Rain;

        private struct Particle { public float X, Y, Speed, Size, Alpha; }
        private Particle[] particles;
        private float time;

        protected override void Awake()
        {
            base.Awake();
            // Keeps the graphic out of UI raycasts so it does not catch clicks over the elements
            // beneath it.
            raycastTarget = false;
            BuildParticles();
        }

        private void BuildParticles()
        {
            // Max(1, Count) keeps at least one particle even when Count is zero or negative.
            particles = new Particle[Mathf.Max(1, Count)];
            for (int i = 0; i < particles.Length; i++)
            {
                // X and Y are fractions of the rect from 0 to 1. Alpha spans 0.45 to 1 times
                // BaseAlpha, which is 0.1575 to 0.35 at the default of 0.35.
                particles[i] = new Particle
                {
                    X = Random.value, Y = Random.value,
                    Speed = Random.Range(SpeedMin, SpeedMax) * (Rain ? 3.2f : 1f),
                    Size = Random.Range(SizeMin, SizeMax),
                    Alpha = Random.Range(0.45f, 1f) * BaseAlpha,
                };
            }
        }

        private void Update()
        {
            // Unscaled time keeps the effect moving while Time.timeScale is zero.
            time += Time.unscaledDeltaTime;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (particles == null) return;
            Rect r = GetPixelAdjustedRect();
            for (int i = 0; i < particles.Length; i++)
            {
                Particle p = particles[i];
                // Repeating over 1.1 rather than 1 keeps each particle outside the rect for a
                // tenth of its cycle. A yy of 0 maps to the top edge, and a yy near 1.1 maps to
                // 0.1 of the height past r.y. For drift, Speed 0.1 with Drift 0.004 and no rain
                // gives 0.1 × 0.004 × 4 = 0.0016 widths per second.
                float yy = Mathf.Repeat(p.Y - time * p.Speed, 1.1f);
                float xx = Mathf.Repeat(p.X + time * p.Speed * Drift * (Rain ? 14f : 4f), 1f);
                Vector2 center = new Vector2(r.x + xx * r.width, r.y + (1f - yy) * r.height);
                float width = p.Size;
                float height = Rain ? p.Size * 7f : p.Size;
                Color c = color; c.a *= p.Alpha;
                AddQuad(vh, center, new Vector2(width, height), c, Rain ? 18f : 0f);
            }
        }

        private static void AddQuad(VertexHelper vh, Vector2 center, Vector2 size, Color color, float tilt)
        {
            // Triangle indices are offset by the current vertex count, so each quad's two
            // triangles use its own four vertices after earlier quads.
            int start = vh.currentVertCount;
            Vector2 half = size * .5f;
            // Bottom vertices shift by +skew and top vertices by −skew. Rain's tilt of 18
            // therefore leans each streak by 1.8 units at each end, and a tilt of 0 leaves the
            // quad upright.
            Vector2 skew = new Vector2(tilt * .1f, 0f);
            UIVertex v = UIVertex.simpleVert; v.color = color;
            v.position = center + new Vector2(-half.x, -half.y) + skew; vh.AddVert(v);
            v.position = center + new Vector2(-half.x, half.y) - skew; vh.AddVert(v);
            v.position = center + new Vector2(half.x, half.y) - skew; vh.AddVert(v);
            v.position = center + new Vector2(half.x, -half.y) + skew; vh.AddVert(v);
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start, start + 2, start + 3);
        }
    }
}

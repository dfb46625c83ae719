/*
 * Collects flat-shaded primitives (boxes, quads, canopies, cylinders, cones, prisms, gable roofs)
 * into parallel vertex, normal, UV and index lists, then turns them into one Unity Mesh. Each
 * shape appends its own vertices with no sharing between faces, so every facet keeps a hard
 * normal. Public shape methods go through AddTriangle or the private AddFace/AddQuad helpers,
 * which append to the lists and record indices starting at the current vertex count. ToMesh can be
 * called at any point and bakes everything added so far.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zendenia.Client.World
{
    /// <summary>Accumulates faceted triangles and emits one per-vertex mesh — no prefab sprawl for buildings.</summary>
    public sealed class MeshBuilder
    {
        /// <summary>
        /// vertices, normals and uvs must stay the same length, because every Add path appends
        /// exactly one entry to each per vertex.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>(4096);
        private readonly List<Vector3> normals = new List<Vector3>(4096);
        private readonly List<Vector2> uvs = new List<Vector2>(4096);
        /// <summary>
        /// Holds three absolute indices into vertices per triangle, taken from vertices.Count
        /// before a shape appends, so shapes can be added in any order.
        /// </summary>
        private readonly List<int> triangles = new List<int>(8192);

        public int VertexCount { get { return vertices.Count; } }

        /// <summary>Axis-aligned box, corners given in world space. UVs are world-tiled so neighbouring houses' walls continue seamlessly.</summary>
        public void AddBox(float x0, float y0, float z0, float x1, float y1, float z1, float uvScale = 0.35f)
        {
            // Inverted or zero-thickness extents on any axis add nothing.
            if (x1 <= x0 || y1 <= y0 || z1 <= z0) { return; }
            // Each corner name tells which bound it uses per axis: 0 is the low bound and X/Y/Z
            // the high bound, so pXY0 is (x1, y1, z0).
            Vector3 p000 = new Vector3(x0, y0, z0);
            Vector3 p00Z = new Vector3(x0, y0, z1);
            Vector3 p0Y0 = new Vector3(x0, y1, z0);
            Vector3 p0YZ = new Vector3(x0, y1, z1);
            Vector3 pX00 = new Vector3(x1, y0, z0);
            Vector3 pX0Z = new Vector3(x1, y0, z1);
            Vector3 pXY0 = new Vector3(x1, y1, z0);
            Vector3 pXYZ = new Vector3(x1, y1, z1);

            // Six faces give 24 vertices and 12 triangles per box. Corners only need to run around
            // each face's perimeter, since AddFace picks the winding from the given normal.
            AddFace(pX00, pX0Z, pXYZ, pXY0, Vector3.right, uvScale);
            AddFace(p00Z, p000, p0Y0, p0YZ, Vector3.left, uvScale);
            AddFace(p0Y0, p0YZ, pXYZ, pXY0, Vector3.up, uvScale);
            AddFace(p000, p00Z, pX0Z, pX00, Vector3.down, uvScale);
            AddFace(p00Z, p0YZ, pXYZ, pX0Z, Vector3.forward, uvScale);
            AddFace(p000, p0Y0, pXY0, pX00, Vector3.back, uvScale);
        }

        public void AddBox(Vector3 center, Vector3 size, float uvScale = 0.35f)
        {
            // Example: center (0,1,0) and size (2,2,4) give corners (-1,0,-2) to (1,2,2). A zero
            // or negative size component fails the extent check in the other overload and adds
            // nothing.
            Vector3 half = size * 0.5f;
            AddBox(center.x - half.x, center.y - half.y, center.z - half.z, center.x + half.x, center.y + half.y, center.z + half.z, uvScale);
        }

        /// <summary>Horizontal quad (floor/plaza). Winding faces up.</summary>
        public void AddQuadXZ(float x0, float z0, float x1, float z1, float y, float uvScale = 0.25f)
        {
            // There is no extent check here. For these corners, (b-a)×(c-a) is (0, dx·dz, 0), so a
            // rectangle with one reversed extent is flipped by AddFace and still faces up.
            Vector3 a = new Vector3(x0, y, z0);
            Vector3 b = new Vector3(x0, y, z1);
            Vector3 c = new Vector3(x1, y, z1);
            Vector3 d = new Vector3(x1, y, z0);
            AddFace(a, b, c, d, Vector3.up, uvScale);
        }

        /// <summary>Four-sided double pyramid canopy around <paramref name="center"/>: a tall top point and a shallow point below.</summary>
        public void AddCanopy(Vector3 center, float radius, float height, float uvScale = 0.18f)
        {
            // Canopies with radius or height at or below 0.05 are skipped.
            if (radius <= 0.05f || height <= 0.05f) { return; }
            Vector3 top = center + Vector3.up * height;
            // The lower apex hangs a quarter of the height below the centre, so with height 2 it
            // sits 0.5 below.
            Vector3 bottom = center - Vector3.up * (height * 0.25f);
            Vector3 east = center + Vector3.right * radius;
            Vector3 north = center + Vector3.forward * radius;
            Vector3 west = center - Vector3.right * radius;
            Vector3 south = center - Vector3.forward * radius;
            // Every upper triangle carries a straight-up normal and every lower one straight down,
            // instead of its own slope. Lighting therefore only separates top from underside. The
            // canopy adds 8 triangles and 24 vertices.
            AddTriangle(top, north, east, Vector3.up, uvScale);
            AddTriangle(top, east, south, Vector3.up, uvScale);
            AddTriangle(top, south, west, Vector3.up, uvScale);
            AddTriangle(top, west, north, Vector3.up, uvScale);
            AddTriangle(bottom, east, north, Vector3.down, uvScale);
            AddTriangle(bottom, south, east, Vector3.down, uvScale);
            AddTriangle(bottom, west, south, Vector3.down, uvScale);
            AddTriangle(bottom, north, west, Vector3.down, uvScale);
        }

        public void AddTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 normal, float uvScale = 0.25f)
        {
            // Winding is taken exactly as given, with no check against the normal as AddFace does.
            int v = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            for (int i = 0; i < 3; i++) { normals.Add(normal); }
            // Projects u from x+z and v from y. Example: point (1,2,3) at scale 0.25 gives UV
            // (1.0, 0.5).
            uvs.Add(new Vector2(a.x + a.z, a.y) * uvScale);
            uvs.Add(new Vector2(b.x + b.z, b.y) * uvScale);
            uvs.Add(new Vector2(c.x + c.z, c.y) * uvScale);
            triangles.Add(v);
            triangles.Add(v + 1);
            triangles.Add(v + 2);
        }

        /// <summary>
        /// Corners must run around the quad's perimeter, because it is split as the fan a-b-c and
        /// a-c-d.
        /// </summary>
        private void AddFace(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, float uvScale)
        {
            int v = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);
            for (int i = 0; i < 4; i++) { normals.Add(normal); }
            // World-tiled UVs: pick the two horizontal-ish axes for the projection.
            if (Mathf.Abs(normal.y) > 0.5f)
            {
                // Faces with a mostly vertical normal map world x,z. At scale 0.35, corner
                // (10,0,4) maps to (3.5, 1.4).
                uvs.Add(new Vector2(a.x, a.z) * uvScale);
                uvs.Add(new Vector2(b.x, b.z) * uvScale);
                uvs.Add(new Vector2(c.x, c.z) * uvScale);
                uvs.Add(new Vector2(d.x, d.z) * uvScale);
            }
            else if (Mathf.Abs(normal.x) > 0.5f)
            {
                // Faces pointing along ±x map z to u and y to v. All other faces map x and y, so
                // walls in one plane tile continuously across separate shapes.
                uvs.Add(new Vector2(a.z, a.y) * uvScale);
                uvs.Add(new Vector2(b.z, b.y) * uvScale);
                uvs.Add(new Vector2(c.z, c.y) * uvScale);
                uvs.Add(new Vector2(d.z, d.y) * uvScale);
            }
            else
            {
                uvs.Add(new Vector2(a.x, a.y) * uvScale);
                uvs.Add(new Vector2(b.x, b.y) * uvScale);
                uvs.Add(new Vector2(c.x, c.y) * uvScale);
                uvs.Add(new Vector2(d.x, d.y) * uvScale);
            }
            // Emit so the triangle's winding agrees with the declared normal (otherwise it is culled from one side).
            Vector3 faceNormal = Vector3.Cross(b - a, c - a);
            // Example: AddBox's +x face gives (b-a)×(c-a) = (-dz·dy, 0, 0), which opposes
            // Vector3.right, so the reversed order below is used. A zero dot product on a
            // degenerate quad takes the forward order.
            if (Vector3.Dot(faceNormal, normal) >= 0f)
            {
                triangles.Add(v); triangles.Add(v + 1); triangles.Add(v + 2);
                triangles.Add(v); triangles.Add(v + 2); triangles.Add(v + 3);
            }
            else
            {
                triangles.Add(v); triangles.Add(v + 2); triangles.Add(v + 1);
                triangles.Add(v); triangles.Add(v + 3); triangles.Add(v + 2);
            }
        }

        /// <summary>Low-poly approximation of a round tower/cylinder standing on (centerX, y0, centerZ).</summary>
        public void AddCylinder(float centerX, float y0, float centerZ, float radius, float height, int segments = 10, float uvScale = 0.35f)
        {
            // Near-zero radius or height adds nothing.
            if (radius <= 0.001f || height <= 0.001f) { return; }
            // Segment counts outside 6–24 are clamped, which bounds the output at 12 to 48
            // vertices per segment ring.
            segments = Mathf.Clamp(segments, 6, 24);
            Vector3 top = new Vector3(centerX, y0 + height, centerZ);
            Vector3 bottom = new Vector3(centerX, y0, centerZ);
            for (int i = 0; i < segments; i++)
            {
                // Segment i spans i/segments to (i+1)/segments of a full turn. With 12 segments,
                // segment 0 runs from 0 to π/6 radians, and the last ends at 2π so the ring
                // closes.
                float a = (float)i / segments * Mathf.PI * 2f;
                float b = (float)(i + 1) / segments * Mathf.PI * 2f;
                // Rim points are built at y 0 and then lifted: a1/b1 to y0 for the base, a2/b2 to
                // y0+height for the top.
                Vector3 a0 = new Vector3(centerX + Mathf.Cos(a) * radius, 0f, centerZ + Mathf.Sin(a) * radius);
                Vector3 b0 = new Vector3(centerX + Mathf.Cos(b) * radius, 0f, centerZ + Mathf.Sin(b) * radius);
                Vector3 a1 = a0 + Vector3.up * y0;
                Vector3 b1 = b0 + Vector3.up * y0;
                Vector3 a2 = a0 + Vector3.up * (y0 + height);
                Vector3 b2 = b0 + Vector3.up * (y0 + height);
                // Both side triangles of a segment share one horizontal normal at the segment's
                // mid-angle, which gives the faceted look.
                Vector3 outward = new Vector3(Mathf.Cos((a + b) * 0.5f), 0f, Mathf.Sin((a + b) * 0.5f));
                AddTriangle(a1, b2, b1, outward, uvScale);
                AddTriangle(a1, a2, b2, outward, uvScale);
                // The caps are fans to the centre points. Each segment adds four triangles, so 12
                // segments give 48 triangles and 144 vertices.
                AddTriangle(bottom, a1, b1, Vector3.down, uvScale);
                AddTriangle(top, b2, a2, Vector3.up, uvScale);
            }
        }

        /// <summary>Cone fan toward an apex (bell hoods, castle caps). Base at baseY, tip at baseY+height.</summary>
        public void AddCone(float centerX, float baseY, float centerZ, float radius, float height, int segments = 8, float uvScale = 0.3f)
        {
            if (radius <= 0.001f || height <= 0.001f) { return; }
            // The segment count is clamped to 5–16.
            segments = Mathf.Clamp(segments, 5, 16);
            Vector3 tip = new Vector3(centerX, baseY + height, centerZ);
            Vector3 mid = new Vector3(centerX, baseY, centerZ);
            for (int i = 0; i < segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                float b = (float)(i + 1) / segments * Mathf.PI * 2f;
                Vector3 a0 = new Vector3(centerX + Mathf.Cos(a) * radius, baseY, centerZ + Mathf.Sin(a) * radius);
                Vector3 b0 = new Vector3(centerX + Mathf.Cos(b) * radius, baseY, centerZ + Mathf.Sin(b) * radius);
                // Side triangles get their real sloped normal from the tip and rim points. The
                // base is a downward fan to the centre, wound in the opposite order.
                AddTriangle(tip, b0, a0, Normal(tip, b0, a0), uvScale);
                AddTriangle(mid, a0, b0, Vector3.down, uvScale);
            }
        }

        /// <summary>Truncated cone / low-poly cylinder with independent bottom and top radii.</summary>
        public void AddTruncatedCone(float centerX, float y0, float centerZ, float radiusBottom, float radiusTop, float height, int segments = 12, float uvScale = 0.3f)
        {
            // Only height is checked: either radius may be zero or larger than the other, and no
            // end caps are emitted.
            if (height <= 0.001f) { return; }
            segments = Mathf.Clamp(segments, 5, 24);
            for (int i = 0; i < segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                float b = (float)(i + 1) / segments * Mathf.PI * 2f;
                Vector3 a0 = new Vector3(centerX + Mathf.Cos(a) * radiusBottom, y0, centerZ + Mathf.Sin(a) * radiusBottom);
                Vector3 b0 = new Vector3(centerX + Mathf.Cos(b) * radiusBottom, y0, centerZ + Mathf.Sin(b) * radiusBottom);
                Vector3 a1 = new Vector3(centerX + Mathf.Cos(a) * radiusTop, y0 + height, centerZ + Mathf.Sin(a) * radiusTop);
                Vector3 b1 = new Vector3(centerX + Mathf.Cos(b) * radiusTop, y0 + height, centerZ + Mathf.Sin(b) * radiusTop);
                // This normal stays horizontal even when the radii differ and the sides slope.
                Vector3 outward = new Vector3(Mathf.Cos((a + b) * 0.5f), 0f, Mathf.Sin((a + b) * 0.5f));
                AddTriangle(a0, a1, b1, outward, uvScale);
                AddTriangle(a0, b1, b0, outward, uvScale);
            }
        }

        /// <summary>Solid square prism between two centre points (crosses, spires, columns).</summary>
        public void AddPrism(Vector3 bottomCenter, Vector3 topCenter, float radius, float uvScale = 0.35f)
        {
            // Prisms with near-zero radius are skipped.
            if (radius <= 0.001f) { return; }
            Vector3 ex = Vector3.right * radius;
            Vector3 ez = Vector3.forward * radius;
            // The cross-section is an axis-aligned square of half-width radius around each centre.
            // If topCenter is offset sideways the sides shear, while the declared normals stay
            // axis-aligned.
            Vector3 b00 = bottomCenter - ex - ez;
            Vector3 bX0 = bottomCenter + ex - ez;
            Vector3 bXZ = bottomCenter + ex + ez;
            Vector3 b0Z = bottomCenter - ex + ez;
            Vector3 t00 = topCenter - ex - ez;
            Vector3 tX0 = topCenter + ex - ez;
            Vector3 tXZ = topCenter + ex + ez;
            Vector3 t0Z = topCenter - ex + ez;
            AddFace(bX0, bXZ, tXZ, tX0, Vector3.right, uvScale);
            AddFace(b0Z, b00, t00, t0Z, Vector3.left, uvScale);
            AddFace(b0Z, bXZ, tXZ, t0Z, Vector3.forward, uvScale);
            AddFace(b00, bX0, tX0, t00, Vector3.back, uvScale);
            // The end caps use the same corner points as the sides.
            AddFace(t00, tX0, tXZ, t0Z, Vector3.up, uvScale);
            AddFace(b00, b0Z, bXZ, bX0, Vector3.down, uvScale);
        }

        /// <summary>Peaked gable roof spanning [x0..x1] × [z0..z1] at base height, ridge centred.</summary>
        public void AddGableRoof(float x0, float z0, float x1, float z1, float baseY, float ridgeHeight, bool ridgeAlongX, float overhang)
        {
            // The overhang is not checked; a negative value pulls the eaves inside the footprint.
            if (x1 <= x0 || z1 <= z0) { return; }
            // The overhang pushes the eaves out on all four sides. The ridge is centred on the
            // footprint without overhang but runs the full eave length.
            float eaveX0 = x0 - overhang, eaveX1 = x1 + overhang;
            float eaveZ0 = z0 - overhang, eaveZ1 = z1 + overhang;
            float eaveY = baseY;
            float topY = baseY + ridgeHeight;
            Vector3 e00 = new Vector3(eaveX0, eaveY, eaveZ0);
            Vector3 e10 = new Vector3(eaveX1, eaveY, eaveZ0);
            Vector3 e01 = new Vector3(eaveX0, eaveY, eaveZ1);
            Vector3 e11 = new Vector3(eaveX1, eaveY, eaveZ1);
            if (ridgeAlongX)
            {
                // Example: x 0..4, z 0..6, overhang 0.5 put the ridge at z=3, running from x=-0.5
                // to x=4.5.
                float midZ = (z0 + z1) * 0.5f;
                Vector3 r0 = new Vector3(eaveX0, topY, midZ);
                Vector3 r1 = new Vector3(eaveX1, topY, midZ);
                // The slopes rely on the point order for winding; AddQuad does no flip check. The
                // gable triangles close the two open ends.
                AddQuad(r0, r1, e10, e00, 0.4f);
                AddQuad(r1, r0, e01, e11, 0.4f);
                AddTriangle(r0, e00, e01, Normal(r0, e00, e01), 0.4f);
                AddTriangle(r1, e11, e10, Normal(r1, e11, e10), 0.4f);
            }
            else
            {
                float midX = (x0 + x1) * 0.5f;
                Vector3 r0 = new Vector3(midX, topY, eaveZ0);
                Vector3 r1 = new Vector3(midX, topY, eaveZ1);
                AddQuad(r1, r0, e00, e01, 0.4f);
                AddQuad(r0, r1, e10, e11, 0.4f);
                AddTriangle(r0, e10, e00, Normal(r0, e10, e00), 0.4f);
                AddTriangle(r1, e01, e11, Normal(r1, e01, e11), 0.4f);
            }
        }

        /// <summary>
        /// Both halves share the normal computed from the first three corners, so a non-planar quad
        /// is shaded as flat.
        /// </summary>
        private void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float uvScale)
        {
            Vector3 normal = Normal(a, b, c);
            AddTriangle(a, b, c, normal, uvScale);
            AddTriangle(a, c, d, normal, uvScale);
        }

        /// <summary>
        /// Falls back to up when the unnormalised cross product has squared length at or below
        /// 1e-6, i.e. for a near-zero-area triangle.
        /// </summary>
        private static Vector3 Normal(Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            return n.sqrMagnitude > 1e-6f ? n.normalized : Vector3.up;
        }

        /// <summary>
        /// Each call builds a new Mesh from the current lists. The builder is not cleared, so later
        /// calls include earlier shapes.
        /// </summary>
        public Mesh ToMesh(string name)
        {
            Mesh mesh = new Mesh { name = name };
            // The default 16-bit index format tops out at 65535, so large builders switch to
            // 32-bit indices.
            if (vertices.Count > 65000) { mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; }
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Bounds are recomputed after the triangles are set, so culling uses the final
            // geometry.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

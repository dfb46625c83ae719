// Stand-in for the game engine's mesh (UnityEngine.Mesh), written from this project's calls.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Vertex data, kept as given; nothing is drawn.</summary>
    public sealed class Mesh : Object
    {
        private List<Vector3> normals = new List<Vector3>();
        private List<Vector2> uvs = new List<Vector2>();

        public IndexFormat indexFormat { get; set; }

        public Vector3[] vertices { get; set; } = new Vector3[0];

        public int[] triangles { get; set; } = new int[0];

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            normals = new List<Vector3>(inNormals);
        }

        public void SetUVs(int channel, List<Vector2> inUvs)
        {
            uvs = new List<Vector2>(inUvs);
        }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            triangles = inTriangles.ToArray();
        }

        /// <summary>Bounds are only used for drawing, so there is nothing to compute.</summary>
        public void RecalculateBounds()
        {
        }
    }
}

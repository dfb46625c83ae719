// Stand-in for the game engine's mesh holder (UnityEngine.MeshFilter), written from this project's calls.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

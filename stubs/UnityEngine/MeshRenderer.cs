// Stand-in for the game engine's mesh renderer (UnityEngine.MeshRenderer), written from this project's calls.
namespace UnityEngine
{
    public sealed class MeshRenderer : Renderer
    {
    }
}

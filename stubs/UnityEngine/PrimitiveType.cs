// Stand-in for the game engine's built-in shapes (UnityEngine.PrimitiveType), written from this project's calls.
namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3
    }
}

// Stand-in for the game engine's physics collider (UnityEngine.Collider), written from this project's calls.
namespace UnityEngine
{
    /// <summary>Added by GameObject.CreatePrimitive; the engine's physics is not modelled.</summary>
    public class Collider : Component
    {
    }
}

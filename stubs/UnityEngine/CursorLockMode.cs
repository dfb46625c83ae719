// Stand-in for the game engine's cursor lock states (UnityEngine.CursorLockMode), written from this project's calls.
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }
}

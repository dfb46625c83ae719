// Stand-in for the game engine's mouse cursor (UnityEngine.Cursor), written from this project's calls.
namespace UnityEngine
{
    /// <summary>Cursor state as data; there is no window to apply it to.</summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static bool visible { get; set; } = true;
    }
}

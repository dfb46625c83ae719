// Stand-in for the game engine's ambient light source (UnityEngine.Rendering.AmbientMode), written from this project's calls.
namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Skybox = 0,
        Flat = 3
    }
}

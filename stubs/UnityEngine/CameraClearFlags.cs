// Stand-in for the game engine's camera background modes (UnityEngine.CameraClearFlags), written from this project's calls.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }
}

// Stand-in for the game engine's scene load modes (UnityEngine.SceneManagement.LoadSceneMode), written from this project's calls.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }
}

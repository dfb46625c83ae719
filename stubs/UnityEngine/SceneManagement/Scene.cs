// Stand-in for the game engine's scene handle (UnityEngine.SceneManagement.Scene), written from this project's calls.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }
}

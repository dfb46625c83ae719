// Stand-in for the game engine's scene handle (UnityEngine.SceneManagement.Scene), written from this project's calls.
namespace UnityEngine.SceneManagement
{
    /// <summary>A scene by name; the default value is the invalid scene.</summary>
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public bool isLoaded => IsValid();

        public bool IsValid()
        {
            return name != null;
        }
    }
}

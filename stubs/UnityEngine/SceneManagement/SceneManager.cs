// Stand-in for the game engine's scene loader (UnityEngine.SceneManagement.SceneManager), written from this project's calls.
namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// No scene is built into the stand-in: objects are made in code, each belonging to the scene
    /// named by EngineLoop.SceneName when it was created. A scene is loaded while it has a live
    /// object.
    /// </summary>
    public static class SceneManager
    {
        /// <summary>No scene asset exists, so this is always null.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            return null;
        }

        /// <summary>The loaded scene of that name, or the invalid scene.</summary>
        public static Scene GetSceneByName(string name)
        {
            foreach (GameObject gameObject in EngineLoop.Objects)
            {
                if (!gameObject.destroyed && gameObject.scene.name == name)
                {
                    return new Scene(name);
                }
            }
            return default;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            return UnloadSceneAsync(GetSceneByName(sceneName));
        }

        /// <summary>Destroys the scene's objects at the end of the frame; null for a scene not loaded.</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid())
            {
                return null;
            }
            foreach (GameObject gameObject in new System.Collections.Generic.List<GameObject>(EngineLoop.Objects))
            {
                if (!gameObject.destroyed && gameObject.scene.name == scene.name)
                {
                    Object.Destroy(gameObject);
                }
            }
            AsyncOperation operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }
    }
}

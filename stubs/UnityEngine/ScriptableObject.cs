// Stand-in for the game engine's data asset base (UnityEngine.ScriptableObject), written from this project's calls.
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>A new instance of T, named after its type.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T { name = typeof(T).Name };
        }
    }
}

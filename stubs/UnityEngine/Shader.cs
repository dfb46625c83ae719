// Stand-in for the game engine's shader handle (UnityEngine.Shader), written from this project's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A shader by name. The stand-in's build contains every shader the project names, so Find
    /// gives one for any non-empty name (the same object each time); nothing is compiled.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, float> globalFloats = new Dictionary<string, float>();

        private Shader(string name)
        {
            objectName = name;
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader(name);
                shaders[name] = shader;
            }
            return shader;
        }

        /// <summary>A float every material sees under that name.</summary>
        public static void SetGlobalFloat(string name, float value)
        {
            globalFloats[name] = value;
        }
    }
}

// Stand-in for the game engine's asset loader (UnityEngine.Resources), written from this project's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();

        /// <summary>No assets ship with the stand-in, so this is always null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            return null;
        }

        /// <summary>The engine's built-in fonts (one object per name); any other type gives null.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font))
            {
                return null;
            }
            if (!fonts.TryGetValue(path, out Font font))
            {
                font = new Font(path);
                fonts[path] = font;
            }
            return font as T;
        }
    }
}

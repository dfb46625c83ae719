// Stand-in for the game engine's per-renderer material overrides (UnityEngine.MaterialPropertyBlock), written from this project's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void Clear()
        {
            colors.Clear();
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }
    }
}

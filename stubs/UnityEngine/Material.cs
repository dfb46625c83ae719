// Stand-in for the game engine's material (UnityEngine.Material), written from this project's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A shader with named property values and keywords, kept as data. Every property name is
    /// accepted (HasProperty is true for any name), since no shader is compiled.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> properties;
        private readonly HashSet<string> keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            properties = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        /// <summary>A copy of another material: shader, values, keywords and name.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
            objectName = source.objectName;
            renderQueue = source.renderQueue;
        }

        private readonly Shader shader;

        public int renderQueue { get; set; } = 2000;

        public Texture mainTexture
        {
            get { return properties.TryGetValue("_MainTex", out object value) ? value as Texture : null; }
            set { properties["_MainTex"] = value; }
        }

        public bool HasProperty(string name)
        {
            return !string.IsNullOrEmpty(name);
        }

        public void SetColor(string name, Color value)
        {
            properties[name] = value;
        }

        public void SetFloat(string name, float value)
        {
            properties[name] = value;
        }

        public void SetInt(string name, int value)
        {
            properties[name] = (float)value;
        }

        public void SetTexture(string name, Texture value)
        {
            properties[name] = value;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }
    }
}

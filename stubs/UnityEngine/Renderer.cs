// Stand-in for the game engine's renderer base (UnityEngine.Renderer), written from this project's calls.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Draw settings of an object, kept as data. `material` gives this renderer its own copy of
    /// the shared material on first use, as in the engine.
    /// </summary>
    public class Renderer : Component
    {
        private Material sharedMaterialValue;
        private bool ownsMaterial;
        private MaterialPropertyBlock propertyBlock;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get { return sharedMaterialValue; }
            set
            {
                sharedMaterialValue = value;
                ownsMaterial = false;
            }
        }

        public Material material
        {
            get
            {
                if (!ownsMaterial && sharedMaterialValue != null)
                {
                    sharedMaterialValue = new Material(sharedMaterialValue) { name = sharedMaterialValue.name + " (Instance)" };
                    ownsMaterial = true;
                }
                return sharedMaterialValue;
            }
            set
            {
                sharedMaterialValue = value;
                ownsMaterial = true;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock = properties;
        }
    }
}

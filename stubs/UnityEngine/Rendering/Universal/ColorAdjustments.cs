// Stand-in for URP's colour adjustment settings (UnityEngine.Rendering.Universal.ColorAdjustments), written from this project's calls.
namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<Color> colorFilter { get; } = new VolumeParameter<Color>();

        public VolumeParameter<float> saturation { get; } = new VolumeParameter<float>();

        public VolumeParameter<float> postExposure { get; } = new VolumeParameter<float>();
    }
}

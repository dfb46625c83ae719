// Stand-in for URP's tonemapping settings (UnityEngine.Rendering.Universal.Tonemapping), written from this project's calls.
namespace UnityEngine.Rendering.Universal
{
    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode { get; } = new VolumeParameter<TonemappingMode>();
    }
}

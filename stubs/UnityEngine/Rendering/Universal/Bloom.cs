// Stand-in for URP's bloom effect settings (UnityEngine.Rendering.Universal.Bloom), written from this project's calls.
namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> threshold { get; } = new VolumeParameter<float>();

        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>();

        public VolumeParameter<float> scatter { get; } = new VolumeParameter<float>();
    }
}

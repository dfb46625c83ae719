// Stand-in for URP's film grain settings (UnityEngine.Rendering.Universal.FilmGrain), written from this project's calls.
namespace UnityEngine.Rendering.Universal
{
    public sealed class FilmGrain : VolumeComponent
    {
        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>();

        public VolumeParameter<FilmGrainLookup> type { get; } = new VolumeParameter<FilmGrainLookup>();

        public VolumeParameter<float> response { get; } = new VolumeParameter<float>();
    }
}

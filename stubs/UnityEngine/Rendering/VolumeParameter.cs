// Stand-in for the game engine's post-processing setting (UnityEngine.Rendering.VolumeParameter), written from this project's calls.
namespace UnityEngine.Rendering
{
    /// <summary>An effect setting; Override sets the value the effect would use.</summary>
    public class VolumeParameter<T>
    {
        private T value;

        public void Override(T x)
        {
            value = x;
        }
    }
}

// Stand-in for the game engine's UI texture image (UnityEngine.UI.RawImage), written from this project's calls.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}

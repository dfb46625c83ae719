// Stand-in for the game engine's clippable UI drawable (UnityEngine.UI.MaskableGraphic), written from this project's calls.
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
    }
}

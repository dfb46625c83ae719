// Stand-in for the game engine's UI outline effect (UnityEngine.UI.Outline), written from this project's calls.
namespace UnityEngine.UI
{
    public class Outline : Shadow
    {
    }
}

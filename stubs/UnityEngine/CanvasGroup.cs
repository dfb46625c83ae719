// Stand-in for the game engine's UI group fader (UnityEngine.CanvasGroup), written from this project's calls.
namespace UnityEngine
{
    /// <summary>Alpha and input flags for a UI subtree; data only.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }
}

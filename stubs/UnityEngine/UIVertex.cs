// Stand-in for the game engine's UI vertex (UnityEngine.UIVertex), written from this project's calls.
namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;

        /// <summary>A white vertex at the origin.</summary>
        public static UIVertex simpleVert => new UIVertex { position = Vector3.zero, color = new Color32(255, 255, 255, 255) };
    }
}

// Stand-in for the game engine's UI scale setting (UnityEngine.UI.CanvasScaler), written from this project's calls.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Pixels per canvas unit of its canvas. ScaleWithScreenSize blends the width and height
    /// ratios to the reference resolution logarithmically by matchWidthOrHeight.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public float matchWidthOrHeight { get; set; }

        internal float ScaleFactor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f)
            {
                return 1f;
            }
            float logWidth = System.MathF.Log2(Screen.width / referenceResolution.x);
            float logHeight = System.MathF.Log2(Screen.height / referenceResolution.y);
            return Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, matchWidthOrHeight));
        }
    }
}

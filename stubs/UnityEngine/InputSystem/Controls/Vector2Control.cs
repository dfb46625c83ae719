// Stand-in for the Input System's 2D value control (UnityEngine.InputSystem.Controls.Vector2Control), written from this project's calls.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A 2D value such as the pointer position or its motion. Tests set it with the stand-in
    /// method Set; a motion (delta) value lasts for the next frame only, a position stays.
    /// </summary>
    public sealed class Vector2Control
    {
        private readonly bool perFrame;
        private Vector2 value;
        private int setFrame = -1;

        internal Vector2Control(bool perFrame)
        {
            this.perFrame = perFrame;
        }

        public Vector2 ReadValue()
        {
            return !perFrame || setFrame == Time.frameCount ? value : Vector2.zero;
        }

        /// <summary>Stand-in: the value from the next frame on (a delta: for that frame only).</summary>
        public void Set(Vector2 newValue)
        {
            value = newValue;
            setFrame = Time.frameCount + 1;
        }

        internal void Clear()
        {
            value = Vector2.zero;
            setFrame = -1;
        }
    }
}

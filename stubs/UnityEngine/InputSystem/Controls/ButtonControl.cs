// Stand-in for the Input System's button control (UnityEngine.InputSystem.Controls.ButtonControl), written from this project's calls.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A key or mouse button. Tests drive it with the stand-in methods Press, Release and Tap;
    /// each takes effect at the next frame: wasPressedThisFrame is true during exactly that one
    /// frame, isPressed from then until released.
    /// </summary>
    public class ButtonControl
    {
        private bool held;
        private int pressedFrame = -1;
        private int releaseFrame = int.MaxValue;

        /// <summary>Held down (from the frame after Press until the frame after Release).</summary>
        public virtual bool isPressed => held && Time.frameCount < releaseFrame;

        /// <summary>True only during the frame after Press (or Tap).</summary>
        public virtual bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        /// <summary>Stand-in: pushes the button down for the next frame; it stays down until Release.</summary>
        public void Press()
        {
            held = true;
            pressedFrame = Time.frameCount + 1;
            releaseFrame = int.MaxValue;
        }

        /// <summary>Stand-in: lets the button go from the next frame on.</summary>
        public void Release()
        {
            releaseFrame = Time.frameCount + 1;
        }

        /// <summary>Stand-in: pressed during the next frame only, released from the one after.</summary>
        public void Tap()
        {
            Press();
            releaseFrame = Time.frameCount + 2;
        }

        internal void Clear()
        {
            held = false;
            pressedFrame = -1;
            releaseFrame = int.MaxValue;
        }
    }
}

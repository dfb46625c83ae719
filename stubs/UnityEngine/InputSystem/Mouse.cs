// Stand-in for the Input System mouse (UnityEngine.InputSystem.Mouse), written from this project's calls.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The one mouse. Tests click with `Mouse.current.leftButton.Tap()`, place the pointer with
    /// `position.Set(pixels)` (origin lower left) and move it with `delta.Set(motion)` for one
    /// frame. EngineLoop.Reset releases the buttons and zeroes the values.
    /// </summary>
    public sealed class Mouse
    {
        private Mouse()
        {
            EngineLoop.Resetting += Clear;
        }

        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();

        public ButtonControl rightButton { get; } = new ButtonControl();

        /// <summary>Pointer position in pixels from the lower-left corner of the screen.</summary>
        public Vector2Control position { get; } = new Vector2Control(false);

        /// <summary>Pointer motion in pixels during the current frame.</summary>
        public Vector2Control delta { get; } = new Vector2Control(true);

        private void Clear()
        {
            leftButton.Clear();
            rightButton.Clear();
            position.Clear();
            delta.Clear();
        }
    }
}

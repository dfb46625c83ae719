// Stand-in for the Input System's any-key control (UnityEngine.InputSystem.Controls.AnyKeyControl), written from this project's calls.
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>Pressed while any key of its keyboard is.</summary>
    public sealed class AnyKeyControl : ButtonControl
    {
        private readonly IEnumerable<KeyControl> keys;

        internal AnyKeyControl(IEnumerable<KeyControl> keys)
        {
            this.keys = keys;
        }

        public override bool isPressed
        {
            get
            {
                foreach (KeyControl key in keys)
                {
                    if (key.isPressed)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// True if any key went down this frame, even with another already held; the Input System
        /// then gives false.
        /// </summary>
        public override bool wasPressedThisFrame
        {
            get
            {
                foreach (KeyControl key in keys)
                {
                    if (key.wasPressedThisFrame)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}

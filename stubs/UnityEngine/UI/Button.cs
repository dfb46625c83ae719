// Stand-in for the game engine's UI button (UnityEngine.UI.Button), written from this project's calls.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// A clickable element. A click is `button.onClick.Invoke()`: every listener runs at once, in
    /// the order added (no pointer raycasting is modelled).
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

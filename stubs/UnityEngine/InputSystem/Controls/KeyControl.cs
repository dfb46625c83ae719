// Stand-in for the Input System's key control (UnityEngine.InputSystem.Controls.KeyControl), written from this project's calls.
namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl : ButtonControl
    {
    }
}

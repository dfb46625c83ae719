// Stand-in for the game engine's event callback type (UnityEngine.Events.UnityAction), written from this project's calls.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

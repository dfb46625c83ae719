// Stand-in for the game engine's yield instruction base (UnityEngine.YieldInstruction), written from this project's calls.
namespace UnityEngine
{
    /// <summary>Base of the values a coroutine can yield to wait.</summary>
    public class YieldInstruction
    {
    }
}

// Stand-in for the game engine's HTTP request operation (UnityEngine.Networking.UnityWebRequestAsyncOperation), written from this project's calls.
namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }
}

// Stand-in for the game engine's platform ids (UnityEngine.RuntimePlatform), written from this project's calls.
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
        LinuxServer,
        WindowsServer,
        OSXServer
    }
}

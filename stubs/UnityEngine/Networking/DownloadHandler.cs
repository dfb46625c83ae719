// Stand-in for the game engine's response body receiver (UnityEngine.Networking.DownloadHandler), written from this project's calls.
namespace UnityEngine.Networking
{
    public abstract class DownloadHandler
    {
        /// <summary>The body as UTF-8 text, where the handler keeps it; otherwise null.</summary>
        public virtual string text => null;

        internal abstract void Receive(byte[] body);
    }
}

// Stand-in for the game engine's in-memory response body (UnityEngine.Networking.DownloadHandlerBuffer), written from this project's calls.
using System.Text;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        private byte[] data = new byte[0];

        public override string text => Encoding.UTF8.GetString(data);

        internal override void Receive(byte[] body)
        {
            data = body;
        }
    }
}

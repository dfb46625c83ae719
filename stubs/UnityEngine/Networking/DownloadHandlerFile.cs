// Stand-in for the game engine's response-to-file writer (UnityEngine.Networking.DownloadHandlerFile), written from this project's calls.
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>Writes the response body to a file (its folder is created).</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string path;

        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }

        internal override void Receive(byte[] body)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllBytes(path, body);
        }
    }
}

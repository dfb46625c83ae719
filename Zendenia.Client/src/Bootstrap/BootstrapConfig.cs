/*
 * Serializable data shapes for a client build manifest: a version string plus a list of files,
 * each with a path, a size and a SHA-256 hash.
 */
using System;
using System.Collections.Generic;

namespace Zendenia.Client.Bootstrap
{
    [Serializable]
    public sealed class ClientBuildManifest
    {
        public string version;
        public List<ClientBuildFile> files;
    }

    [Serializable]
    public sealed class ClientBuildFile
    {
        public string path;
        public long size;
        public string sha256;
    }
}

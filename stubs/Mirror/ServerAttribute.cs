// Stand-in for the networking library's [Server] (Mirror.ServerAttribute), written from this project's calls.
using System;

namespace Mirror
{
    /// <summary>Plain marker for server-only methods.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerAttribute : Attribute
    {
    }
}

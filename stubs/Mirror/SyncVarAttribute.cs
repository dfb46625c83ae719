// Stand-in for the networking library's [SyncVar] (Mirror.SyncVarAttribute), written from this project's calls.
using System;

namespace Mirror
{
    /// <summary>Plain marker: server and clients read the same field in process.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncVarAttribute : Attribute
    {
    }
}

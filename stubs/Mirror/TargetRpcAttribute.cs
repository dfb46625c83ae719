// Stand-in for the networking library's [TargetRpc] (Mirror.TargetRpcAttribute), written from this project's calls.
using System;

namespace Mirror
{
    /// <summary>Plain marker: the call runs in place on the shared object.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute
    {
        public int channel = Channels.Reliable;
    }
}

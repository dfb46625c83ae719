// Stand-in for the networking library's [Command] (Mirror.CommandAttribute), written from this project's calls.
using System;

namespace Mirror
{
    /// <summary>
    /// Plain marker: the player object is shared by server and client in process, so a call runs
    /// in place. A command sent by an InProcessClient goes through RemoteProcedureCalls.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute
    {
        public int channel = Channels.Reliable;
    }
}

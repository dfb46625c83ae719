// Stand-in for a socket transport of the networking library (e.g. KCP or Telepathy): in-process, loopback addresses only.
namespace Mirror
{
    /// <summary>
    /// The server listens on Port; a client reaches it only through a loopback address (localhost,
    /// 127.0.0.0/8, ::1) at that port, in this process. Any other address fails like an
    /// unreachable host.
    /// </summary>
    public sealed class LoopbackTransport : Transport, PortTransport
    {
        public ushort port = 7777;

        public ushort Port
        {
            get { return port; }
            set { port = value; }
        }
    }
}

// Stand-in for the networking library's port interface (Mirror.PortTransport), written from this project's calls.
namespace Mirror
{
    /// <summary>A transport that listens on and connects to a port.</summary>
    public interface PortTransport
    {
        ushort Port { get; set; }
    }
}

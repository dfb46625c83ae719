// Stand-in for the networking library's remote call signature (Mirror.RemoteCalls.RemoteCallDelegate), written from this project's calls.
namespace Mirror.RemoteCalls
{
    /// <summary>Reads a call's arguments from the reader and runs it on obj.</summary>
    public delegate void RemoteCallDelegate(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection);
}

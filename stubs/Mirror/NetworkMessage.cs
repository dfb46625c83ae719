// Stand-in for the networking library's message marker (Mirror.NetworkMessage), written from this project's calls.
namespace Mirror
{
    /// <summary>Marks a struct that can be sent with Send, SendToAll and RegisterHandler.</summary>
    public interface NetworkMessage
    {
    }
}

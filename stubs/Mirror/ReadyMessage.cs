// Stand-in for the networking library's internal ready message (Mirror.ReadyMessage).
namespace Mirror
{
    /// <summary>Client to server: this client wants to see spawned objects.</summary>
    internal struct ReadyMessage : NetworkMessage
    {
    }
}

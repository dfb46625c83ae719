// Stand-in for the networking library's internal add-player request (Mirror.AddPlayerMessage).
namespace Mirror
{
    /// <summary>Client to server: asks the NetworkManager to create this client's player.</summary>
    internal struct AddPlayerMessage : NetworkMessage
    {
    }
}

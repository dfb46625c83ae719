// Stand-in for the networking library's internal command message (Mirror.CommandMessage).
namespace Mirror
{
    /// <summary>Client to server: run a [Command] on a spawned object with serialized arguments.</summary>
    internal struct CommandMessage : NetworkMessage
    {
        public uint NetId;
        public int ComponentIndex;
        public string Function;
        public byte[] Payload;
    }
}

// Stand-in for the networking library's channel ids (Mirror.Channels), written from this project's calls.
namespace Mirror
{
    /// <summary>
    /// Channel ids. In process nothing is lost or reordered, so both channels deliver every
    /// message in order.
    /// </summary>
    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }
}

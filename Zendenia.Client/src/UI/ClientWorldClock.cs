namespace Zendenia.Client.UI
{
    /// <summary>
    /// Last world state the server sent: game hour, weather and curfew. Written by the message
    /// handlers, read by the atmosphere.
    /// </summary>
    public static class ClientWorldClock
    {
        /// <summary>Fractional hours 0..24; noon until the first message arrives.</summary>
        public static float GameHour = 12f;
        /// <summary>0 clear, 1 overcast, 2 rain, 3 fog.</summary>
        public static byte Weather;
        public static bool Curfew;
    }
}

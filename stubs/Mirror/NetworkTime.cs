// Stand-in for the networking library's shared clock (Mirror.NetworkTime), written from this project's calls.
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        /// <summary>Server time in seconds; server and clients share the process clock here.</summary>
        public static double time => Time.unscaledTimeAsDouble;
    }
}

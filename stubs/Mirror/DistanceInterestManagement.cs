// Stand-in for the networking library's distance-based interest management (Mirror.DistanceInterestManagement), written from this project's calls.
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Holds the visibility range. In process every client shares every object, so nothing is
    /// filtered by it.
    /// </summary>
    public sealed class DistanceInterestManagement : MonoBehaviour
    {
        public int visRange = 500;
    }
}

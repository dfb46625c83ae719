// Stand-in for the networking library's transport base (Mirror.Transport), written from this project's calls.
using UnityEngine;

namespace Mirror
{
    /// <summary>Base of transport components; the NetworkManager's transport field holds one.</summary>
    public abstract class Transport : MonoBehaviour
    {
    }
}

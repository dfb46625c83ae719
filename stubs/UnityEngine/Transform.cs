// Stand-in for the game engine's Transform (UnityEngine.Transform), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// Position and rotation of a GameObject. There is no parent/child hierarchy here, so local
    /// and world values are the same.
    /// </summary>
    public sealed class Transform : Component
    {
        internal Transform()
        {
        }

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        /// <summary>Rotation as Euler angles in degrees, each in [0, 360).</summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
    }
}

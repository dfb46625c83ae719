// Stand-in for the game engine's camera (UnityEngine.Camera), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// A perspective camera on the full screen. Nothing is rendered, but WorldToScreenPoint
    /// projects as the engine does.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an object active in the hierarchy and tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (GameObject gameObject in EngineLoop.Objects)
                {
                    if (gameObject.destroyed || gameObject.tag != "MainCamera" || !gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    Camera camera = gameObject.GetComponent<Camera>();
                    if (camera != null && camera.enabled)
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        /// <summary>
        /// Pixels from the lower-left corner of the screen; z is the distance in front of the
        /// camera along its forward axis (z &lt;= 0: behind it, where x and y are mirrored).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Screen.height;
            float depth = local.z;
            float ndcX = depth != 0f ? local.x / (depth * tanHalf * aspect) : 0f;
            float ndcY = depth != 0f ? local.y / (depth * tanHalf) : 0f;
            return new Vector3((ndcX * 0.5f + 0.5f) * Screen.width, (ndcY * 0.5f + 0.5f) * Screen.height, depth);
        }
    }
}

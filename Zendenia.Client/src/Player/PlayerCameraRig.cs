/*
 * Places one camera each frame from a head transform, blending between an eye position and an
 * over-the-shoulder position behind the head. Create builds the rig and its camera. The owner then
 * calls SetMovementSpeed each frame and SetThirdPerson or Toggle when the mode changes, and
 * LateUpdate reads that state to move the camera. A smoothed pivot filters vertical jumps out of
 * the head position, and a raycast against the collision grid pulls the third-person camera in
 * front of walls. Snap drops all smoothing state so the next frame starts again from the head.
 */
using Zendenia.Client.UI;
using Zendenia.Client.World;
using Zendenia.Core.Physics;
using Zendenia.Core.World;
using UnityEngine;

namespace Zendenia.Client.Player
{
    /// <summary>
    /// Дополняет бестелесную от первого лица камеру видом от третьего лица.
    /// Переключение - стиль сталкера: камера отодвигается назад плавно,
    /// как придет ее время, а не телепортируется.
    /// </summary>
    public sealed class PlayerCameraRig : MonoBehaviour
    {
        /// <summary>
        /// Небольшое покачивание камеры в такт шагам игрока.
        /// Управляется настройкой "тряска камерой".
        /// </summary>
        public bool HeadBobEnabled;

        /// <summary>
        /// Set only by Create; LateUpdate does nothing while it or head is null.
        /// </summary>
        public Camera Camera { get; private set; }
        /// <summary>
        /// Only the requested view; the visible change follows it gradually through blend in
        /// LateUpdate.
        /// </summary>
        public bool ThirdPerson { get; private set; }

        private const float FirstFov = 75;
        private const float ThirdFov = 60;
        /// <summary>
        /// Largest distance behind the shoulder point; a raycast hit can only shorten it.
        /// </summary>
        private const float ThirdDistance = 2.6f;

        /// <summary>
        /// Запас к радиусу отрисовки чанков.
        /// </summary>
        private const float FarClipMargin = 1f;

        /// <summary>
        /// The rig is a new root object, not a child of head, so it never inherits the head's
        /// motion and LateUpdate copies the pose itself. The MainCamera tag makes this camera the
        /// one Unity returns as Camera.main.
        /// </summary>
        public static PlayerCameraRig Create(Transform head)
        {
            GameObject go = new GameObject("PlayerCameraRig");
            PlayerCameraRig rig = go.AddComponent<PlayerCameraRig>();
            rig.head = head;

            GameObject camObject = new GameObject("PlayerCamera") { tag = "MainCamera" };
            Camera camera = camObject.AddComponent<Camera>();
            camera.nearClipPlane = 0.05f;
            camera.farClipPlane = ChunkRenderer.DrawRadius + FarClipMargin;
            camera.fieldOfView = FirstFov;
            camera.clearFlags = CameraClearFlags.Skybox;
            camObject.AddComponent<AudioListener>();
            // worldPositionStays false keeps the camera at the rig's local origin; LateUpdate
            // overwrites its world pose anyway.
            camObject.transform.SetParent(go.transform, false);
            rig.Camera = camera;
            return rig;
        }

        private void OnDestroy()
        {
            if (Camera != null)
            {
                Destroy(Camera.gameObject);
            }
        }

        private Transform head;
        /// <summary>
        /// 0 is full first person and 1 full third person; it weights both the position and the FOV
        /// lerp.
        /// </summary>
        private float blend;
        private float blendVelocity;
        /// <summary>
        /// Starts at the maximum so the first third-person frame has nothing to ease out to.
        /// </summary>
        private float currentDistance = ThirdDistance;
        private float bobTime;
        private float movementSpeed;
        /// <summary>
        /// This field and the ones below make up SmoothPivot's state; hasSmoothedPivot false makes
        /// the next call start over from the raw head position.
        /// </summary>
        private Vector3 smoothedPivot;
        private bool hasSmoothedPivot;
        private float verticalVelocity;
        private float lastTargetY;
        private float previousTargetSpeed;
        private bool hasLastTarget;
        private float landingOffset;
        private bool grounded = true;

        /// <summary>
        /// movementSpeed and grounded feed only the head bob.
        /// </summary>
        public void SetMovementSpeed(float speed, bool isGrounded)
        {
            movementSpeed = speed;
            grounded = isGrounded;
        }

        public void Toggle()
        {
            SetThirdPerson(!ThirdPerson);
        }

        public void SetThirdPerson(bool value)
        {
            ThirdPerson = value;
        }

        /// <summary>
        /// Runs after Update, so the head already holds the pose the controller set this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (head == null || Camera == null)
            {
                return;
            }

            // Переход между видами всегда плавный, без телепорта камеры.
            float targetBlend = ThirdPerson ? 1 : 0;
            // SmoothDamp with a 0.18 s smooth time eases the view change in both directions and
            // keeps blendVelocity between frames.
            blend = Mathf.SmoothDamp(blend, targetBlend, ref blendVelocity, 0.18f);
            // Дальность отрисовки меняется вместе с настройкой чанков.
            Camera.farClipPlane = ChunkRenderer.DrawRadius + FarClipMargin;

            Vector3 pivot = SmoothPivot(head.position);
            Vector3 forward = head.forward;
            Vector3 up = head.up;
            Vector3 right = head.right;

            // The third-person camera sits 0.45 to the right of and 0.06 above the pivot.
            Vector3 shoulderPoint = pivot + right * 0.45f + up * 0.06f;
            float desiredDistance = ThirdDistance;
            GameWorld.Collision.RebuildIfDirty();
            Zendenia.Core.Math.Vec3 cameraOrigin = new Zendenia.Core.Math.Vec3(pivot.x, pivot.y, pivot.z);
            Zendenia.Core.Math.Vec3 cameraDirection = new Zendenia.Core.Math.Vec3(-forward.x, -forward.y, -forward.z);
            Zendenia.Core.Physics.RaycastHit hit = default;
            // The ray starts at the pivot, not the shoulder point, and runs straight back along
            // -forward for at most ThirdDistance.
            if (GameWorld.Collision.Grid.Raycast(cameraOrigin, cameraDirection, ThirdDistance, ref hit))
            {
                // The camera stays 0.12 in front of the hit but no closer than 0.35; a hit at 1.0
                // gives 0.88, and a hit at 0.3 gives 0.18, clamped to 0.35.
                desiredDistance = Mathf.Clamp(hit.Distance - 0.12f, 0.35f, ThirdDistance);
            }

            // Pulling in (rate 24) is faster than easing back out (rate 8). At 60 fps the
            // per-frame factors are about 0.33 and 0.125, so a wall cuts into view only briefly.
            float distanceSpeed = desiredDistance < currentDistance ? 24 : 8;
            currentDistance = Mathf.Lerp(currentDistance, desiredDistance, 1 - Mathf.Exp(-distanceSpeed * Time.deltaTime));
            Vector3 thirdPosition = shoulderPoint - forward * currentDistance;
            // В первом лице камера сидит в голове.
            Vector3 firstPosition = pivot + forward * 0.08f;
            // Both poses are always computed, so the third-person distance is ready when blend
            // starts to rise.
            Vector3 position = Vector3.Lerp(firstPosition, thirdPosition, blend);

            // Шаги: плавный горизонтальный дрейф и легкий вертикальный подъем.
            if (HeadBobEnabled && grounded && GameSettings.CameraShake > 0.01f && blend < 0.5f && movementSpeed > 0.4f)
            {
                // The phase advances faster with speed; at speed 4 it gains 2.2 + 1.8 = 4 radians
                // per second.
                bobTime += Time.deltaTime * (2.2f + movementSpeed * 0.45f);
                float intensity = GameSettings.CameraShake * 0.22f;
                // The vertical bob runs at twice the sideways frequency. With CameraShake at 1,
                // the amplitudes are 0.0022 and 0.00154.
                position += up * (Mathf.Sin(bobTime * 2) * 0.010f * intensity);
                position += right * (Mathf.Sin(bobTime) * 0.007f * intensity);
            }

            Camera.transform.position = position;
            // Rotation comes straight from the head and is not smoothed; only the position is
            // filtered.
            Camera.transform.rotation = Quaternion.LookRotation(forward, up);
            Camera.fieldOfView = Mathf.Lerp(FirstFov, ThirdFov, blend);
        }

        private Vector3 SmoothPivot(Vector3 target)
        {
            // This is the first call after creation or Snap, so the pivot takes the target
            // directly and all velocity history is cleared.
            if (!hasSmoothedPivot)
            {
                smoothedPivot = target;
                verticalVelocity = 0;
                landingOffset = 0;
                lastTargetY = target.y;
                previousTargetSpeed = 0;
                hasLastTarget = true;
                hasSmoothedPivot = true;
                return smoothedPivot;
            }

            // The floor keeps the velocity division finite when deltaTime is zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float targetVelocity = hasLastTarget ? (target.y - lastTargetY) / dt : 0;
            // This is a landing: last frame fell faster than 3 per second and this frame nearly
            // stopped. A fall at -10 gives an offset of 0.2, and one at -15 gives 0.3, capped at
            // 0.25.
            if (hasLastTarget && previousTargetSpeed < -3 && targetVelocity > -0.6f)
            {
                // При приземлении убираем короткую микро-отдачу от коллизии,
                // чтобы после выхода из нее камера вернулась по плавной кривой.
                landingOffset = Mathf.Min(0.25f, -previousTargetSpeed * 0.020f);
            }

            // The offset decays at 2.4 per second, so 0.2 is gone in about 0.08 s.
            landingOffset = Mathf.MoveTowards(landingOffset, 0, dt * 2.4f);
            lastTargetY = target.y;
            previousTargetSpeed = targetVelocity;
            hasLastTarget = true;

            float correctedTargetY = target.y - landingOffset;
            // Вертикаль сильно сглаживаем, иначе камеру болтает на лестнице и
            // после статического разрешения коллизии.
            float horizontalStrength = 1 - Mathf.Exp(-42 * dt);
            smoothedPivot.x = Mathf.Lerp(smoothedPivot.x, target.x, horizontalStrength);
            smoothedPivot.z = Mathf.Lerp(smoothedPivot.z, target.z, horizontalStrength);
            float verticalError = correctedTargetY - smoothedPivot.y;
            // Ступеньки: подъем догоняем быстрее, чем спуск.
            float smoothTime = verticalError > 0 ? 0.080f : 0.120f;
            float maxCatchup = verticalError > 0 ? 24 : 14;
            // The passed dt is the floored one, and the max speed (24 up, 14 down) limits how fast
            // a step is caught up.
            smoothedPivot.y = Mathf.SmoothDamp(
                smoothedPivot.y, correctedTargetY, ref verticalVelocity,
                smoothTime, maxCatchup, dt);

            // Сильный вертикальный разрыв ставим сразу, без сглаживания.
            if (Mathf.Abs(correctedTargetY - smoothedPivot.y) > 1.4f)
            {
                smoothedPivot.y = correctedTargetY;
                verticalVelocity = 0;
                landingOffset = 0;
            }
            return smoothedPivot;
        }

        /// <summary>
        /// Clears every smoothing value and puts the camera straight at the head, so a teleport
        /// shows no blend, no distance easing and no pivot lag on the next frame.
        /// </summary>
        public void Snap()
        {
            blend = ThirdPerson ? 1 : 0;
            blendVelocity = 0;
            currentDistance = ThirdDistance;
            bobTime = 0;
            verticalVelocity = 0;
            landingOffset = 0;
            previousTargetSpeed = 0;
            hasLastTarget = false;
            hasSmoothedPivot = false;
            if (head != null && Camera != null)
            {
                Camera.farClipPlane = ChunkRenderer.DrawRadius + FarClipMargin;
                Camera.transform.position = head.position + head.forward * 0.1f;
                Camera.transform.rotation = Quaternion.LookRotation(head.forward, head.up);
            }
        }
    }
}

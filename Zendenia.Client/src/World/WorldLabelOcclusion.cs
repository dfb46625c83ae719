using UnityEngine;

namespace Zendenia.Client.World
{
    /// <summary>Скрывает подпись (и все рендереры под ней), когда между камерой и подписью есть препятствие в сетке коллизий. Проверка идёт раз в 0,08 с.
    /// <para>
    /// «SingleSided» — односторонняя подпись: она прячется ещё и тогда, когда камера
    /// находится с обратной стороны относительно FrontLocal.
    /// </para>
    /// </summary>
    public sealed class WorldLabelOcclusion : MonoBehaviour
    {
        private const float CheckInterval = 0.08f;
        public bool SingleSided;
        /// <summary>Локальное направление лицевой стороны; по умолчанию -Z.</summary>
        public Vector3 FrontLocal = Vector3.back;
        private Renderer[] renderers;
        private float timer;

        private void Awake()
        {
            // Все рендереры под объектом, включая неактивные.
            renderers = GetComponentsInChildren<Renderer>(true);
            // A random start staggers the checks of many labels across frames.
            timer = Random.Range(0f, CheckInterval);
        }

        private void LateUpdate()
        {
            timer -= Time.deltaTime;
            if (timer > 0f) { return; }
            // Reset to the full interval rather than carried over, so checks are at least 0.08 s
            // apart.
            timer = CheckInterval;
            if (renderers == null || renderers.Length == 0) { return; }
            Camera cam = Camera.main;
            if (cam == null) { return; }
            Vector3 camPos = cam.transform.position;
            Vector3 to = transform.position - camPos;
            float dist = to.magnitude;
            // Камера почти в точке подписи — состояние не меняем.
            if (dist < 0.6f) { return; }
            bool occluded = false;
            if (SingleSided)
            {
                Vector3 front = transform.TransformDirection(FrontLocal);
                Vector3 toCam = cam.transform.position - transform.position;
                // A dot ≤ 0 puts the camera behind or edge-on to the front. The ray is then
                // skipped.
                occluded = Vector3.Dot(front, toCam) <= 0f;
            }
            if (!occluded && Zendenia.Core.World.GameWorld.Collision.Grid != null)
            {
                Zendenia.Core.Math.Vec3 origin = new Zendenia.Core.Math.Vec3(camPos.x, camPos.y, camPos.z);
                Zendenia.Core.Math.Vec3 dir = new Zendenia.Core.Math.Vec3(to.x, to.y, to.z) / dist;
                Zendenia.Core.Physics.RaycastHit hit = default(Zendenia.Core.Physics.RaycastHit);
                // The ray stops 0.35 m short so geometry right at the label doesn't hide it.
                occluded = Zendenia.Core.World.GameWorld.Collision.Grid.Raycast(origin, dir, dist - 0.35f, ref hit);
            }
            for (int i = 0; i < renderers.Length; i++)
            {
                // Renderers destroyed since Awake are skipped.
                if (renderers[i] == null) { continue; }
                renderers[i].enabled = !occluded;
            }
        }

        private void OnDisable()
        {
            // При выключении рендереры снова включаются, чтобы подпись не осталась скрытой.
            if (renderers == null) { return; }
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null) { renderers[i].enabled = true; }
            }
        }
    }
}

using Zendenia.Net.Adapters;
using UnityEngine;

namespace Zendenia.Client.Player
{
    /// <summary>
    /// VR-корректор чужого гуманоида: обе руки ставит в позы контроллеров
    /// того игрока.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class VrRemoteHandsView : MonoBehaviour
    {
        private PlayerNet net;
        private HumanoidRig rig;
        private WeaponViewModel weapon;
        private bool applied;

        private void Awake()
        {
            net = GetComponent<PlayerNet>();
        }

        /// <summary>
        /// DefaultExecutionOrder(100) runs this LateUpdate after scripts at the default order 0.
        /// </summary>
        private void LateUpdate()
        {
            if (net == null)
            {
                return;
            }

            // When data stops arriving, the weapon hand binding is released once.
            if (net.isLocalPlayer || !net.VrHandsValid)
            {
                // Для своего игрока и без данных о руках позу не применяем.
                if (applied)
                {
                    ResetPose();
                }
                return;
            }

            // `== null` also treats a destroyed rig as missing: the lookup repeats until a live rig
            // is found, then is cached.
            if (rig == null)
            {
                rig = PlayerVisualFactory.GetRig(transform);
            }
            // Нужны торс и обе руки.
            if (rig == null || rig.Torso == null || rig.RightHand == null || rig.LeftHand == null)
            {
                return;
            }

            // Позы контроллеров заданы относительно торса.
            Transform tokenBase = rig.Torso;
            // TransformPoint applies the torso's position, rotation and scale to the sent offsets.
            Vector3 rightTarget = tokenBase.TransformPoint(net.VrRightHandPos);
            Quaternion rightRotation = tokenBase.rotation * net.VrRightHandRot;
            Vector3 leftTarget = tokenBase.TransformPoint(net.VrLeftHandPos);
            Quaternion leftRotation = tokenBase.rotation * net.VrLeftHandRot;

            rig.ApplyArmTargets(rightTarget, rightRotation, leftTarget, leftRotation);

            // Совмещаем оружие — если игрок в этот момент с оружием.
            if (weapon is null)
            {
                weapon = GetComponent<WeaponViewModel>();
            }
            if (weapon != null)
            {
                // Re-bound every frame the pose is applied.
                weapon.EnableRemoteVrHand(rig.RightHand);
            }

            applied = true;
        }

        private void ResetPose()
        {
            if (weapon != null)
            {
                weapon.DisableRemoteVrHand();
            }
            applied = false;
        }
    }
}

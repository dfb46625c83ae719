/*
 * Builds and switches the player's humanoid visual, which is always looked up by name as the child
 * "Visual" under the player root. CreateVisual returns an existing child unchanged. Otherwise it
 * creates a HumanoidRig, and if that throws, it removes any half-built child so a later call can
 * try again. The other methods look the child up again on each call, so they work for any player
 * root.
 */
using Zendenia.Client.UI;
using UnityEngine;

namespace Zendenia.Client.Player
{
    /// <summary>
    /// Визуал игрока: суставный гуманоид с процедурной анимацией.
    /// </summary>
    public static class PlayerVisualFactory
    {
        public static Transform CreateVisual(Transform playerRoot, bool isLocal)
        {
            if (playerRoot == null)
            {
                return null;
            }

            // Repeat calls are harmless: the first built visual is returned unchanged.
            Transform existing = playerRoot.Find("Visual");
            if (existing != null)
            {
                return existing;
            }

            try
            {
                HumanoidRig fallbackRig = HumanoidRig.Create(
                    playerRoot, HumanoidRole.Survivor, "Visual");
                // For the local player the rig starts in the current camera mode; this relies on
                // PlayerController.Local already being set.
                if (isLocal && PlayerController.Local != null)
                {
                    fallbackRig.SetFirstPerson(!PlayerController.Local.IsThirdPerson);
                }
                return fallbackRig.transform;
            }
            catch (System.Exception exception)
            {
                Debug.LogError("[PlayerVisual] Не удалось собрать модель игрока: " + exception);
                // A child left by the failed build is removed so a retry does not find and return
                // it; DestroyImmediate is used outside play mode.
                Transform partial = playerRoot.Find("Visual");
                if (partial != null)
                {
                    if (Application.isPlaying)
                    {
                        Object.Destroy(partial.gameObject);
                    }
                    else
                    {
                        Object.DestroyImmediate(partial.gameObject);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns null when there is no Visual child or it has no HumanoidRig.
        /// </summary>
        public static HumanoidRig GetRig(Transform playerRoot)
        {
            Transform v = playerRoot.Find("Visual");
            return v != null ? v.GetComponent<HumanoidRig>() : null;
        }

        /// <summary>
        /// В первом лице владелец своего тела не видит; если рига нет,
        /// визуал просто скрывается.
        /// </summary>
        public static void SetFirstPersonView(Transform playerRoot, bool firstPerson)
        {
            HumanoidRig rig = GetRig(playerRoot);
            if (rig != null)
            {
                rig.SetFirstPerson(firstPerson);
            }
            else
            {
                // Without a rig this only hides the child; SetVisible is what shows it again.
                if (firstPerson)
                {
                    Transform visual = playerRoot.Find("Visual");
                    if (visual != null)
                    {
                        visual.gameObject.SetActive(false);
                    }
                }
            }
        }

        public static void SetVisible(Transform playerRoot, bool visible)
        {
            Transform visual = playerRoot.Find("Visual");
            if (visual != null)
            {
                visual.gameObject.SetActive(visible);
            }
        }
    }
}

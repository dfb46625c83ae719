/*
 * Draws identification tags in immediate-mode GUI, but only while the local player's PlayerNet has
 * RevealIds set. On each OnGUI call it finds every PlayerNet in the scene, including the local
 * one, and projects a point above each player through the main camera. It then draws the display
 * name, with the player id and localized role on a row below it.
 */
using Mirror;
using Zendenia.Net.Adapters;
using Zendenia.Core.Model;
using UnityEngine;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// Если сервер разрешает локальному игроку видеть ID (PlayerNet.RevealIds),
    /// над головами игроков рисуются ник, а под ним «#ID · роль».
    /// </summary>
    public sealed class PlayerIdOverlay : MonoBehaviour
    {
        GUIStyle style;
        GUIStyle roleStyle;

        /// <summary>
        /// Built lazily on the first draw because GUI.skin can only be read inside OnGUI. The role
        /// style copies the name style and changes only the size and colour.
        /// </summary>
        void EnsureStyles()
        {
            if (style != null)
            {
                return;
            }
            style = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.95f, 0.90f, 0.75f, 0.95f) }
            };
            roleStyle = new GUIStyle(style)
            {
                fontSize = 11,
                normal = { textColor = new Color(0.85f, 0.60f, 0.30f, 0.9f) }
            };
        }

        void OnGUI()
        {
            var local = NetworkClient.localPlayer != null
                ? NetworkClient.localPlayer.GetComponent<PlayerNet>()
                : null;
            if (local == null || !local.RevealIds)
            {
                return;
            }

            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            EnsureStyles();
            // The scene is searched again on every OnGUI call, so players who join or leave show
            // up without any registration.
            foreach (PlayerNet player in FindObjectsByType<PlayerNet>(FindObjectsSortMode.None))
            {
                // The anchor is 2.15 units above the player's transform origin.
                Vector3 world = player.transform.position + Vector3.up * 2.15f;
                Vector3 screen = cam.WorldToScreenPoint(world);
                // A z of zero or less means the point is behind the camera. Drawing it would
                // mirror the label onto the screen.
                if (screen.z <= 0f)
                {
                    continue;
                }

                float x = screen.x;
                // Screen coordinates start at the bottom and GUI coordinates at the top. With
                // Screen.height 1080 and screen.y 900, the label is placed at y = 180.
                float y = Screen.height - screen.y;
                string role = Roles.ToRussian((PlayerRole)player.Role);
                // Both rows are 260 px wide and centred on x. The name sits in the 18 px above y,
                // and the role row fills the 16 px below it.
                GUI.Label(new Rect(x - 130f, y - 18f, 260f, 18f), player.DisplayName, style);
                GUI.Label(new Rect(x - 130f, y, 260f, 16f), $"#{player.PlayerId} · {role}", roleStyle);
            }
        }
    }
}

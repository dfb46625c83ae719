using System;

namespace Zendenia.Core.Model
{
    /// <summary>
    /// Серверные настройки клиента: интро, камера, масштаб HUD, чувствительность мыши.
    /// </summary>
    [Serializable]
    public sealed class PlayerSettings
    {
        /// <summary>Видел ли игрок интро-экран при входе.</summary>
        public bool IntroSeen = false;
        public int CameraMode = 0;
        public float UiScale = 1.0f;
        public float MouseSensitivity = 1.0f;

        /// <summary>
        /// Copies every field. A new setting must be added here too, or clones silently reset it to
        /// its default.
        /// </summary>
        public PlayerSettings Clone()
        {
            return new PlayerSettings
            {
                IntroSeen = IntroSeen,
                CameraMode = CameraMode,
                UiScale = UiScale,
                MouseSensitivity = MouseSensitivity
            };
        }
    }
}

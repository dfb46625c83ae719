/*
 * Keeps the player's client settings in static properties that start at defaults, are restored
 * from Unity PlayerPrefs by Load and are changed through the setter methods. Each setter clamps
 * its input to the same range Load uses, stores the result in its property, writes it under its
 * key and saves PlayerPrefs. Apply only pushes the master volume to the AudioListener, and other
 * values are left for callers to read. Load should run before the properties are read, or callers
 * see the initializer defaults.
 */
using Zendenia.Client.Bootstrap;
using UnityEngine;

namespace Zendenia.Client.UI
{
    public static class GameSettings
    {
        /// <summary>
        /// These are the PlayerPrefs keys, and renaming one makes Load miss the value saved under
        /// the old key and fall back to its default.
        /// </summary>
        private const string KeySensitivity = "zendenia.mouseSensitivity";
        private const string KeyVolume = "zendenia.masterVolume";
        private const string KeyCameraShake = "zendenia.cameraShake";
        private const string KeyIp = "zendenia.server.ip";
        private const string KeyPort = "zendenia.server.port";
        private const string KeyVrHeight = "zendenia.vr.height";
        private const string KeyVrSeated = "zendenia.vr.seated";

        public static float MouseSensitivity { get; private set; } = 1f;
        public static float MasterVolume { get; private set; } = 0.8f;
        public static float CameraShake { get; private set; } = 0.3f;
        public static float VrPlayerHeight { get; private set; } = 1.7f;
        public static bool VrSeated { get; private set; }
        public static string LastIp { get; private set; } = ClientProfile.DefaultServerIp;
        public static string LastPort { get; private set; } = "7777";

        public static void Load()
        {
            // Clamping on load as well as in the setters keeps out-of-range stored values out; for
            // example, a stored 5 becomes 2 and a stored 0 becomes 0.2.
            MouseSensitivity = Mathf.Clamp(PlayerPrefs.GetFloat(KeySensitivity, 1f), 0.2f, 2f);
            MasterVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyVolume, 0.8f));
            CameraShake = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyCameraShake, 0.3f));
            VrPlayerHeight = Mathf.Clamp(PlayerPrefs.GetFloat(KeyVrHeight, 1.7f), 1.3f, 2.1f);
            // PlayerPrefs has no bool type, so this flag is stored as 1 or 0, and any stored value
            // other than 1 reads as false.
            VrSeated = PlayerPrefs.GetInt(KeyVrSeated, 0) == 1;
            LastIp = string.IsNullOrWhiteSpace(ClientProfile.Data.ServerIp) ? PlayerPrefs.GetString(KeyIp, ClientProfile.DefaultServerIp) : ClientProfile.Data.ServerIp;
            LastPort = string.IsNullOrWhiteSpace(ClientProfile.Data.ServerPort) ? PlayerPrefs.GetString(KeyPort, "7777") : ClientProfile.Data.ServerPort;
            ClientProfile.EnsureOfficialServer();
            LastIp = ClientProfile.DefaultServerIp;
            LastPort = "7777";
            PlayerPrefs.SetString(KeyIp, LastIp);
            PlayerPrefs.SetString(KeyPort, LastPort);
            // Apply runs last so the listener gets the clamped volume read above.
            Apply();
        }

        public static void SetSensitivity(float value)
        {
            MouseSensitivity = Mathf.Clamp(value, 0.2f, 2f);
            PlayerPrefs.SetFloat(KeySensitivity, MouseSensitivity);
            // Saving at once writes the value out without waiting for a normal quit.
            PlayerPrefs.Save();
        }

        public static void SetVolume(float value)
        {
            MasterVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(KeyVolume, MasterVolume);
            PlayerPrefs.Save();
            // Of the setters, only volume changes engine state here, so only this one calls Apply.
            Apply();
        }

        public static void SetCameraShake(float value)
        {
            CameraShake = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(KeyCameraShake, CameraShake);
            PlayerPrefs.Save();
        }

        public static void SetVrPlayerHeight(float value)
        {
            VrPlayerHeight = Mathf.Clamp(value, 1.3f, 2.1f);
            PlayerPrefs.SetFloat(KeyVrHeight, VrPlayerHeight);
            PlayerPrefs.Save();
        }

        public static void SetVrSeated(bool seated)
        {
            VrSeated = seated;
            // This writes 1 or 0 to match the equality check in Load.
            PlayerPrefs.SetInt(KeyVrSeated, seated ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static void SetServer(string ip, string port)
        {
            ip = ClientProfile.DefaultServerIp;
            port = "7777";
            LastIp = string.IsNullOrWhiteSpace(ip) ? ClientProfile.DefaultServerIp : ip.Trim();
            LastPort = string.IsNullOrWhiteSpace(port) ? "7777" : port.Trim();
            PlayerPrefs.SetString(KeyIp, LastIp);
            PlayerPrefs.SetString(KeyPort, LastPort);
            PlayerPrefs.Save();
            // ClientProfile receives the same endpoint just written to PlayerPrefs, which keeps
            // both stores in step.
            ClientProfile.SetServer(LastIp, LastPort);
        }

        private static void Apply()
        {
            // AudioListener.volume scales all audio globally, where 0 mutes and 1 is full volume.
            AudioListener.volume = MasterVolume;
        }
    }
}

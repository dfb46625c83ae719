/*
 * Loads server settings from the command line and builds the runtime around the scene's Mirror
 * NetworkManager. It can also bind a console to that runtime before it starts listening. After
 * that it passes each frame's delta time to the runtime and shuts it down on quit.
 */
using Zendenia.Server;
using UnityEngine;

namespace Zendenia.Bootstrap
{
    /// <summary>
    /// Start/Update делегатор для ServerScene. Вся логика — в ServerBootstrap/
    /// ServerRuntime, здесь только запуск и передача тиков.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class ServerEntry : MonoBehaviour
    {
        private ServerRuntime runtime;

        private void Start()
        {
            var cfg = ServerBootstrap.LoadConfig(System.Environment.GetCommandLineArgs());
            var manager = Mirror.NetworkManager.singleton;

            if (manager == null)
            {
                Debug.LogError("[Server] NetworkManager не найден в сцене ServerScene.");
                // Returning here leaves runtime null, so the null-conditional calls in Update and
                // OnApplicationQuit do nothing.
                return;
            }

            runtime = ServerBootstrap.Start(cfg, manager);

            if (cfg.EnableServerConsole)
                gameObject.AddComponent<ServerConsole>().Bind(runtime);

            manager.StartServer();

            Debug.Log($"[Server] «{cfg.WorldName}» слушает порт {cfg.Port}. Сцена: {gameObject.scene.name}");
        }

        private void Update() => runtime?.Tick(Time.deltaTime);

        private void OnApplicationQuit() => runtime?.Shutdown();
    }
}

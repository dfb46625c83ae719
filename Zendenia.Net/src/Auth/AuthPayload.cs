using System;

namespace Zendenia.Net.Auth
{
    /// <summary>
    /// Глобальный пенал: клиент заполняет до StartClient, аутентификатор
    /// читает во время OnClientAuthenticate.
    /// </summary>
    public static class AuthPayload
    {
        /// <summary>
        /// These values are sent unchanged in AuthRequestMessage. Null strings reach AuthHandler as
        /// empty because of the server's fallbacks.
        /// </summary>
        public static int PlayerId;
        public static string Token = string.Empty;
        public static string PlayerName = "Выживший";
        public static string Password = string.Empty;

        /// <summary>Срабатывает на клиенте после успешной аутентификации.</summary>
        public static Action<AuthResponseMessage> ResponseReceived;
        /// <summary>Срабатывает на клиенте, когда сервер ответил 'вы в очереди'.</summary>
        public static Action<AuthResponseMessage> Queued;
        /// <summary>Срабатывает на клиенте в случае отказа.</summary>
        public static Action<string> Failed;
    }
}

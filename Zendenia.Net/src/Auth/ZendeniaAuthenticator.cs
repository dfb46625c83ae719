/*
 * Runs Mirror authentication on both sides. On the server, OnAuthRequest passes the request fields
 * to NetServices.AuthHandler, builds a response from the returned record and then accepts the
 * connection, parks it when NetServices.QueueHandler claims it, or rejects it. A rejected client
 * gets the reason first and is dropped after a short delay. On the client, OnClientAuthenticate
 * sends what AuthPayload holds and OnAuthResponse maps the reply code to accept, queued or reject.
 * The pendingDisconnect set is shared by Reject, DelayedDisconnect and OnAuthRequest so that a
 * connection already being rejected is not processed again.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Zendenia.Core.Model;

namespace Zendenia.Net.Auth
{
    /// <summary>
    /// Подключаемый аутентификатор. Сервер вызывает NetServices.AuthHandler, получает
    /// готовый результат и отвечает клиенту. Исключения перехватываются,
    /// чтобы подменить reject на осмысленный ответ.
    /// </summary>
    public sealed class ZendeniaAuthenticator : NetworkAuthenticator
    {
        /// <summary>
        /// The request arrives before the connection is authenticated, so its handler is registered
        /// with requireAuthentication false. ServerAccept is exposed through NetServices so that a
        /// queued connection can be admitted later from outside this class.
        /// </summary>
        public override void OnStartServer()
        {
            NetworkServer.RegisterHandler<AuthRequestMessage>(OnAuthRequest, false);
            NetServices.AdmitQueuedConnection = conn => ServerAccept(conn);
        }

        public override void OnStopServer()
        {
            NetworkServer.UnregisterHandler<AuthRequestMessage>();
            NetServices.AdmitQueuedConnection = null;
            pendingDisconnect.Clear();
        }

        /// <summary>
        /// Left empty: nothing is sent on connect, and the decision waits for the client's
        /// AuthRequestMessage.
        /// </summary>
        public override void OnServerAuthenticate(NetworkConnectionToClient conn) { }

        private void OnAuthRequest(NetworkConnectionToClient conn, AuthRequestMessage message)
        {
            // Requests from a connection that is already awaiting DelayedDisconnect are ignored,
            // so a second reject or a second coroutine never starts.
            if (pendingDisconnect.Contains(conn.connectionId)) return;

            if (NetServices.AuthHandler == null)
            {
                Reject(conn, "Сервер ещё запускается. Повторите попытку.");
                return;
            }

            AuthResult result;
            try
            {
                // Arguments are id, token, name, password and remote address, in that order, with
                // nulls replaced by empty strings.
                result = NetServices.AuthHandler(
                    message.PlayerId,
                    message.Token ?? string.Empty,
                    message.Name ?? string.Empty,
                    message.Password ?? string.Empty,
                    conn.address ?? string.Empty);
            }
            catch (System.Exception exception)
            {
                // Exception details go only to the server log. The client gets a generic reason.
                Debug.LogError($"[Auth] Исключение: {exception}");
                Reject(conn, "Внутренняя ошибка авторизации.");
                return;
            }

            // Success needs a non-null result, Success set and a Record. Otherwise the handler's
            // Error is sent, or a default text if the result or its Error is null.
            if (result == null || !result.Success || result.Record == null)
            {
                Reject(conn, result?.Error ?? "Авторизация отклонена.");
                return;
            }

            // Ties the connection to the record id for later server code.
            conn.authenticationData = result.Record.Id;

            // Code 100 is what the client treats as accept. A missing Settings gives IntroSeen
            // false and CameraMode 0.
            AuthResponseMessage response = new AuthResponseMessage
            {
                Code = 100,
                Message = "Добро пожаловать в Тальвен.",
                PlayerId = result.Record.Id,
                Token = result.PlainToken ?? string.Empty,
                Name = result.Record.Name,
                Role = (byte)result.Record.Role,
                IntroSeen = result.Record.Settings != null && result.Record.Settings.IntroSeen,
                CameraMode = result.Record.Settings != null ? result.Record.Settings.CameraMode : 0,
                IsNewPlayer = result.IsNewPlayer,
                WorldSeed = NetServices.WorldSeed
            };
            // QueueHandler may rewrite the response through ref. When it returns true, that
            // response is sent but ServerAccept is skipped, and the connection stays
            // unauthenticated until NetServices.AdmitQueuedConnection is called.
            if (NetServices.QueueHandler != null && NetServices.QueueHandler(conn, result, ref response))
            {
                conn.Send(response);
                return;
            }

            conn.Send(response);
            Debug.Log($"[Auth] Подключён {result.Record.Name} #{result.Record.Id} role={result.Record.Role}");
            ServerAccept(conn);
        }

        /// <summary>
        /// Marks the id first so that later requests are ignored, then sends code 200 with the
        /// reason. The disconnect is deferred 0.75 s so the message can go out before the
        /// connection closes.
        /// </summary>
        private void Reject(NetworkConnectionToClient conn, string reason)
        {
            pendingDisconnect.Add(conn.connectionId);
            conn.Send(new AuthResponseMessage { Code = 200, Message = reason });
            conn.isAuthenticated = false;
            StartCoroutine(DelayedDisconnect(conn, 0.75f));
        }

        private IEnumerator DelayedDisconnect(NetworkConnectionToClient conn, float delay)
        {
            yield return new WaitForSeconds(delay);
            ServerReject(conn);
            // Waits one more frame before forgetting the id, so a request handled in the
            // disconnect frame is still ignored.
            yield return null;
            pendingDisconnect.Remove(conn.connectionId);
        }

        // ─── КЛИЕНТ ────────────────────────────────────────────────────────

        public override void OnStartClient()
        {
            NetworkClient.RegisterHandler<AuthResponseMessage>(OnAuthResponse, false);
        }

        public override void OnStopClient()
        {
            NetworkClient.UnregisterHandler<AuthResponseMessage>();
        }

        /// <summary>
        /// Sends AuthPayload as it is at this moment, so the payload must be filled before the
        /// client starts.
        /// </summary>
        public override void OnClientAuthenticate()
        {
            NetworkClient.Send(new AuthRequestMessage
            {
                PlayerId = AuthPayload.PlayerId,
                Token = AuthPayload.Token,
                Name = AuthPayload.PlayerName,
                Password = AuthPayload.Password
            });
        }

        private void OnAuthResponse(AuthResponseMessage message)
        {
            // Listeners get the accepted message before ClientAccept runs. Code 202 only notifies
            // and leaves the connection undecided. Any other code, including the server's 200, is
            // treated as failure.
            if (message.Code == 100)
            {
                AuthPayload.ResponseReceived?.Invoke(message);
                ClientAccept();
            }
            else if (message.Code == 202)
            {
                Debug.Log($"[Auth] Очередь #{message.QueuePosition}/{message.QueueTotal}: {message.Message}");
                AuthPayload.Queued?.Invoke(message);
            }
            else
            {
                Debug.LogWarning($"[Auth] Отклонено: {message.Message}");
                AuthPayload.Failed?.Invoke(message.Message);
                ClientReject();
            }
        }

        /// <summary>
        /// Ids that have been sent a reject and not yet dropped. The set is emptied when the server
        /// stops.
        /// </summary>
        private readonly HashSet<int> pendingDisconnect = new HashSet<int>();
    }
}

/*
 * Holds authenticated non-owner clients in a first-in, first-out queue when the server is full.
 * TryQueue, installed as the network layer's queue handler by Initialize, either lets a login
 * through or marks the player offline, queues the connection and fills the auth response with code
 * 202 and its position. Tick admits clients from the head as slots free, sending code 100 and
 * invoking the admission callback, and OnConnectionClosed drops departed connections. Whenever the
 * queue changes, every waiting client is resent its position, and owner connections are tracked
 * separately so they never count against MaxPlayers.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Net;
using Zendenia.Net.Auth;
using UnityEngine;

namespace Zendenia.Server
{
    /// <summary>
    /// Очередь Тальвена: сначала прошёл ключ и название, и только потом стало ясно, что свободных слотов нет.
    /// Клиент ждёт ответ; сервер не инстанцирует игрока и не даёт входить в миры.
    /// </summary>
    public sealed class ServerQueueService
    {
        private readonly List<QueuedClient> queue = new List<QueuedClient>(8);
        /// <summary>
        /// Holds the connection ids of owners currently online; TryQueue and Tick both subtract
        /// this count from the online count.
        /// </summary>
        private readonly HashSet<int> ownerConnections = new HashSet<int>();
        private readonly ServerRuntime runtime;
        /// <summary>
        /// Set when queue positions change and cleared once they have been resent.
        /// </summary>
        private bool queueDirty;

        public int QueuedCount { get { return queue.Count; } }
        public int MaxPlayers { get { return runtime.Config == null ? 30 : Mathf.Max(1, runtime.Config.MaxPlayers); } }

        public ServerQueueService(ServerRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public void Initialize()
        {
            NetServices.QueueHandler = TryQueue;
        }

        public void Shutdown()
        {
            NetServices.QueueHandler = null;
            queue.Clear();
            ownerConnections.Clear();
        }

        private bool TryQueue(NetworkConnectionToClient connection, Zendenia.Core.Model.AuthResult result, ref AuthResponseMessage accepted)
        {
            // A false result leaves the login unqueued, while true means it was queued and
            // accepted now carries the queue reply.
            if (connection == null || result?.Record == null) return false;
            if (result.Record.Role == Zendenia.Core.Model.PlayerRole.Owner)
            {
                ownerConnections.Add(connection.connectionId);
                return false;
            }

            // The minus one leaves out the player now authenticating, whom the code treats as
            // already counted online, since it is marked offline below when queued. With
            // MaxPlayers 30, 32 online and one owner, 32 - 1 - 1 = 30 is not below 30, so the
            // client is queued.
            var activePlayers = runtime.Players.OnlineCount - 1 - ownerConnections.Count;
            if (activePlayers < MaxPlayers) return false;

            runtime.Players.MarkOffline(result.Record.Id);
            // A player already waiting on another connection loses that entry and its live
            // connection, so each player id holds at most one place in the queue.
            RemoveQueued(result.Record.Id);
            var queued = new QueuedClient
            {
                Connection = connection,
                PlayerId = result.Record.Id,
                Accepted = accepted,
                QueuedAt = Time.unscaledTimeAsDouble
            };
            queue.Add(queued);
            queueDirty = true;
            accepted.Code = 202;
            accepted.QueuePosition = queue.Count;
            accepted.QueueTotal = queue.Count;
            accepted.Message = $"Сервер полон. Вы в очереди: {queue.Count}.";
            // The newcomer is skipped because its position already travels in the ref response.
            SendQueuePositions(connection);
            queueDirty = false;
            return true;
        }

        public void Tick(float deltaSeconds)
        {
            if (queue.Count == 0) return;
            // Владельцы занимают админ-сессию, не занимают игровой слот.
            var activePlayers = runtime.Players.OnlineCount - ownerConnections.Count;
            while (queue.Count > 0 && activePlayers < MaxPlayers)
            {
                var next = queue[0];
                queue.RemoveAt(0);
                // Entries whose connection has left Mirror's connection table are dropped without
                // using a slot.
                if (!IsAlive(next.Connection)) continue;

                runtime.Players.MarkOnline(next.PlayerId);
                // The count is incremented locally so the loop stops once the admitted clients
                // fill the remaining slots.
                activePlayers++;
                var accepted = next.Accepted;
                accepted.Code = 100;
                accepted.QueuePosition = 0;
                accepted.QueueTotal = 0;
                accepted.Message = "Добро пожаловать в Тальвен.";
                next.Connection.Send(accepted);
                NetServices.AdmitQueuedConnection?.Invoke(next.Connection);
                queueDirty = true;
                UnityEngine.Debug.Log($"[Queue] Из очереди принят #{next.PlayerId} ({next.Accepted.Name}).");
            }

            if (!queueDirty) return;
            queueDirty = false;
            SendQueuePositions(null);
        }

        public void OnConnectionClosed(int connectionId)
        {
            ownerConnections.Remove(connectionId);
            for (var i = queue.Count - 1; i >= 0; i--)
            {
                var connection = queue[i].Connection;
                if (connection != null && connection.connectionId == connectionId)
                {
                    queue.RemoveAt(i);
                    queueDirty = true;
                }
            }
            if (!queueDirty) return;
            queueDirty = false;
            SendQueuePositions(null);
        }

        private void RemoveQueued(int playerId)
        {
            for (var i = queue.Count - 1; i >= 0; i--)
            {
                if (queue[i].PlayerId != playerId) continue;
                var old = queue[i].Connection;
                queue.RemoveAt(i);
                if (IsAlive(old)) old.Disconnect();
            }
        }

        private void SendQueuePositions(NetworkConnectionToClient skip)
        {
            for (var i = 0; i < queue.Count; i++)
            {
                var entry = queue[i];
                if (!IsAlive(entry.Connection) || entry.Connection == skip) continue;
                var response = entry.Accepted;
                response.Code = 202;
                response.QueuePosition = i + 1;
                response.QueueTotal = queue.Count;
                response.Message = $"Сервер полон. Вы в очереди: {i + 1} из {queue.Count}.";
                entry.Connection.Send(response);
            }
        }

        private static bool IsAlive(NetworkConnectionToClient connection)
        {
            // A connection counts as live only while Mirror's server still lists its id.
            return connection != null && NetworkServer.connections.ContainsKey(connection.connectionId);
        }

        private sealed class QueuedClient
        {
            public NetworkConnectionToClient Connection;
            public int PlayerId;
            public AuthResponseMessage Accepted;
            public double QueuedAt;
        }
    }
}

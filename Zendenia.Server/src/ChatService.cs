/*
 * Relays player chat on the server. Handle validates and rate-limits a message, sends
 * slash-prefixed text to the runtime's command executor, and otherwise broadcasts it to every
 * client and passes it to the optional AI hook. System replies and notifications go to a single
 * connection over Mirror's reliable channel. The SendSystem overload that takes an id first
 * resolves an online player through the runtime.
 */
using Zendenia.Core.Commands;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;

namespace Zendenia.Server
{
    public sealed class ChatService
    {
        /// <summary>
        /// The cap is applied after trimming, and longer text is cut rather than rejected, so a
        /// 300-character message becomes its first 240 characters.
        /// </summary>
        public const int MaxMessageLength = 240;

        private readonly ServerRuntime runtime;
        private readonly RateLimiter limiter = new RateLimiter(5, 2);

        public ChatService(ServerRuntime runtime)
        {
            this.runtime = runtime;
        }

        public void Handle(PlayerNet sender, string text)
        {
            if (sender == null || string.IsNullOrWhiteSpace(text)) return;
            text = text.Trim();
            if (text.Length > MaxMessageLength) text = text.Substring(0, MaxMessageLength);
            // The limit is keyed per player and checked before the command branch, so slash
            // commands count against the same budget as ordinary chat.
            if (!limiter.TryAcquire("chat:" + sender.PlayerId, UnityEngine.Time.unscaledTimeAsDouble))
            {
                SendSystem(sender, "Не так быстро.");
                return;
            }

            if (text.StartsWith("/", System.StringComparison.Ordinal))
            {
                runtime.ExecuteChatCommand(sender, text);
                return;
            }

            // Player chat is broadcast on channel 0, while system messages use channel 1.
            var senderName = string.IsNullOrEmpty(sender.DisplayName) ? "Выживший" : sender.DisplayName;
            Broadcast(0, senderName, text);
            runtime.Ai?.OnLocalChat(sender, text);
        }

        public void SendSystem(PlayerNet target, string text)
        {
            if (target == null || target.connectionToClient == null) return;
            target.connectionToClient.Send(new ChatMessage
            {
                Channel = 1,
                Sender = "Тальвен",
                Text = text
            }, Mirror.Channels.Reliable);
        }

        public void SendSystem(int playerId, string text)
        {
            var target = runtime.FindOnline(playerId);
            if (target != null) SendSystem(target, text);
        }

        public void Broadcast(byte channel, string sender, string text)
        {
            Mirror.NetworkServer.SendToAll(new ChatMessage
            {
                Channel = channel,
                Sender = sender,
                Text = text
            }, Mirror.Channels.Reliable);
        }

        public void Notify(PlayerNet target, string text)
        {
            if (target == null || target.connectionToClient == null) return;
            target.connectionToClient.Send(new NotificationMessage { Text = text }, Mirror.Channels.Reliable);
        }
    }
}

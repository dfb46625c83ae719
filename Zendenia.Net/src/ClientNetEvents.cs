/*
 * Turns incoming server messages on the client into static C# events. RegisterHandlers binds one
 * Mirror handler per message type, and each handler raises the matching event for whatever
 * listeners game code has attached. Handlers use requireAuthentication false, so these messages
 * are forwarded even before authentication completes. ClientStarted signals that the registrations
 * are finished.
 */
using System;
using Mirror;
using Zendenia.Net.Messages;

namespace Zendenia.Net
{
    /// <summary>
    /// События клиента: подписки на входящие сообщения сервера.
    /// Обработчики регистрируются без требования аутентификации.
    /// </summary>
    public static class ClientNetEvents
    {
        /// <summary>
        /// Each event has one matching registration in RegisterHandlers. A new message type needs
        /// both the event and its RegisterHandler line, or its messages never reach listeners.
        /// Because the events are static, subscribers stay attached across client sessions until
        /// they unsubscribe themselves.
        /// </summary>
        public static event Action<ChatMessage> ChatReceived;
        public static event Action<WorldStateMessage> WorldStateReceived;
        public static event Action<NotificationMessage> NotificationReceived;
        public static event Action<PartyStateMessage> PartyStateReceived;
        public static event Action<PartyInviteMessage> PartyInviteReceived;
        public static event Action<TraderEventMessage> TraderEventReceived;
        public static event Action<TradeStateMessage> TradeStateReceived;
        public static event Action<AtmosphereStateMessage> AtmosphereStateReceived;
        public static event Action<CombatEventMessage> CombatEventReceived;
        public static event Action<AmmoStateMessage> AmmoStateReceived;
        public static event Action<CraftStateMessage> CraftStateReceived;
        public static event Action<NpcSnapshotMessage> NpcSnapshotReceived;
        public static event Action<NpcDeltaMessage> NpcDeltaReceived;
        public static event Action<NpcEventMessage> NpcEventReceived;
        public static event Action<RepStateMessage> RepStateReceived;
        public static event Action<CampStateMessage> CampStateReceived;
        public static event Action<GateStateMessage> GateStateReceived;
        public static event Action<NpcSayMessage> NpcSayReceived;
        public static event Action<QuestOfferMessage> QuestOfferReceived;
        public static event Action<QuestStateMessage> QuestStateReceived;

        /// <summary>
        /// Same one-to-one pattern as above. These four are registered in the second block of
        /// RegisterHandlers.
        /// </summary>
        public static event Action<ControlPointMessage> ControlPointReceived;
        public static event Action<RadioChatMessage> RadioChatReceived;
        public static event Action<RadioStateMessage> RadioStateReceived;
        public static event Action<TraumaEventMessage> TraumaEventReceived;

        /// <summary>
        /// Registered in the last block of RegisterHandlers, just before ClientStarted is raised.
        /// </summary>
        public static event Action<CacheStateMessage> CacheStateReceived;
        public static event Action<CacheLootMessage> CacheLootReceived;
        public static event Action<NoteTextMessage> NoteTextReceived;
        public static event Action<HouseStateMessage> HouseStateReceived;
        public static event Action<ContainerStateMessage> ContainerStateReceived;
        public static event Action<StallStateMessage> StallStateReceived;
        /// <summary>
        /// Carries no payload. It is raised at the end of RegisterHandlers, so its listeners can
        /// rely on every message handler above being in place.
        /// </summary>
        public static event Action ClientStarted;

        /// <summary>
        /// Must run on the client before the server sends these messages, because a message that
        /// arrives earlier has no handler here and is not forwarded. Calling it again registers the
        /// same types anew and raises ClientStarted a second time.
        /// </summary>
        public static void RegisterHandlers()
        {
            // The lambda reads the static event at the moment a message arrives, so listeners
            // added after registration still receive messages. With no listener, the ?. check
            // drops the message without error.
            NetworkClient.RegisterHandler<ChatMessage>(m => ChatReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<WorldStateMessage>(m => WorldStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<NotificationMessage>(m => NotificationReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<PartyStateMessage>(m => PartyStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<PartyInviteMessage>(m => PartyInviteReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<TraderEventMessage>(m => TraderEventReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<TradeStateMessage>(m => TradeStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<AtmosphereStateMessage>(m => AtmosphereStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<CombatEventMessage>(m => CombatEventReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<AmmoStateMessage>(m => AmmoStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<CraftStateMessage>(m => CraftStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<NpcSnapshotMessage>(m => NpcSnapshotReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<NpcDeltaMessage>(m => NpcDeltaReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<NpcEventMessage>(m => NpcEventReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<RepStateMessage>(m => RepStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<CampStateMessage>(m => CampStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<GateStateMessage>(m => GateStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<NpcSayMessage>(m => NpcSayReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<QuestOfferMessage>(m => QuestOfferReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<QuestStateMessage>(m => QuestStateReceived?.Invoke(m), false);

            NetworkClient.RegisterHandler<ControlPointMessage>(m => ControlPointReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<RadioChatMessage>(m => RadioChatReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<RadioStateMessage>(m => RadioStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<TraumaEventMessage>(m => TraumaEventReceived?.Invoke(m), false);


            NetworkClient.RegisterHandler<CacheStateMessage>(m => CacheStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<CacheLootMessage>(m => CacheLootReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<NoteTextMessage>(m => NoteTextReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<HouseStateMessage>(m => HouseStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<ContainerStateMessage>(m => ContainerStateReceived?.Invoke(m), false);
            NetworkClient.RegisterHandler<StallStateMessage>(m => StallStateReceived?.Invoke(m), false);
            // Raised synchronously inside this call, after the last registration.
            ClientStarted?.Invoke();
        }
    }
}

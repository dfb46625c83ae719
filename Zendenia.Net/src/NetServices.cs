/*
 * Holds static delegate slots through which network code reaches server-side game logic without
 * referencing scene objects. Game code assigns the slots and network code invokes them. A null
 * slot means that feature is not wired; ZendeniaAuthenticator, for example, checks AuthHandler and
 * QueueHandler for null before calling them. Being static, the values outlive a server session
 * until Reset puts every field back to its declared initial value.
 */
using System;
using Mirror;
using UnityEngine;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Net.Adapters;
using Zendenia.Net.Auth;

namespace Zendenia.Net
{
    /// <summary>
    /// Точки, которые заполняет серверная логика мира.
    /// Сеть вызывает эти делегаты, не зная о Unity-сцене и референсах
    /// на GameObject.
    /// </summary>
    public static class NetServices
    {
        /// <summary>
        /// ZendeniaAuthenticator calls this with player id, token, name, password and remote
        /// address, nulls already replaced by empty strings. A null result counts as a rejection,
        /// and a thrown exception as an internal error.
        /// </summary>
        public static Func<int, string, string, string, string, AuthResult> AuthHandler;
        /// <summary>Секрет для входа на сервер. Пустой — вход без секрета.</summary>
        public static string RequiredPassword = string.Empty;
        public static Func<NetworkConnectionInfo, PlayerSpawnInfo> SpawnResolver;
        public static Action<int> PlayerDisconnected;
        public static Action<int> PlayerConnected;
        public static Action<PlayerNet, string> ChatHandler;
        public static Action<PlayerNet> IntroSeenHandler;
        /// <summary>
        /// Copied into the response built for each successful login. Reset restores this same
        /// literal, so the two values must change together.
        /// </summary>
        public static long WorldSeed = 20261116L;
        public static Func<Vec3, float, bool> MovementBlocker;
        public static Action<PlayerNet> PlayerReady;
        public static Action<PlayerNet> PlayerStopped;

        /// <summary>
        /// Every handler from here to the end takes the requesting PlayerNet as its first argument,
        /// except FallLanded, which takes an int and a float.
        /// </summary>
        public static Action<PlayerNet> InventoryRequestHandler;
        public static Action<PlayerNet> WorldItemsRequestHandler;
        public static Action<PlayerNet, int, int, int, uint> MoveItemHandler;
        public static Action<PlayerNet, int> UseItemHandler;
        public static Action<PlayerNet, int, int, Vector3> DropItemHandler;
        public static Action<PlayerNet, uint> PickupItemHandler;
        public static Action<PlayerNet, int, int> QuickSlotHandler;
        public static Action<PlayerNet, int> QuickSelectHandler;
        /// <summary>
        /// Called after a successful authentication with the response passed by ref. Returning true
        /// makes the authenticator send that response and hold the connection instead of accepting
        /// it.
        /// </summary>
        public static QueueHandlerCallback QueueHandler;
        /// <summary>
        /// Assigned by ZendeniaAuthenticator.OnStartServer and cleared in OnStopServer, so it is null
        /// whenever no server authenticator is running.
        /// </summary>
        public static Action<NetworkConnectionToClient> AdmitQueuedConnection;
        public static Action<PlayerNet> HouseRequestHandler;
        public static Action<PlayerNet, uint, int, string> ClaimDoorHandler;
        public static Action<PlayerNet, int, bool> ToggleDoorHandler;
        public static Action<PlayerNet, int, string, Vector3, float> PlaceHouseItemHandler;
        public static Action<PlayerNet, int, int> OpenContainerHandler;
        public static Action<PlayerNet, int, int, int, int, int, uint> ContainerTransferHandler;
        public static Action<PlayerNet, int, int> BarrelTakeHandler;
        public static Action<PlayerNet, int, int> OpenStallHandler;
        public static Action<PlayerNet, int, int, int, int, int, int, string> StallListHandler;
        public static Action<PlayerNet, int, int, int> StallUnlistHandler;
        public static Action<PlayerNet, int, int, int, uint> StallBuyHandler;
        public static Action<PlayerNet, int> StallCollectHandler;
        public static Action<PlayerNet, int, int, byte> ModuleActionHandler;
        public static Action<PlayerNet, int> DoorAttackHandler;
        public static Action<PlayerNet, int, float, float> AttackHandler;
        public static Action<PlayerNet, int> ReloadHandler;
        public static Action<PlayerNet> CraftOpenHandler;
        public static Action<PlayerNet, string> CraftHandler;
        public static Action<PlayerNet, int, int> PartyActionHandler;
        public static Action<PlayerNet> PartyStateRequestHandler;
        public static Action<PlayerNet> TradersRequestHandler;
        public static Action<PlayerNet, uint> TradeOpenHandler;
        public static Action<PlayerNet, uint, int, int> TradeBuyHandler;
        public static Action<PlayerNet, uint, int, int> TradeSellHandler;
        public static Action<PlayerNet> TradeCloseHandler;
        public static Action<int, float> FallLanded;
        public static Action<PlayerNet> RespawnHandler;

        /// <summary>
        /// Nulling AuthHandler makes new logins receive the "server is still starting" reject.
        /// Nulling AdmitQueuedConnection cuts off admission of queued connections until the
        /// authenticator's OnStartServer assigns it again.
        /// </summary>
        public static void Reset()
        {
            AuthHandler = null;
            RequiredPassword = string.Empty;
            SpawnResolver = null;
            PlayerDisconnected = null;
            PlayerConnected = null;
            ChatHandler = null;
            IntroSeenHandler = null;
            // Must match the field's initializer, or a reset server hands out a different seed
            // than a fresh one.
            WorldSeed = 20261116L;
            MovementBlocker = null;
            PlayerReady = null;
            PlayerStopped = null;
            InventoryRequestHandler = null;
            WorldItemsRequestHandler = null;
            MoveItemHandler = null;
            UseItemHandler = null;
            DropItemHandler = null;
            PickupItemHandler = null;
            QuickSlotHandler = null;
            QuickSelectHandler = null;
            QueueHandler = null;
            AdmitQueuedConnection = null;
            HouseRequestHandler = null;
            ClaimDoorHandler = null;
            ToggleDoorHandler = null;
            PlaceHouseItemHandler = null;
            OpenContainerHandler = null;
            ContainerTransferHandler = null;
            BarrelTakeHandler = null;
            OpenStallHandler = null;
            StallListHandler = null;
            StallUnlistHandler = null;
            StallBuyHandler = null;
            StallCollectHandler = null;
            ModuleActionHandler = null;
            DoorAttackHandler = null;
            AttackHandler = null;
            ReloadHandler = null;
            CraftOpenHandler = null;
            CraftHandler = null;
            PartyActionHandler = null;
            PartyStateRequestHandler = null;
            TradersRequestHandler = null;
            TradeOpenHandler = null;
            TradeBuyHandler = null;
            TradeSellHandler = null;
            TradeCloseHandler = null;
            FallLanded = null;
            RespawnHandler = null;
        }

    }
}

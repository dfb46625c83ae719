/*
 * Handles crafting requests from clients: opening the crafting panel and crafting a recipe by id.
 * Both paths run through TryGetRecord (per-player throttling, profile lookup, death check), make
 * sure the inventory exists, and build a CraftContext from nearby house structures the player can
 * access. The handlers then send a CraftStateMessage listing the recipes available in that context
 * and whether each can be crafted now. A successful craft also persists the player, pushes the
 * inventory and replies with the service's message. Initialize must run before any request reaches
 * these handlers.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Commands;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;

namespace Zendenia.Server.Gameplay
{
    public sealed class ServerCraftingSystem
    {
        private readonly ServerRuntime runtime;
        /// <summary>
        /// One limiter serves all players and both actions; keys combine action and player id, so
        /// opening and crafting are throttled separately per player.
        /// </summary>
        private readonly RateLimiter limiter = new RateLimiter(12.0, 4.0);

        public ServerCraftingSystem(ServerRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public void Initialize()
        {
            // Assigning the static handler slots replaces whatever handlers were registered
            // before.
            NetServices.CraftOpenHandler = HandleOpen;
            NetServices.CraftHandler = HandleCraft;
        }

        private void HandleOpen(PlayerNet net)
        {
            if (!TryGetRecord(net, "craft_open", out PlayerRecord record)) return;
            // Runs before BuildContext and TryCraft so those always see an inventory on the
            // record.
            runtime.Items.Inventories.Ensure(record);
            CraftContext context = BuildContext(record, PlayerNet.ToVec3(net.transform.position));
            SendState(net, record, context);
        }

        private void HandleCraft(PlayerNet net, string recipeId)
        {
            if (!TryGetRecord(net, "craft", out PlayerRecord record)) return;
            runtime.Items.Inventories.Ensure(record);

            CraftContext context = BuildContext(record, PlayerNet.ToVec3(net.transform.position));
            if (!CraftingService.TryCraft(record, recipeId, context, out CraftRecipe recipe, out string message))
            {
                // On failure the client still gets fresh state, so its craftable flags match the
                // server again.
                Reply(net, message);
                SendState(net, record, context);
                return;
            }

            // The record is saved before the client is told the craft succeeded.
            runtime.Backend.UpsertPlayer(record);
            runtime.Items.SendInventory(net);
            Reply(net, message);
            // Only stove recipes mark the house system as changed.
            if (recipe.Station == CraftStationKind.Stove) runtime.Houses.MarkChanged();
            SendState(net, record, context);
        }

        private CraftContext BuildContext(PlayerRecord record, Vec3 position)
        {
            // All flags start false; this default is returned unchanged when no house ownership
            // data exists.
            CraftContext context = default;
            if (runtime.Houses == null || runtime.Houses.Ownership == null) return context;
            // Compared against squared horizontal distance, so no square root is needed; height
            // (Y) is ignored.
            float maxDistanceSq = 10.240001f;
            foreach (HouseRecord house in runtime.Houses.Ownership.All)
            {
                if (house == null || !runtime.Houses.Ownership.HasAccess(house, record.Id)) continue;
                if (house.Structures == null) continue;
                for (int i = 0; i < house.Structures.Count; i++)
                {
                    HouseStructureRecord structure = house.Structures[i];
                    if (structure == null) continue;
                    float dx = structure.Position.X - position.X;
                    float dz = structure.Position.Z - position.Z;
                    float dist = dx * dx + dz * dz;
                    // Example: dx = 3 and dz = 1 give 10, which is within range; dx = 3 and dz = 2
                    // give 13, which is skipped.
                    if (dist > maxDistanceSq) continue;
                    // Later matching structures overwrite HouseId and the structure ids, so
                    // HouseId follows whichever workbench or stove matched last.
                    if (structure.Kind == HouseStructureKind.Workbench)
                    {
                        context.NearWorkbench = true;
                        context.NearHouse = true;
                        context.HouseId = house.Id;
                        context.WorkbenchStructureId = structure.Id;
                    }
                    else if (structure.Kind == HouseStructureKind.Stove)
                    {
                        context.NearStove = true;
                        context.NearHouse = true;
                        context.HouseId = house.Id;
                        context.StoveStructureId = structure.Id;
                        // StoveLit is only ever set, never cleared, so any lit, fuelled stove in
                        // range makes it true.
                        if (structure.Lit && structure.Fuel > 0) context.StoveLit = true;
                    }
                }
            }
            return context;
        }

        private void SendState(PlayerNet net, PlayerRecord record, CraftContext context)
        {
            // Without a client connection nothing is sent.
            if (net == null || net.connectionToClient == null) return;
            InventoryData inventory = record.Inventory;
            List<CraftRecipe> recipes = CraftingService.AvailableRecipes(context);
            string[] ids = new string[recipes.Count];
            bool[] craftable = new bool[recipes.Count];
            for (int i = 0; i < recipes.Count; i++)
            {
                ids[i] = recipes[i].Id;
                // Each recipe is checked against the current inventory and context; the failure
                // reason is discarded.
                craftable[i] = CraftingService.CanCraft(recipes[i], inventory, context, out _);
            }
            net.connectionToClient.Send(new CraftStateMessage
            {
                Close = false,
                NearWorkbench = context.NearWorkbench,
                NearStove = context.NearStove,
                StoveLit = context.StoveLit,
                HouseId = context.HouseId,
                WorkbenchStructureId = context.WorkbenchStructureId,
                StoveStructureId = context.StoveStructureId,
                RecipeIds = ids,
                Craftable = craftable
            });
        }

        private bool TryGetRecord(PlayerNet net, string action, out PlayerRecord record)
        {
            record = null;
            // Requests without a positive player id are dropped without a reply.
            if (net == null || net.PlayerId <= 0) return false;
            // Unscaled time keeps throttling independent of the game's time scale.
            if (!limiter.TryAcquire($"{action}:{net.PlayerId}", Time.unscaledTimeAsDouble))
            {
                Reply(net, "Не так быстро.");
                return false;
            }
            record = runtime.Players.Get(net.PlayerId);
            if (record == null)
            {
                Reply(net, "Профиль не найден.");
                return false;
            }
            if (!DeathRules.CanAct(record))
            {
                Reply(net, "Вы мертвы. Нажмите «Возродиться».");
                return false;
            }
            return true;
        }

        private static void Reply(PlayerNet net, string text)
        {
            // Empty text sends no notification, so an empty message from TryCraft produces no
            // reply.
            if (net == null || net.connectionToClient == null || string.IsNullOrEmpty(text)) return;
            net.connectionToClient.Send(new NotificationMessage { Text = text });
        }
    }
}

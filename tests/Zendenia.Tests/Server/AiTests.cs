using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Zendenia.Core.Combat;
using Zendenia.Core.Inventory;
using Zendenia.Core.Model;
using Zendenia.Core.Services;
using Zendenia.Net.Messages;
using Zendenia.Server.Ai;
using Zendenia.Stubs.AiGateway;

namespace Zendenia.Tests.Server
{
    public class AiTests
    {
        [Fact]
        public void WithoutGatewayTemplatesAnswerAndTheProceduralQuestIsTurnedIn()
        {
            // With no config file under the server root, the status console command is expected to
            // report a missing key.
            using var server = new TestServer();
            var (me, record, leader) = NearOrderLeader(server);
            Assert.Contains("нет ключа", server.Console("ai_status"));

            me.Command("CmdChat", w => w.WriteString("Здорово, старшина. Что слышно?"));
            server.Frames(3);
            Assert.Equal(leader.npcId, me.Last<NpcSayMessage>().NpcId);
            // This reply must not repeat the player's words; the gateway test below asserts the
            // opposite.
            Assert.DoesNotContain("Что слышно", me.Last<NpcSayMessage>().Text);

            me.Client.Send(new QuestRequestMessage { NpcId = leader.npcId });
            server.Frames(3);
            QuestNet quest = me.Last<QuestOfferMessage>().Quest;
            Assert.Equal(QuestType.Deliver, quest.Type);
            me.Client.Send(new QuestAcceptMessage { QuestId = quest.QuestId });
            // The console hands over exactly the target items, so the deliver quest can be turned
            // in at once.
            server.Console($"give {record.Id} {quest.TargetItemId} {quest.TargetCount}");
            // Read just before the turn-in, so the final check measures only what the turn-in
            // adds, whatever the player already held.
            int rewardItems = record.Inventory.CountOf(quest.RewardItemId);
            me.Client.Send(new QuestTurnInMessage { NpcId = leader.npcId });
            server.Frames(3);
            Assert.Contains("Поручение сдано", me.Last<ChatMessage>().Text);
            // A new player's currency starts at zero, so it must equal the quest's talons; 150 is
            // the reputation NearOrderLeader set.
            Assert.Equal(quest.Talons, record.Currency);
            Assert.Equal(rewardItems + quest.RewardCount, record.Inventory.CountOf(quest.RewardItemId));
            // The delivered items are taken back in full.
            Assert.Equal(0, record.Inventory.CountOf(quest.TargetItemId));
            Assert.Equal(150 + quest.Rep, record.RepOrder);
        }

        [Fact]
        public void WithGatewayTheNpcAnswersAndTheKillQuestIsTurnedIn()
        {
            // The port is chosen first because the config file must name it before the server
            // starts and reads it.
            int port = FreePort();
            string root = Directory.CreateTempSubdirectory("zendenia-ai").FullName;
            Directory.CreateDirectory(Path.Combine(root, "ServerData"));
            File.WriteAllText(Path.Combine(root, "ServerData", ServerAiSystemConfigFile),
                "{\"apiUrl\":\"http://127.0.0.1:" + port + "/v1/chat/completions\",\"cooldownPerPlayerSec\":1}");
            using var gateway = new ChatCompletionsStandIn(port);
            gateway.Start();
            using var server = new TestServer(root: root);
            var (me, record, leader) = NearOrderLeader(server);
            // With the config in place, the status reports the local model rather than the missing
            // key.
            Assert.Contains("локальная модель", server.Console("ai_status"));

            me.Command("CmdChat", w => w.WriteString("Здорово, старшина. Что слышно?"));
            // Replies come from a background call, so frames run against real time for up to 10 s.
            Assert.True(RunUntilReal(server, () => me.Has<NpcSayMessage>()));
            Assert.Contains("Что слышно", me.Last<NpcSayMessage>().Text);

            // 1.1 s is just over the one-second per-player cooldown, so the quest request is not
            // held back by the chat call.
            Thread.Sleep(1100);
            me.Client.Send(new QuestRequestMessage { NpcId = leader.npcId });
            Assert.True(RunUntilReal(server, () => me.Has<QuestOfferMessage>()));
            QuestNet quest = me.Last<QuestOfferMessage>().Quest;
            // The gateway's quest comes back as an eliminate quest against bandits, not the
            // deliver quest of the first test.
            Assert.Equal(QuestType.Eliminate, quest.Type);
            Assert.Equal((byte)FactionId.Bandits, quest.TargetFaction);
            me.Client.Send(new QuestAcceptMessage { QuestId = quest.QuestId });
            server.Frames(3);
            // State 2 follows acceptance; state 3, checked after the kills, follows once progress
            // reaches the target count.
            Assert.Equal(2, me.Last<QuestStateMessage>().State);

            FactionTests.ArmWithCarbine(server, me);
            // Camp raiders only: expedition NPCs are left out, as in FactionTests.
            var raiders = server.Runtime.Factions.Npcs.Where(n => n.factionId == (byte)FactionId.Bandits && n.role == FactionNpcRole.Raider && !n.expedition);
            foreach (var raider in raiders.Take(quest.TargetCount)) FactionTests.ShootDead(server, me, raider);
            server.Frames(3);
            Assert.Equal(quest.TargetCount, me.Last<QuestStateMessage>().Progress);
            Assert.Equal(3, me.Last<QuestStateMessage>().State);

            short rep = record.RepOrder;
            // Shooting left the player 14 m from a raider's post, so they are put back beside the
            // leader's current position before turning in.
            server.Console($"tp {record.Id} {leader.pos.X + 1.5f} 0.2 {leader.pos.Z}");
            me.Client.Send(new QuestTurnInMessage { NpcId = leader.npcId });
            server.Frames(3);
            Assert.Contains("Поручение сдано", me.Last<ChatMessage>().Text);
            Assert.Equal(quest.Talons, record.Currency);
            Assert.Equal(rep + quest.Rep, record.RepOrder);
            // One gateway answer for the chat line and one for the quest.
            Assert.Equal(2, gateway.Answered);

            // The console toggle is reflected by the status command, and turning it back on
            // reports the model available.
            Assert.Contains("выключен", server.Console("ai off"));
            Assert.Contains("выключен", server.Console("ai_status"));
            Assert.Contains("доступен", server.Console("ai on"));
        }

        [Fact]
        public void ValidatorHoldsModelQuestsToTheirBounds()
        {
            // Default limits; Reason returns the validator's reason code, empty when the quest
            // passes.
            var config = new AiQuestsConfig();
            string Reason(AiQuest quest, AiQuestsConfig limits = null)
            {
                AiQuestValidator.Validate(quest, limits ?? config, FactionId.Order, out string reason);
                return reason;
            }
            AiQuest Kill(string faction, int count, int talons, int deadline) => new AiQuest
            {
                Title = "Зачистка", Description = "Убери налётчиков.", Type = "eliminate",
                Target = new AiQuestTarget { NpcFaction = faction, NpcCount = count },
                Reward = new AiQuestReward { Talons = talons, Rep = 30 },
                DeadlineGameMinutes = deadline,
            };
            AiQuest Bring(string item, int count) => new AiQuest
            {
                Title = "Подвоз", Description = "Принеси.", Type = "deliver",
                Target = new AiQuestTarget { ItemId = item, Count = count }, DeadlineGameMinutes = 60,
            };

            // Two bandits, 60 talons and a 90-minute deadline all fall within the defaults.
            Assert.Equal(string.Empty, Reason(Kill("bandits", 2, 60, 90)));
            // The quest is validated for the Order, so an Order target is not hostile.
            Assert.Equal("target_not_hostile", Reason(Kill("order", 2, 60, 90)));
            Assert.Equal("npc_count", Reason(Kill("bandits", 6, 60, 90)));
            // 61 talons breaks the config's limit. Raising MaxRewardTalons to 100 moves the
            // refusal to a separate market check, so both bounds apply.
            Assert.Equal("talons_limit", Reason(Kill("bandits", 1, 61, 90)));
            Assert.Equal("talons_market", Reason(Kill("bandits", 1, 61, 90), new AiQuestsConfig { MaxRewardTalons = 100 }));
            // A 241-minute deadline is past the bound.
            Assert.Equal("deadline", Reason(Kill("bandits", 1, 10, 241)));
            Assert.Equal(string.Empty, Reason(Bring("board", 8)));
            // Eight boards pass, nine fail on weight and four fail on count, so a deliver count
            // has a floor as well as a weight ceiling.
            Assert.Equal("item_weight", Reason(Bring("board", 9)));
            Assert.Equal("item_count", Reason(Bring("board", 4)));
            Assert.Equal("item_unknown", Reason(Bring("gold", 5)));
            // Normalize lowers the requested 30 reputation to 20 under the default config.
            Assert.Equal(20, AiQuestValidator.Normalize(Kill("bandits", 2, 60, 90), config).Reward.Rep);
        }

        [Fact]
        public void TurnInPaysEveryRewardOnlyOnceTheTargetIsMet()
        {
            var inventories = new InventoryService();
            var player = new PlayerRecord { Id = 7 };
            var quest = new QuestRecord
            {
                PlayerId = 7, Type = (byte)DailyQuestType.Eliminate, TargetCount = 2, Progress = 1, Talons = 30,
                RewardItemId = "bandage", RewardCount = 1, Rep = 12, Faction = (byte)FactionId.Order,
                DeadlineTotalGameHours = 10, Accepted = true,
            };
            // Counted before any payment, so the later bandage check is relative to what the new
            // inventory already holds.
            int bandages = inventories.Ensure(player).CountOf("bandage");

            // The fourth argument is the current total game hours. Hour 9 is before the deadline
            // of 10, so only progress of 1 out of 2 blocks the turn-in, and nothing is paid.
            Assert.False(AiQuestTurnIn.TryTurnIn(quest, player, inventories, 9, out string reply));
            Assert.Equal("Цели устранены не все: 1/2.", reply);
            Assert.Equal(0, player.Currency);
            quest.Progress = 2;
            // With progress at the target, all three rewards land together: 30 talons, one bandage
            // and 12 Order reputation.
            Assert.True(AiQuestTurnIn.TryTurnIn(quest, player, inventories, 9, out reply));
            Assert.Equal((30, bandages + 1, (short)12), (player.Currency, inventories.Ensure(player).CountOf("bandage"), player.RepOrder));
            // A second turn-in of the same record pays nothing.
            Assert.False(AiQuestTurnIn.TryTurnIn(quest, player, inventories, 9, out _));

            // Deadline 8 is already behind hour 9, so the turn-in fails and marks the quest
            // expired.
            var late = new QuestRecord { Type = (byte)DailyQuestType.Eliminate, Accepted = true, DeadlineTotalGameHours = 8 };
            Assert.False(AiQuestTurnIn.TryTurnIn(late, player, inventories, 9, out _));
            Assert.True(late.Expired);
        }

        /// <summary>
        /// Taken from the server type, so the test writes the file name the server loads.
        /// </summary>
        const string ServerAiSystemConfigFile = Zendenia.Server.Gameplay.ServerAiSystem.ConfigFileName;

        /// <summary>A player friendly with the Order, standing beside its leader.</summary>
        static (RemotePlayer, PlayerRecord, Zendenia.Server.Gameplay.ServerFactionNpcSystem.FactionNpcRecord) NearOrderLeader(TestServer server)
        {
            // Registers and connects a new account, then takes the first Order leader among the
            // faction NPCs.
            server.Register("Volkov", "secret-pass");
            var me = server.Connect("Volkov", "secret-pass");
            var leader = server.Runtime.Factions.Npcs.First(n => n.factionId == (byte)FactionId.Order && n.role == FactionNpcRole.Leader);
            // 1.5 m along X from the leader's post puts the player within reach for chat, quests
            // and turn-ins.
            server.Console($"tp {me.Player.PlayerId} {leader.post.X + 1.5f} 0.2 {leader.post.Z}");
            // The AI tests' reputation checks count from this 150.
            server.Console($"set_rep {me.Player.PlayerId} order 150");
            server.Frames(3);
            // The record comes from the server's player store, so assertions read its current
            // currency, inventory and reputation.
            return (me, server.Runtime.Players.Get(me.Player.PlayerId), leader);
        }

        /// <summary>The AI calls run on a background task: frames run while real time passes.</summary>
        static bool RunUntilReal(TestServer server, Func<bool> done, double seconds = 10)
        {
            // The loop stops once the condition holds or time runs out. The final call decides the
            // result, so a condition met during the last frame still counts.
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                server.Frames(1);
                // The short sleep gives the background task real time between frames.
                Thread.Sleep(5);
            }
            return done();
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

/*
 * Tests player sessions end to end on a TestServer: login by password, by profile token and as the
 * owner, refusal reasons and bans, a waiting queue when the server is full, spawn placement,
 * server-side movement with patrol blocking and fall trauma, chat and role-gated slash commands
 * with rate limiting, and autosave, backup and restart. Each test registers accounts, connects
 * RemotePlayer clients, advances the server by frames, and reads the messages each client
 * received. Refusal, Say and LastSystem read replies back out of a client's inbox. FindWall and
 * Roles compute expected values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;
using Zendenia.Core.Math;
using Zendenia.Core.World;
using Zendenia.Net.Adapters;
using Zendenia.Net.Auth;
using Zendenia.Net.Messages;

namespace Zendenia.Tests.Server
{
    public class PlayerSessionTests
    {
        [Fact]
        public void PlayersLogInByPasswordTokenAndOwnerAddressAndAreRefusedWithTheirReasons()
        {
            using var server = new TestServer();
            server.Register("Volkov", "secret-pass");

            var volkov = server.Connect("Volkov", "secret-pass");
            // Code 100 marks a successful login.
            Assert.Equal(100, volkov.Last<AuthResponseMessage>().Code);
            Assert.Equal("Volkov", volkov.Player.DisplayName);

            // A wrong password and an unknown name each get a refusal with its own message text.
            Assert.Equal("Неверный ник или пароль.", Refusal(server.Connect("Volkov", "wrong-pass")));
            Assert.StartsWith("Аккаунт не найден.", Refusal(server.Connect("Nobody", "secret-pass")));

            // The owner comes in by address on the process's own client; its first login hands
            // out a profile token, which then logs in alone.
            AuthResponseMessage ownerReply = default;
            // The owner joins under the configured admin name; the callback keeps the auth reply
            // so its token and id can be reused.
            PlayerNet owner = server.Join(server.Config.AdminName, received: reply => ownerReply = reply);
            Assert.Equal((byte)Zendenia.Core.Model.PlayerRole.Owner, owner.Role);
            Assert.NotEmpty(ownerReply.Token);
            // Empty name and password with the owner's id and token must log in on the token
            // alone.
            var byToken = server.Connect("", "", ownerReply.PlayerId, ownerReply.Token);
            Assert.Equal(100, byToken.Last<AuthResponseMessage>().Code);
            Assert.Equal(server.Config.AdminName, byToken.Player.DisplayName);
            // The process's own client is active and has a local player once the owner has joined.
            Assert.True(NetworkClient.active && NetworkClient.localPlayer != null);

            // A ban kicks the player, and the next login is refused with the reason.
            Assert.Contains("Забанен", server.Console($"ban {volkov.Player.PlayerId} 1 griefing"));
            // The ban is checked over up to 20 frames for the client's disconnect.
            Assert.True(server.RunUntil(() => !volkov.Client.isConnected, 20));
            Assert.Equal("Вы забанены: griefing", Refusal(server.Connect("Volkov", "secret-pass")));
        }

        [Fact]
        public void AFullServerQueuesNewPlayersAndAdmitsThemWhenAPlaceFrees()
        {
            // One place only, so the second and third logins must wait in the queue.
            using var server = new TestServer(cfg => cfg.MaxPlayers = 1);
            foreach (string name in new[] { "Anna", "Boris", "Clara" }) server.Register(name, "secret-pass");
            var anna = server.Connect("Anna", "secret-pass");

            var boris = server.Connect("Boris", "secret-pass");
            var queued = boris.Last<AuthResponseMessage>();
            // Code 202 marks a queued login; the first waiter stands at position 1 of 1.
            Assert.Equal((202, 1, 1), (queued.Code, queued.QueuePosition, queued.QueueTotal));
            var clara = server.Connect("Clara", "secret-pass");
            Assert.Equal((202, 2, 2), (clara.Last<AuthResponseMessage>().Code, clara.Last<AuthResponseMessage>().QueuePosition, clara.Last<AuthResponseMessage>().QueueTotal));
            server.Frames(2);
            // The queue is resent as it grows: the first waiter keeps position 1, and the total
            // rises to 2.
            Assert.Equal((1, 2), (boris.Last<AuthResponseMessage>().QueuePosition, boris.Last<AuthResponseMessage>().QueueTotal));
            Assert.Null(boris.Player);
            // A queued client is neither authenticated nor given a player object.
            Assert.False(boris.Client.serverConnection.isAuthenticated);

            // Disconnecting the only player frees the place, which goes to the head of the queue.
            anna.Client.Disconnect();
            Assert.True(server.RunUntil(() => boris.Last<AuthResponseMessage>().Code == 100, 20));
            Assert.True(boris.Client.serverConnection.isAuthenticated);
            // Admission only authenticates the client; the client must still request its player.
            boris.Client.AddPlayer();
            Assert.True(server.RunUntil(() => boris.Player != null, 20));
            Assert.Equal("Boris", boris.Player.DisplayName);
            // The remaining waiter moves up to position 1 of 1.
            Assert.Equal((202, 1, 1), (clara.Last<AuthResponseMessage>().Code, clara.Last<AuthResponseMessage>().QueuePosition, clara.Last<AuthResponseMessage>().QueueTotal));
        }

        [Fact]
        public void APlayerSpawnsAtItsSavedPositionOrTheSafeSpawnAndEverySystemSendsItsFirstState()
        {
            using var server = new TestServer();
            server.Register("Volkov", "secret-pass");
            var saved = new Vec3(6f, 0f, 24f);
            // The chosen saved spot is checked as free just above the ground, so the spawn check
            // cannot fall back here.
            Assert.False(GameWorld.Collision.IsBlocked(new Vec3(saved.X, saved.Y + 0.1f, saved.Z)));
            // The stored record is edited before login, so the spawn reads this position.
            server.Runtime.Players.FindByName("Volkov").Position = saved;

            var volkov = server.Connect("Volkov", "secret-pass");
            server.Frames(5);
            Assert.Equal(new Vector3(6f, 0f, 24f), volkov.Player.transform.position);
            Assert.True(volkov.Player.InvVersion > 0);
            // Every listed system must have sent at least one state message by the time the new
            // player has existed for five frames.
            foreach (System.Type first in new[] { typeof(WorldItemsSnapshotMessage), typeof(HouseStateMessage), typeof(GateStateMessage), typeof(CacheStateMessage), typeof(RadioStateMessage), typeof(PartyStateMessage), typeof(RepStateMessage), typeof(QuestStateMessage), typeof(ControlPointMessage), typeof(AtmosphereStateMessage), typeof(CampStateMessage) })
                Assert.Contains(volkov.Inbox, m => m.GetType() == first);

            // A saved position inside a wall falls back to the safe spawn.
            server.Register("Boris", "secret-pass");
            // FindWall gives a point inside collision, which must be rejected in favour of the
            // safe spawn.
            server.Runtime.Players.FindByName("Boris").Position = FindWall();
            var boris = server.Connect("Boris", "secret-pass");
            Vec3 spawn = GameWorld.FindSafeSpawn();
            // Only X and Z are compared, so the height the spawn settles at is not checked.
            Assert.Equal(new Vector2(spawn.X, spawn.Z), new Vector2(boris.Player.transform.position.x, boris.Player.transform.position.z));
        }

        [Fact]
        public void InputMovesThePlayerOnTheServerPatrolsBlockItAndAHardLandingBreaksABone()
        {
            using var server = new TestServer();
            server.Register("Volkov", "secret-pass");
            var volkov = server.Connect("Volkov", "secret-pass");
            PlayerNet player = volkov.Player;
            uint sequence = 0;
            // Buttons: 1 runs.
            void Walk(float yaw, byte buttons, float forward = 1f) => volkov.Command("CmdInput", w => { w.WriteVector2(new Vector2(0f, forward)); w.WriteFloat(yaw); w.WriteFloat(0f); w.WriteByte(buttons); w.WriteVarUInt(++sequence); });

            // One second facing east (yaw 90) at walking speed.
            Vector3 start = player.transform.position;
            Walk(90f, 0);
            server.Frames(20);
            // Twenty frames at walking speed should carry the player about 3.2 m along X while Z
            // stays put.
            Assert.InRange(player.transform.position.x - start.x, 3.1f, 3.3f);
            Assert.Equal(start.z, player.transform.position.z, 2);
            Assert.True(player.HasCorrection);
            // The server's position and the authoritative position must agree within 0.5 m.
            Assert.InRange(Vec3.Distance(PlayerNet.ToVec3(player.ServerPosition), PlayerNet.ToVec3(player.AuthoritativePosition)), 0f, 0.5f);

            // Running up behind a patrol stops at its edge (radius 0.3 + 0.55).
            var patrols = new List<Vec3>();
            // Sampling patrol positions one frame apart gives the first patrol's heading, so the
            // player can be placed 3 m behind it.
            server.Runtime.Atmosphere.CollectPatrolPositions(patrols);
            Vec3 before = patrols[0];
            server.Frames(1);
            server.Runtime.Atmosphere.CollectPatrolPositions(patrols);
            Vec3 heading = (patrols[0] - before).Normalized;
            Vec3 behind = patrols[0] - heading * 3f;
            server.Console($"tp {player.PlayerId} {behind.X} 0 {behind.Z}");
            float closest = float.MaxValue;
            for (int i = 0; i < 40; i++)
            {
                server.Runtime.Atmosphere.CollectPatrolPositions(patrols);
                Vec3 me = player.ServerMoveState.Position;
                // Each frame steers toward the patrol's current position while running, and the
                // closest horizontal distance is recorded after the step.
                Walk(Mathf.Atan2(patrols[0].X - me.X, patrols[0].Z - me.Z) * Mathf.Rad2Deg, 1);
                server.Frames(1);
                server.Runtime.Atmosphere.CollectPatrolPositions(patrols);
                me = player.ServerMoveState.Position;
                closest = Mathf.Min(closest, Mathf.Sqrt((patrols[0].X - me.X) * (patrols[0].X - me.X) + (patrols[0].Z - me.Z) * (patrols[0].Z - me.Z)));
            }
            // The combined radii give 0.85 m; the range allows a little under that and some lag
            // behind a moving patrol.
            Assert.InRange(closest, 0.84f, 1.2f);

            // A fall from 22 m here lands at about 29 m/s, and this world's roll breaks a bone.
            Walk(0f, 0, 0f);
            server.Console($"tp {player.PlayerId} 5 22 20");
            // Up to 60 frames are allowed for the fall and landing to raise a trauma event.
            Assert.True(server.RunUntil(() => volkov.Has<TraumaEventMessage>(), 60));
            Assert.NotEqual(0, server.Runtime.Players.Get(player.PlayerId).Body.TraumaMask);
            Assert.Contains(volkov.All<ChatMessage>(), m => m.Text.StartsWith("Падение с"));
            server.Frames(21);
            // After the injury, walk speed falls below the uninjured rate of about 3.2 m/s seen
            // earlier.
            Assert.True(player.MovementSettings.WalkSpeed < 3.2f);
        }

        [Fact]
        public void ChatGoesToEveryoneAndSlashLinesRunCommandsByRole()
        {
            using var server = new TestServer();
            server.Register("Anna", "secret-pass");
            server.Register("Boris", "secret-pass");
            var anna = server.Connect("Anna", "secret-pass");
            var boris = server.Connect("Boris", "secret-pass");
            int annaId = anna.Player.PlayerId, borisId = boris.Player.PlayerId;

            Say(server, anna, "всем привет");
            Assert.Contains(boris.All<ChatMessage>(), m => m.Channel == ChatChannel.World && m.Sender == "Anna" && m.Text == "всем привет");
            // World chat reaches both the other player and the sender.
            Assert.Contains(anna.All<ChatMessage>(), m => m.Channel == ChatChannel.World && m.Text == "всем привет");

            // The expected reply is built from the player's id and the role name that Roles
            // produces.
            Assert.Equal($"Ваш постоянный ID: #{annaId}   (роль: {Roles("Player")})", Say(server, anna, "/id"));
            Assert.DoesNotContain(boris.All<ChatMessage>(), m => m.Text.StartsWith("Ваш постоянный ID"));
            Assert.Contains("Онлайн: 2.", Say(server, anna, "/who"));
            Assert.StartsWith("=== КОМАНДЫ ===", Say(server, anna, "/help"));
            // A plain player's help lists no staff section.
            Assert.DoesNotContain("ПЕРСОНАЛ", Say(server, anna, "/help"));
            Assert.Equal($"Новое имя: Anya (#{annaId})", Say(server, anna, "/rename Anya"));
            Assert.Equal("Anya", anna.Player.DisplayName);
            // Renaming changes both the live display name and the stored player record.
            Assert.Equal("Anya", server.Runtime.Players.Get(annaId).Name);
            Say(server, anna, "/join order");
            Assert.Equal(Zendenia.Core.Services.FactionId.Order, Zendenia.Core.Services.FactionService.CurrentFaction(server.Runtime.Players.Get(annaId)));
            Assert.StartsWith("=== РЕПУТАЦИЯ ===", Say(server, anna, "/rep"));
            // Leaving is refused right after joining a faction.
            Assert.StartsWith("Смена стороны заблокирована", Say(server, anna, "/leave"));
            Assert.StartsWith("КПП #", Say(server, anna, "/cp"));
            Assert.Equal("Вы не в отряде.", Say(server, anna, "/p hi"));

            // Staff commands look unknown until the role is granted, each role only its own.
            Assert.StartsWith("Неизвестная команда: kick", Say(server, anna, "/kick " + borisId));
            server.Console($"admin {annaId} mod");
            Assert.Contains("ПЕРСОНАЛ", Say(server, anna, "/help"));
            Say(server, anna, "/announce сбор у ворот");
            Assert.Contains(boris.All<ChatMessage>(), m => m.Text.Contains("сбор у ворот"));
            // Moderator rank still lacks the time command, and admin rank lacks the command that
            // grants roles.
            Assert.StartsWith("Неизвестная команда: time", Say(server, anna, "/time 12"));
            server.Console($"admin {annaId} admin");
            Assert.Contains("12", Say(server, anna, "/time 12"));
            Assert.StartsWith("Неизвестная команда: admin", Say(server, anna, "/admin " + borisId + " mod"));
            var owner = server.Connect(server.Config.AdminName);
            // Only the owner can grant roles; the reply names the target.
            Assert.Contains("Boris", Say(server, owner, "/admin " + borisId + " mod"));

            // A burst of lines runs into the chat limit.
            for (int i = 0; i < 6; i++) boris.Command("CmdChat", w => w.WriteString("флуд " + i));
            server.Frames(3);
            Assert.Equal("Не так быстро.", LastSystem(boris));
            // Five lines pass and the sixth is refused, so the limit allows five in that window.
            Assert.Equal(5, anna.All<ChatMessage>().Count(m => m.Text.StartsWith("флуд")));
        }

        [Fact]
        public void TheServerSavesOnItsTimerBacksUpAndAfterARestartThePlayerComesBackAsSaved()
        {
            // A 5 s autosave with a backup every second save lets both happen within a few hundred
            // frames.
            var server = new TestServer(cfg => { cfg.AutoSaveSeconds = 5; cfg.BackupEverySaves = 2; });
            // Disposal is done in finally and not with using, because Restart is called on the
            // same server.
            try
            {
                server.Register("Volkov", "secret-pass");
                var volkov = server.Connect("Volkov", "secret-pass");
                int id = volkov.Player.PlayerId;
                server.Console($"tp {id} 8 0 26");
                server.Frames(10);
                Vector3 there = volkov.Player.transform.position;

                // The autosave writes the live position; the second one also backs up.
                server.Frames(100);
                Assert.Contains(File.ReadLines(Path.Combine(server.DataDir, "players.jsonl")), line => line.Contains("\"Id\":" + id) && line.Contains("\"X\":8.0") && line.Contains("\"Z\":26.0"));
                // One save is not yet enough for a backup.
                Assert.False(Directory.Exists(Path.Combine(server.DataDir, "backups")));
                server.Frames(100);
                // The second save makes exactly one backup folder with the auto_ prefix.
                Assert.Single(Directory.GetDirectories(Path.Combine(server.DataDir, "backups"), "auto_*"));

                Say(server, volkov, "/rename Volk");
                Say(server, volkov, "/join bandits");
                server.Console($"tp {id} 10 0 30");
                server.Frames(10);
                Vector3 moved = volkov.Player.transform.position;
                server.Restart();

                // After the restart, the login uses the new name, showing that the rename was
                // saved.
                var again = server.Connect("Volk", "secret-pass");
                Assert.Equal(moved, again.Player.transform.position);
                Assert.Equal("Volk", again.Player.DisplayName);
                Assert.Equal(Zendenia.Core.Services.FactionId.Bandits, Zendenia.Core.Services.FactionService.CurrentFaction(server.Runtime.Players.Get(id)));
                // The two teleports lead to different positions, so the match after the restart
                // comes from the later save.
                Assert.NotEqual(there, moved);
            }
            finally
            {
                server.Dispose();
            }
        }

        /// <summary>
        /// The process's own client entering the world as the game client does: autoCreatePlayer
        /// is off on the server's manager, so the player is asked for once the client is ready.
        /// </summary>
        static string Refusal(RemotePlayer player)
        {
            // Code 200 marks a refused login; the message carries the reason shown to the player.
            Assert.Equal(200, player.Last<AuthResponseMessage>().Code);
            return player.Last<AuthResponseMessage>().Message;
        }

        /// <summary>Sends a chat line through PlayerNet's CmdChat and returns the last system reply.</summary>
        static string Say(TestServer server, RemotePlayer player, string line)
        {
            player.Command("CmdChat", w => w.WriteString(line));
            // Ten frames let the command run and the reply reach the client before it is read.
            server.Frames(10);
            return LastSystem(player);
        }

        /// <summary>
        /// Text of the newest chat line on the System channel, where command replies and refusals
        /// arrive.
        /// </summary>
        static string LastSystem(RemotePlayer player) => player.All<ChatMessage>().LastOrDefault(m => m.Channel == ChatChannel.System).Text;

        /// <summary>
        /// Parses the role's enum name and returns its Russian display form, matching what the /id
        /// reply shows.
        /// </summary>
        static string Roles(string role) => Zendenia.Core.Model.Roles.ToRussian(System.Enum.Parse<Zendenia.Core.Model.PlayerRole>(role));

        /// <summary>
        /// Scans an 80 m square around the origin in 0.5 m steps at 0.15 m height and returns the
        /// first blocked point, lowered to 0.1 m; it throws if the square holds no collision.
        /// </summary>
        static Vec3 FindWall()
        {
            for (float x = -40f; x <= 40f; x += 0.5f)
                for (float z = -40f; z <= 40f; z += 0.5f)
                    if (GameWorld.Collision.IsBlocked(new Vec3(x, 0.15f, z))) return new Vec3(x, 0.1f, z);
            throw new Xunit.Sdk.XunitException("no wall near the spawn");
        }
    }
}

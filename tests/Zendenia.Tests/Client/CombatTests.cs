/*
 * Plays one fight through the client. The local player and a second account are teleported 1.2 m
 * apart. Mouse and key input then drives a knife hit, a revolver reload and shot, and finally a
 * death and respawn. Each step is checked against the server's body Hp, the HUD texts and the
 * audio sources. The steps run in order because each one builds on the inventory and health the
 * previous step left.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zendenia.Client.Audio;
using Zendenia.Client.UI;
using Zendenia.Core.Inventory;
using Zendenia.Net.Adapters;
using static Zendenia.Tests.Client.InventoryAndHudTests;
using static Zendenia.Tests.Client.MenuAndPlayerTests;

namespace Zendenia.Tests.Client
{
    public class CombatTests
    {
        /// <summary>
        /// Counts only the active audio sources under the damage sound object, and only those
        /// playing at this moment.
        /// </summary>
        static bool DamageHeard() => DamageSfx.Instance.GetComponentsInChildren<AudioSource>(false).Any(a => a.isPlaying);

        [Fact]
        public void AttackAndReloadWithTheHeldItemShowTheirEffectsAndDeathEndsInARespawn()
        {
            using var server = new TestServer(client: true);
            PlayerNet me = ClientStartTests.Enter(server, "Volkov");
            server.Register("Sokol", "secret-pass");
            RemotePlayer sokol = server.Connect("Sokol", "secret-pass");
            server.Console($"tp {me.PlayerId} 300 0 300");
            server.Console($"tp {sokol.Player.PlayerId} 300 0 301.2");
            server.Frames(20);
            float SokolHp() => server.Runtime.Players.Get(sokol.Player.PlayerId).Body.Hp;

            // The starter knife in quick slot 0: a click hits the player ahead.
            Mouse.current.leftButton.Tap();
            server.Frames(3);
            // Sokol starts at 100 Hp, so one knife hit leaves 100 minus the knife's damage; the
            // check rounds to one decimal place.
            Assert.Equal(100f - ItemCatalog.Get(ItemCatalog.Knife).Damage, SokolHp(), 1);
            Assert.True(me.GetComponent<AudioSource>().isPlaying);
            Assert.True(DamageHeard());

            // The revolver on key 2: R reloads it from the reserve, the HUD counts it down.
            server.Console($"give {me.PlayerId} revolver 1");
            server.Console($"give {me.PlayerId} ammo_pistol 8");
            server.Frames(4);
            // Tab opens the inventory, the revolver's cell is clicked and key 2 pressed while it
            // is open; then Tab closes it and 2 selects the slot.
            Keyboard.current.tabKey.Tap();
            server.Frames(2);
            Cell(SlotOf(me, ItemCatalog.Revolver)).onClick.Invoke();
            Keyboard.current.digit2Key.Tap();
            server.Frames(2);
            Keyboard.current.tabKey.Tap();
            server.Frames(2);
            Keyboard.current.digit2Key.Tap();
            server.Frames(4);
            Keyboard.current.rKey.Tap();
            server.Frames(4);
            Assert.True(Shows("ПЕРЕЗАРЯДКА"));
            // Eight rounds were given: six fill the revolver and two stay in reserve, which the
            // HUD shows once reloading ends.
            Assert.True(server.RunUntil(() => Shows("6 / 6  ·  запас 2"), 60));
            server.Frames(20);
            float before = SokolHp();
            Mouse.current.leftButton.Tap();
            server.Frames(3);
            Assert.True(SokolHp() < before);
            // One shot leaves five of six rounds loaded.
            Assert.True(Shows("5 / 6"));

            // Killed: the death screen shows until its button brings the player back.
            server.Runtime.Players.Get(me.PlayerId).Body.Hp = 5f;
            sokol.Command("CmdAttack", w => { w.WriteVarInt(0); w.WriteFloat(180f); w.WriteFloat(5f); });
            server.Frames(4);
            Assert.True(me.IsDead);
            CanvasGroup death = DeathScreenUI.Instance.GetComponent<CanvasGroup>();
            Assert.Equal(1f, death.alpha);
            Assert.True(Shows("ВЫ ПОГИБЛИ"));
            ClientStartTests.Button("ВОЗРОДИТЬСЯ").onClick.Invoke();
            Assert.True(server.RunUntil(() => !me.IsDead, 20));
            server.Frames(2);
            Assert.Equal(0f, death.alpha);
            Assert.Equal(100f, me.Hp);
            // The player died at (300, 0, 300), and the respawn lands more than 10 m from there.
            Assert.True(Vector3.Distance(me.transform.position, new Vector3(300f, 0f, 300f)) > 10f);
        }
    }
}

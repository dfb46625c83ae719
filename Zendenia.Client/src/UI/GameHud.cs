/*
 * Draws the local player's body bars, status line, wallet line and weapon readout. Bind chooses
 * the PlayerNet to show; after that, state and inventory events from any player cause a redraw
 * only when they come from the bound one. Ammo messages arrive separately and are stored whole.
 * While one reports a reload, Update counts the reload time down locally and rebuilds the weapon
 * text every frame until it reaches zero. All three events are subscribed in Awake and removed in
 * OnDestroy.
 */
using Zendenia.Core.Inventory;
using Zendenia.Core.Services;
using Zendenia.Net;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// HUD локального игрока: шкалы тела из RpcBody, травмы, талоны и вес, оружие и патроны из
    /// AmmoStateMessage.
    /// </summary>
    public sealed class GameHud : MonoBehaviour
    {
        /// <summary>
        /// This order fixes the bar indices used in Refresh: 0 is health and 5 is illness.
        /// </summary>
        private static readonly string[] BarNames = { "ЗДОРОВЬЕ", "ЕДА", "ТЕПЛО", "ДУХ", "УСТАЛОСТЬ", "БОЛЕЗНЬ" };
        private static readonly Color BarColor = new Color(0.62f, 0.60f, 0.54f, 1f);

        /// <summary>
        /// fills and values are indexed in step with BarNames, one entry per bar.
        /// </summary>
        private readonly Image[] fills = new Image[BarNames.Length];
        private readonly Text[] values = new Text[BarNames.Length];
        private Text status;
        private Text wallet;
        private Text weapon;
        private PlayerNet net;
        /// <summary>
        /// The last ammo message; RefreshWeapon reads it only after OnAmmoState has stored one.
        /// </summary>
        private AmmoStateMessage ammo;
        /// <summary>
        /// Reload seconds still to show: set from ReloadDuration when a message reports Reloading,
        /// and zero otherwise.
        /// </summary>
        private float reloadLeft;

        public static GameHud Create(Transform parent)
        {
            var canvas = UiFactory.CreateCanvas("HudCanvas", 50);
            canvas.transform.SetParent(parent, false);
            var hud = canvas.gameObject.AddComponent<GameHud>();
            hud.Build(canvas.transform);
            return hud;
        }

        private void Awake()
        {
            PlayerNet.LocalStateUpdated += OnPlayerChanged;
            PlayerNet.InventoryUpdated += OnPlayerChanged;
            ClientNetEvents.AmmoStateReceived += OnAmmoState;
        }

        private void OnDestroy()
        {
            PlayerNet.LocalStateUpdated -= OnPlayerChanged;
            PlayerNet.InventoryUpdated -= OnPlayerChanged;
            ClientNetEvents.AmmoStateReceived -= OnAmmoState;
        }

        private void Build(Transform root)
        {
            var panel = UiFactory.CreatePanel(root, "Body", new Color(0.035f, 0.04f, 0.045f, 0.78f));
            // The HUD backdrop does not catch pointer clicks.
            panel.raycastTarget = false;
            UiFactory.SetAnchored(panel.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 20), new Vector2(620, 108));
            for (int i = 0; i < BarNames.Length; i++)
            {
                // Two columns of three rows.
                float x = 12 + (i / 3) * 304, y = -10 - (i % 3) * 22;
                // For bar 4 (fatigue), i / 3 = 1 and i % 3 = 1, so x = 316 and y = -32, which is
                // the middle row of the right column.
                var label = UiFactory.CreateText(panel.transform, "Label_" + i, BarNames[i], 11, TextAnchor.MiddleLeft, UiFactory.Dim);
                UiFactory.SetAnchored(label.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, y), new Vector2(90, 18));
                var track = UiFactory.CreatePanel(panel.transform, "Track_" + i, new Color(0.10f, 0.105f, 0.11f, 1f));
                track.raycastTarget = false;
                // The track starts 92 units right of the label's left edge and 6 units below its
                // top, so it lines up with the text.
                UiFactory.SetAnchored(track.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(x + 92, y - 6), new Vector2(150, 6));
                fills[i] = UiFactory.CreatePanel(track.transform, "Fill", BarColor);
                fills[i].raycastTarget = false;
                values[i] = UiFactory.CreateText(panel.transform, "Value_" + i, string.Empty, 12, TextAnchor.MiddleRight, UiFactory.Ink);
                UiFactory.SetAnchored(values[i].rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(x + 244, y), new Vector2(40, 18));
            }
            status = UiFactory.CreateText(panel.transform, "Status", string.Empty, 12, TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(status.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(12, 6), new Vector2(-24, 18));
            wallet = UiFactory.CreateText(root, "Wallet", string.Empty, 13, TextAnchor.LowerLeft, UiFactory.Accent);
            UiFactory.SetAnchored(wallet.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 134), new Vector2(620, 20));
            weapon = UiFactory.CreateText(root, "Weapon", string.Empty, 16, TextAnchor.LowerRight, UiFactory.Ink);
            UiFactory.SetAnchored(weapon.rectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-24, 24), new Vector2(520, 46));
            var outline = weapon.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        public void Bind(PlayerNet player)
        {
            net = player;
            // Draws the newly bound player at once instead of waiting for the next state event.
            Refresh();
        }

        private void OnPlayerChanged(PlayerNet player)
        {
            // These events fire for any player; only the bound one redraws the HUD, and nothing is
            // drawn before Bind.
            if (player != null && player == net) Refresh();
        }

        private void OnAmmoState(AmmoStateMessage message)
        {
            ammo = message;
            // Each new message restarts the countdown from the full duration; a message without
            // Reloading ends it at once.
            reloadLeft = message.Reloading ? message.ReloadDuration : 0f;
            RefreshWeapon();
        }

        private void Update()
        {
            // Outside a reload Update does nothing, so the weapon text changes only when a message
            // arrives or while the countdown runs.
            if (reloadLeft <= 0f) return;
            reloadLeft = Mathf.Max(0f, reloadLeft - Time.deltaTime);
            RefreshWeapon();
        }

        private void Refresh()
        {
            // Before Bind there is nothing to read, so the bars keep whatever they last showed.
            if (net == null) return;
            // Fatigue and illness are bad when high, the rest when low.
            SetBar(0, net.Hp, net.Hp < 25f);
            SetBar(1, net.Food, net.Food < 20f);
            SetBar(2, net.Warmth, net.Warmth < 25f);
            SetBar(3, net.Morale, net.Morale < 20f);
            SetBar(4, net.Fatigue, net.Fatigue > 75f);
            SetBar(5, net.Illness, net.Illness > 60f);
            string line = $"Промок {net.Wet:0}%  ·  Подозрение {net.Suspicion:0}";
            if (net.TraumaMask != 0) line += "  ·  " + TraumaSystem.Describe(net.TraumaMask);
            status.text = line;
            status.color = net.TraumaMask != 0 ? UiFactory.Danger : UiFactory.Dim;
            wallet.text = $"Талоны: {net.Currency}   ·   Вес: {net.InvWeight:0.0} / {net.InvMaxWeight:0} кг";
            // The wallet line turns red only when the weight is strictly above the limit.
            wallet.color = net.InvWeight > net.InvMaxWeight ? UiFactory.Danger : UiFactory.Accent;
        }

        private void SetBar(int index, float value, bool bad)
        {
            // Values are clamped to 0–100 before drawing, so a health of 130 draws a full bar
            // labeled 100.
            float v = Mathf.Clamp(value, 0f, 100f);
            // The fill's right anchor is the value as a fraction of the track: 45 gives an anchor
            // max x of 0.45, covering 45% of the track.
            UiFactory.SetRect(fills[index].rectTransform, Vector2.zero, new Vector2(v / 100f, 1f), Vector2.zero, Vector2.zero);
            fills[index].color = bad ? UiFactory.Danger : BarColor;
            values[index].text = v.ToString("0");
        }

        private void RefreshWeapon()
        {
            if (!ammo.HasWeapon) { weapon.text = string.Empty; return; }
            string head = $"{ItemCatalog.DisplayName(ammo.WeaponId)}  ·  прочность {ammo.Durability:0}%";
            // A ranged weapon with nothing loaded turns red, except during a reload, when the
            // countdown is shown instead.
            bool empty = !ammo.Melee && ammo.Loaded == 0 && reloadLeft <= 0f;
            weapon.color = empty ? UiFactory.Danger : UiFactory.Ink;
            // Melee weapons show only the name and durability line.
            if (ammo.Melee) { weapon.text = head; return; }
            weapon.text = head + "\n" + (reloadLeft > 0f
                ? $"ПЕРЕЗАРЯДКА {reloadLeft:0.0} с"
                : $"{ammo.Loaded} / {ammo.Magazine}  ·  запас {ammo.Reserve} ({ItemCatalog.DisplayName(ammo.AmmoItemId)})");
        }
    }
}

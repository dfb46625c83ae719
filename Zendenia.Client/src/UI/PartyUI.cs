/*
 * Builds and drives the party overlay: a top-right roster panel, a centred invite dialog with a
 * countdown, and up to four floating name tags over nearby allies. Server messages come in through
 * Apply, which replaces the whole cached party state and then redraws the roster, leader buttons
 * and tags in that order, and through ShowInvite, which opens or clears the invite dialog. Update
 * counts the invite timer down, reads the leader hotkeys and moves the ally tags each frame.
 * Button clicks and hotkeys only send a party action through the local PlayerNet. The displayed
 * flags change only when a later Apply arrives.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Zendenia.Client.Player;
using Zendenia.Net.Adapters;
using Zendenia.Net.Messages;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// Отряд: постоянный HUD членов, приглашение accept / decline, переключение
    /// дружественного огня и общего дома.
    /// </summary>
    public sealed class PartyUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component, so a
        /// later instance is not nulled by an older one being destroyed.
        /// </summary>
        public static PartyUI Instance { get; private set; }

        /// <summary>Ожидает ли сейчас игрок ответа на приглашение в отряд.</summary>
        public static bool HasPendingInvite => Instance != null && Instance.inviteTimer > 0f;

        /// <summary>
        /// AddComponent runs Awake at once, so Instance is already set before Build fills in the UI
        /// fields.
        /// </summary>
        public static PartyUI Create(Transform parent)
        {
            Canvas canvas = UiFactory.CreateCanvas("PartyCanvas", 62);
            canvas.transform.SetParent(parent, false);

            PartyUI ui = canvas.gameObject.AddComponent<PartyUI>();
            ui.Build(canvas.transform);
            return ui;
        }

        /// <summary>
        /// World-space distance from the local player to a tag's anchor point. Allies farther than
        /// this get no tag.
        /// </summary>
        private const float MarkerRange = 64f;

        private bool inParty;
        private string partyId = string.Empty;
        private bool isLeader;
        private bool friendlyFire;
        private int leaderId;
        /// <summary>
        /// Starts as an empty array rather than null, so the roster, settings and tag loops are
        /// safe before the first Apply.
        /// </summary>
        private PartyMemberNet[] members = Array.Empty<PartyMemberNet>();

        private CanvasGroup hudGroup;
        private Text title;
        private Text partyLabel;
        private Text roster;
        private Text hint;
        private Button fireButton;
        private Text fireLabel;
        private Button houseButton;
        private Text houseLabel;

        private CanvasGroup inviteGroup;
        private Text inviteText;
        private string inviteHeader = string.Empty;
        /// <summary>
        /// Seconds left on the open invite, counted with unscaled time. A value of 0 or less means
        /// no invite is showing.
        /// </summary>
        private float inviteTimer;

        private float playerRefreshTimer;
        /// <summary>
        /// Snapshot of every PlayerNet in the scene, rescanned at most every 0.5 s by
        /// RefreshMarkers and searched by Find.
        /// </summary>
        private PlayerNet[] cachedPlayers = Array.Empty<PlayerNet>();
        /// <summary>
        /// Cache behind the Local property. It is re-resolved whenever it is null or no longer the
        /// local player.
        /// </summary>
        private PlayerNet local;
        /// <summary>
        /// A fixed pool of four tags, built once in BuildMarkers, so no more than four allies can
        /// be tagged at the same time.
        /// </summary>
        private readonly List<Text> markers = new List<Text>(4);

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ----------------------------------------------------------------- layout

        private void Build(Transform root)
        {
            Image hud = UiFactory.CreatePanel(root, "PartyHud", new Color(0.045f, 0.052f, 0.055f, 0.90f));
            UiFactory.SetAnchored(
                hud.rectTransform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-20f, -170f), new Vector2(336f, 196f));
            hudGroup = hud.gameObject.AddComponent<CanvasGroup>();

            title = UiFactory.CreateText(
                hud.transform, "Title", "ОТРЯД", 16, TextAnchor.MiddleLeft, UiFactory.Accent);
            UiFactory.SetAnchored(
                title.rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(14f, -10f), new Vector2(180f, 22f));

            partyLabel = UiFactory.CreateText(
                hud.transform, "PartyId", string.Empty, 11, TextAnchor.MiddleRight, UiFactory.Dim);
            UiFactory.SetAnchored(
                partyLabel.rectTransform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-14f, -10f), new Vector2(150f, 22f));

            roster = UiFactory.CreateText(
                hud.transform, "Roster", string.Empty, 12, TextAnchor.UpperLeft, UiFactory.Ink);
            UiFactory.SetAnchored(
                roster.rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                new Vector2(14f, -38f), new Vector2(-28f, 94f));

            hint = UiFactory.CreateText(
                hud.transform, "Hint", "/p — чат отряда", 10, TextAnchor.MiddleLeft, UiFactory.Dim);
            UiFactory.SetAnchored(
                hint.rectTransform,
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f),
                new Vector2(14f, 8f), new Vector2(-28f, 16f));

            // The initial "FF: OFF" label is overwritten by RefreshSettings on the first Apply.
            fireButton = CreateSmallButton(
                hud.transform, "Fire", "FF: OFF",
                new Vector2(14f, -136f), new Vector2(148f, 28f), ToggleFire);
            fireLabel = fireButton.GetComponentInChildren<Text>();

            houseButton = CreateSmallButton(
                hud.transform, "House", "ДОМ: ЗАКРЫТ",
                new Vector2(170f, -136f), new Vector2(152f, 28f), ToggleHouse);
            houseLabel = houseButton.GetComponentInChildren<Text>();

            BuildInvite(root);
            BuildMarkers(root);
        }

        /// <summary>
        /// Anchors the button to the parent's top-left corner, so position is an offset from that
        /// corner. The listener wraps the delegate in a lambda to adapt it to the UnityAction that
        /// onClick expects.
        /// </summary>
        private Button CreateSmallButton(
            Transform parent,
            string name,
            string label,
            Vector2 position,
            Vector2 size,
            System.Action action)
        {
            Image panel = UiFactory.CreatePanel(parent, name, UiFactory.Surface);
            UiFactory.SetAnchored(
                panel.rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                position, size);

            Button button = panel.gameObject.AddComponent<Button>();
            button.targetGraphic = panel;
            button.onClick.AddListener(() => action());

            Text text = UiFactory.CreateText(
                panel.transform, "Label", label, 10, TextAnchor.MiddleCenter, UiFactory.Ink);
            UiFactory.Stretch(text.rectTransform, 3f);
            return button;
        }

        private void BuildInvite(Transform root)
        {
            Image dialog = UiFactory.CreatePanel(
                root, "PartyInvite", new Color(0.055f, 0.062f, 0.062f, 0.98f));
            UiFactory.SetAnchored(
                dialog.rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 168f), new Vector2(560f, 126f));
            inviteGroup = dialog.gameObject.AddComponent<CanvasGroup>();

            Text header = UiFactory.CreateText(
                dialog.transform, "Title", "ПРИГЛАШЕНИЕ В ОТРЯД", 15, TextAnchor.MiddleCenter, UiFactory.Accent);
            UiFactory.SetAnchored(
                header.rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -10f), new Vector2(-24f, 22f));

            inviteText = UiFactory.CreateText(
                dialog.transform, "Text", string.Empty, 13, TextAnchor.MiddleCenter, UiFactory.Ink);
            UiFactory.SetAnchored(
                inviteText.rectTransform,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -38f), new Vector2(-24f, 34f));

            Button accept = UiFactory.CreateButton(
                dialog.transform, "Accept", "ПРИНЯТЬ",
                new Color(0.14f, 0.20f, 0.13f, 1f), UiFactory.Ink);
            UiFactory.SetAnchored(
                accept.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(-112f, 12f), new Vector2(208f, 34f));
            accept.GetComponentInChildren<Text>().fontSize = 12;
            accept.onClick.AddListener(AcceptInvite);

            Button decline = UiFactory.CreateButton(
                dialog.transform, "Decline", "ОТКЛОНИТЬ",
                new Color(0.20f, 0.10f, 0.09f, 1f), UiFactory.Ink);
            UiFactory.SetAnchored(
                decline.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(112f, 12f), new Vector2(208f, 34f));
            decline.GetComponentInChildren<Text>().fontSize = 12;
            decline.onClick.AddListener(DeclineInvite);

            // Starts fully hidden, and with raycasts off the invisible dialog cannot catch clicks
            // meant for the world or other windows.
            inviteGroup.alpha = 0f;
            inviteGroup.interactable = false;
            inviteGroup.blocksRaycasts = false;
        }

        private void BuildMarkers(Transform root)
        {
            // Tags are parented to the canvas root rather than the HUD panel, so hiding the HUD
            // group does not hide them. They start inactive until RefreshMarkers places them.
            for (int i = 0; i < 4; i++)
            {
                Text marker = UiFactory.CreateText(
                    root, "AllyMarker_" + i, string.Empty, 12,
                    TextAnchor.MiddleCenter, new Color(0.66f, 0.86f, 0.68f, 1f));
                marker.rectTransform.sizeDelta = new Vector2(220f, 20f);

                Outline outline = marker.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
                outline.effectDistance = new Vector2(1f, -1f);

                marker.gameObject.SetActive(false);
                markers.Add(marker);
            }
        }

        // ----------------------------------------------------------------- state

        /// <summary>Применяет полный снимок отряда с сервера.</summary>
        public void Apply(PartyStateMessage message)
        {
            // Each message is a full snapshot, so every field is overwritten. A null PartyId or
            // Members is stored as empty, so later code needs no null checks.
            inParty = message.InParty;
            friendlyFire = message.FriendlyFire;
            leaderId = message.LeaderId;
            partyId = message.PartyId ?? string.Empty;
            members = message.Members ?? Array.Empty<PartyMemberNet>();

            PlayerNet localPlayer = Local;
            // Leadership is worked out only here. If the local player has not spawned yet, it
            // stays false until the next Apply.
            isLeader = inParty && localPlayer != null && localPlayer.PlayerId == leaderId;

            if (hudGroup != null)
            {
                // The HUD is hidden through alpha and raycast blocking rather than by deactivating
                // it, so Update keeps running on this component.
                hudGroup.alpha = inParty ? 1f : 0f;
                hudGroup.interactable = inParty;
                hudGroup.blocksRaycasts = inParty;
            }

            if (title != null)
            {
                title.text = isLeader ? "ОТРЯД · ВЫ ЛИДЕР" : "ОТРЯД";
            }

            if (partyLabel != null)
            {
                partyLabel.text = inParty ? partyId : string.Empty;
            }

            // RefreshMarkers runs here too, so leaving a party hides the tags at once. After that,
            // Update returns early and stops refreshing them.
            RebuildRoster();
            RefreshSettings();
            RefreshMarkers();
        }

        /// <summary>Показывает приглашение в отряд.</summary>
        public void ShowInvite(PartyInviteMessage message)
        {
            // A clear request hides the dialog without relocking the cursor. Locking it is left to
            // whatever UI currently owns it.
            if (message.Clear)
            {
                HideInvite(false);
                return;
            }

            // Any expiry below one second is raised to one second. For example, ExpiresIn 0 gives
            // a 1 s dialog, and ExpiresIn 9.2 first shows "Осталось 10 с." because the seconds are
            // rounded up.
            inviteTimer = Mathf.Max(1f, message.ExpiresIn);
            inviteHeader = string.Format("#{0} {1} приглашает вас в отряд.", message.FromId, message.FromName);
            if (inviteText != null)
            {
                inviteText.text = inviteHeader + string.Format("\nОсталось {0} с.", Mathf.CeilToInt(inviteTimer));
            }

            inviteGroup.alpha = 1f;
            inviteGroup.interactable = true;
            inviteGroup.blocksRaycasts = true;
            // Frees the cursor so the accept and decline buttons can be clicked.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void HideInvite(bool restoreCursor)
        {
            if (inviteGroup == null) return;

            inviteGroup.alpha = 0f;
            inviteGroup.interactable = false;
            inviteGroup.blocksRaycasts = false;
            inviteTimer = 0f;

            // The cursor is relocked only when none of the windows checked by AnyWindowOpen
            // is open. Otherwise the cursor is left free for that window.
            if (restoreCursor && !AnyWindowOpen())
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// Update checks the same seven window flags again for the hotkeys, so a new window has to
        /// be added in both places.
        /// </summary>
        private static bool AnyWindowOpen()
        {
            return InventoryUI.IsOpen
                || ContainerWindowUI.IsOpen
                || StallWindowUI.IsOpen
                || TradeWindowUI.IsOpen
                || RadioPanelUI.IsOpen
                || FactionPanelUI.IsOpen
                || CraftingUI.IsOpen;
        }

        private void RebuildRoster()
        {
            if (roster == null) return;

            // Not being in a party and an empty member list both show the help text.
            if (!inParty || members.Length == 0)
            {
                roster.text = "Вы не в отряде.\n/party create — создать\n/party invite <id> — позвать";
                return;
            }

            // One line per member. For example, a leader with id 7, name "Alexander the Great", Hp
            // 84.6 and Food 40 gives "* #7 Alexander th…  HP 85  Еда 40  на улице", plus "  [дом]"
            // if their house is shared. "на улице" stands in for an empty Status.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(160);
            for (int i = 0; i < members.Length; i++)
            {
                PartyMemberNet member = members[i];
                if (sb.Length > 0) sb.Append('\n');

                string crown = member.IsLeader ? "* " : "  ";
                string house = member.HouseShared ? "  [дом]" : string.Empty;
                string status = string.IsNullOrEmpty(member.Status) ? "на улице" : member.Status;
                sb.Append(crown).Append('#').Append(member.PlayerId).Append(' ')
                  .Append(Shorten(member.Name, 13))
                  .Append("  HP ").Append(Mathf.RoundToInt(member.Hp))
                  .Append("  Еда ").Append(Mathf.RoundToInt(member.Food))
                  .Append("  ").Append(status).Append(house);
            }

            roster.text = sb.ToString();
        }

        private void RefreshSettings()
        {
            // Only the leader sees the two toggle buttons. Everyone else sees the state only
            // through the roster flags.
            bool leader = isLeader;
            if (fireButton != null) fireButton.gameObject.SetActive(leader);
            if (houseButton != null) houseButton.gameObject.SetActive(leader);

            if (fireLabel != null)
            {
                fireLabel.text = friendlyFire ? "FF: ВКЛ" : "FF: ВЫКЛ";
            }

            bool houseShared = false;
            PlayerNet localPlayer = Local;
            if (localPlayer != null)
            {
                // The house label follows the local player's own HouseShared flag. If the local
                // player is missing from Members it stays closed, and with duplicate entries the
                // last one wins.
                for (int i = 0; i < members.Length; i++)
                {
                    if (members[i].PlayerId == localPlayer.PlayerId)
                    {
                        houseShared = members[i].HouseShared;
                    }
                }
            }

            if (houseLabel != null)
            {
                houseLabel.text = houseShared ? "ДОМ: ОТКРЫТ" : "ДОМ: ЗАКРЫТ";
            }
        }

        private void ToggleFire()
        {
            // The argument is 0 for every action here. The label is not flipped locally and waits
            // for the next Apply.
            Local?.SendPartyAction(PartyAction.ToggleFriendlyFire, 0);
        }

        private void ToggleHouse()
        {
            Local?.SendPartyAction(PartyAction.ToggleHouseShare, 0);
        }

        private void AcceptInvite()
        {
            // If no local player exists, nothing is sent, but the dialog still closes and the
            // cursor is relocked unless another window is open.
            Local?.SendPartyAction(PartyAction.Accept, 0);
            HideInvite(true);
        }

        private void DeclineInvite()
        {
            Local?.SendPartyAction(PartyAction.Decline, 0);
            HideInvite(true);
        }

        private PlayerNet Local
        {
            get
            {
                // The isLocalPlayer check drops a cached object that has stopped being the local
                // player and falls back to a new lookup.
                if (local != null && local.isLocalPlayer)
                {
                    return local;
                }

                // Returns null until Mirror has a local player, and every caller guards against
                // that.
                local = NetworkClient.localPlayer != null
                    ? NetworkClient.localPlayer.GetComponent<PlayerNet>()
                    : null;
                return local;
            }
        }

        // ---------------------------------------------------------------- ticking

        private void Update()
        {
            // Unscaled time keeps the countdown running even when Time.timeScale is 0. This runs
            // before the party check, so invites count down while not in a party.
            if (inviteTimer > 0f)
            {
                inviteTimer -= Time.unscaledDeltaTime;
                if (inviteTimer <= 0f)
                {
                    // Expiry relocks the cursor like a decline, but no decline action is sent.
                    HideInvite(true);
                }
                else if (inviteText != null)
                {
                    inviteText.text = inviteHeader + string.Format("\nОсталось {0} с.", Mathf.CeilToInt(inviteTimer));
                }
            }

            if (!inParty)
            {
                return;
            }

            // Hotkeys for leader settings. The chat input eats keystrokes while open.
            bool texting = ChatUI.Instance != null && ChatUI.Instance.IsOpen;
            // H toggles friendly fire and J toggles house sharing. They only act for the leader,
            // and only while no chat or other window is open, so typed letters are not taken as
            // commands.
            if (isLeader && !texting
                && !InventoryUI.IsOpen
                && !ContainerWindowUI.IsOpen
                && !StallWindowUI.IsOpen
                && !TradeWindowUI.IsOpen
                && !RadioPanelUI.IsOpen
                && !FactionPanelUI.IsOpen
                && !CraftingUI.IsOpen)
            {
                Keyboard keyboard = Keyboard.current;
                if (keyboard != null)
                {
                    if (keyboard.hKey.wasPressedThisFrame)
                    {
                        ToggleFire();
                    }

                    if (keyboard.jKey.wasPressedThisFrame)
                    {
                        ToggleHouse();
                    }
                }
            }

            RefreshMarkers();
        }

        private void RefreshMarkers()
        {
            if (markers.Count == 0) return;

            // The player controller's camera is preferred, with Camera.main as a fallback. Tags
            // are hidden when there is no camera, no local player, or no party.
            Camera camera = PlayerController.Local != null
                ? PlayerController.Local.PlayerCamera
                : Camera.main;
            PlayerNet localPlayer = Local;

            if (!inParty || camera == null || localPlayer == null)
            {
                HideMarkers(0);
                return;
            }

            // The countdown only advances on calls made while in a party with a camera.
            // FindObjectsByType scans the whole scene, hence the half-second throttle.
            playerRefreshTimer -= Time.unscaledDeltaTime;
            if (playerRefreshTimer <= 0f)
            {
                playerRefreshTimer = 0.5f;
                cachedPlayers = UnityEngine.Object.FindObjectsByType<PlayerNet>(FindObjectsSortMode.None);
            }

            int shown = 0;
            // Members are tagged in list order until the four tags run out, so in larger parties
            // later members may get no tag even when close.
            for (int i = 0; i < members.Length && shown < markers.Count; i++)
            {
                PartyMemberNet member = members[i];
                // The local player never gets a tag. Members whose PlayerNet is not in the cached
                // scan, such as those out of network range, are skipped.
                if (member.PlayerId == localPlayer.PlayerId) continue;

                PlayerNet target = Find(member.PlayerId);
                if (target == null) continue;

                // The anchor sits 2.05 units above the target's origin. The distance shown is from
                // the local player to that point, so a target 30.6 units away prints "31 м".
                Vector3 worldPoint = target.transform.position + Vector3.up * 2.05f;
                float distance = Vector3.Distance(localPlayer.transform.position, worldPoint);
                if (distance > MarkerRange) continue;

                Vector3 screen = camera.WorldToScreenPoint(worldPoint);
                // A non-positive z means the point is behind the camera, where WorldToScreenPoint
                // would give a mirrored position.
                if (screen.z <= 0f) continue;

                Text marker = markers[shown++];
                marker.gameObject.SetActive(true);
                marker.text = string.Format(
                    "#{0} {1}  {2} HP  {3} м",
                    member.PlayerId, Shorten(member.Name, 12), Mathf.RoundToInt(member.Hp), Mathf.RoundToInt(distance));
                marker.rectTransform.position = screen;
            }

            // Deactivates the unused tags left over from the previous frame.
            HideMarkers(shown);
        }

        /// <summary>
        /// A linear search of the cached scan. The null check also skips players destroyed since
        /// the last scan.
        /// </summary>
        private PlayerNet Find(int playerId)
        {
            for (int i = 0; i < cachedPlayers.Length; i++)
            {
                PlayerNet candidate = cachedPlayers[i];
                if (candidate != null && candidate.PlayerId == playerId)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// With from = 0 every tag is hidden. With the used count, only the leftover tags are
        /// hidden.
        /// </summary>
        private void HideMarkers(int from)
        {
            for (int i = from; i < markers.Count; i++)
            {
                markers[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// A null or empty name becomes "—". Longer names keep max − 1 characters plus "…", so the
        /// result is never longer than max. For example, "Alexander the Great" with max 12 becomes
        /// "Alexander t…".
        /// </summary>
        private static string Shorten(string value, int max)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "—";
            }

            return value.Length <= max ? value : value.Substring(0, max - 1) + "…";
        }
    }
}

/*
 * Builds and runs the main menu screen: a layered city backdrop with falling ash, and a left
 * column with name and password fields and buttons for connecting, site registration, linking an
 * old profile, the intro, settings and quitting. Create makes the canvas and calls Build once.
 * Build registers the two text fields in the fields list, and Tab and SetFocus follow that order:
 * name at 0, password at 1. Update handles mouse clicks, Tab, Backspace and Enter each frame,
 * while typed characters arrive through the keyboard text-input event subscribed in OnEnable.
 * Connecting and the intro are handed out through delegates, and the owner reports back through
 * SetStatus, SetIdentity and ClearPassword.
 */
using System;
using System.Collections.Generic;
using Zendenia.Client.Bootstrap;
using Zendenia.Client.Intro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    public sealed class MainMenuUI : MonoBehaviour
    {
        private const string RegisterUrl = "https://game.example/register.html";
        private const string LinkUrl = "https://game.example/link.html";
        /// <summary>
        /// Text fields in creation order; focusedIndex indexes into this list, and -1 means no
        /// field receives typed characters or Backspace.
        /// </summary>
        private readonly List<SimpleTextField> fields = new List<SimpleTextField>();
        private int focusedIndex = -1;

        /// <summary>
        /// Raised by Connect with host and port as strings; the subscriber does the networking, and
        /// this class only shows a "connecting" status before raising it.
        /// </summary>
        public Action<string, string> ConnectRequested;
        public Action IntroRequested;
        private SimpleTextField nameField;
        private SimpleTextField passwordField;
        private Text statusText;
        private Text identityText;
        private SettingsPanel settings;

        public static MainMenuUI Create(Transform parent)
        {
            var canvas = UiFactory.CreateCanvas("MainMenuCanvas", 100);
            canvas.transform.SetParent(parent, false);
            // The component goes on the canvas object itself, which is why EnsureInteractive can
            // find the Canvas with GetComponent on its own object.
            var root = canvas.gameObject.AddComponent<MainMenuUI>();
            root.Build(canvas.transform);
            return root;
        }

        private void Build(Transform root)
        {
            // Фон — тот же дом-кулиса, что во вступлении. Глаз не прыгает между экранами.
            UiFactory.Stretch(UiFactory.CreatePanel(root, "Backdrop", UiFactory.Background).rectTransform, 0f);

            // Two copies of the city at different opacity and offsets: the far one is fainter
            // (0.55) and reaches further below the screen edge than the near one (0.85).
            var far = CreateCityLayer(root, "FarCity", IntroBackdrop.CreateCity(false), 0.55f);
            var near = CreateCityLayer(root, "NearCity", IntroBackdrop.CreateCity(true), 0.85f);
            far.rectTransform.offsetMin = new Vector2(-40f, -210f);
            far.rectTransform.offsetMax = new Vector2(40f, 40f);
            near.rectTransform.offsetMin = new Vector2(-60f, -120f);
            near.rectTransform.offsetMax = new Vector2(60f, 20f);

            var ash = UiFactory.CreateRect(root, "Ash");
            UiFactory.Stretch(ash, 0f);
            // The object stays inactive while the ash graphic is configured, so it is first
            // enabled with its count, colour and speeds already set.
            ash.gameObject.SetActive(false);
            var ashRain = ash.gameObject.AddComponent<AshRainGraphic>();
            ashRain.Count = 90;
            ashRain.color = new Color(0.78f, 0.74f, 0.68f, 0.22f);
            ashRain.SpeedMin = 0.015f;
            ashRain.SpeedMax = 0.05f;
            ash.gameObject.SetActive(true);

            // Тень под городом: текст левой колонки читается, силуэт остаётся виден.
            var shade = UiFactory.CreatePanel(root, "BottomShade", new Color(0f, 0f, 0f, 0.55f));
            shade.raycastTarget = false;
            // Dark strip anchored along the bottom edge, 220 units tall, with raycasts off so it
            // never swallows clicks.
            UiFactory.SetRect(shade.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 220f));

            var column = UiFactory.CreateRect(root, "Column");
            // The column is pinned to the left middle of the screen, 120 units in, 620 by 760;
            // every Place call below is relative to its top-left corner.
            UiFactory.SetAnchored(column, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(120f, 10f), new Vector2(620f, 760f));

            Place(UiFactory.CreateText(column, "Kicker", "КОМЕНДАНТСКИЙ ЧАС", 13, TextAnchor.MiddleLeft, UiFactory.Accent).rectTransform,
                0f, 20f, 620f, 20f);
            var title = UiFactory.CreateText(column, "Title", "Т А Л Ь В Е Н", 74, TextAnchor.MiddleLeft, UiFactory.Ink);
            title.fontStyle = FontStyle.Bold;
            Place(title.rectTransform, 0f, 26f, 620f, 90f);
            Place(UiFactory.CreateText(column, "Subtitle", "выживание между строк", 18, TextAnchor.MiddleLeft, UiFactory.Dim).rectTransform,
                2f, 118f, 620f, 26f);
            Place(UiFactory.CreateRule(column).rectTransform, 0f, 166f, 540f, 1f);

            Place(UiFactory.CreateText(column, "NameLabel", "ПОЗЫВНОЙ", 13, TextAnchor.MiddleLeft, UiFactory.Dim).rectTransform,
                0f, 184f, 300f, 18f);
            Place(UiFactory.CreateText(column, "PasswordLabel", "ПАРОЛЬ", 13, TextAnchor.MiddleLeft, UiFactory.Dim).rectTransform,
                320f, 184f, 300f, 18f);

            // The name starts with the saved profile name and is capped at 20 characters; the
            // password starts empty, is capped at 128 and is drawn masked.
            nameField = CreateField(column, "NameField", "ник с сайта", 0f, 206f, 300f, 46f, ClientProfile.Data.Name, 20);
            passwordField = CreateField(column, "PasswordField", "пароль", 320f, 206f, 300f, 46f, string.Empty, 128);
            passwordField.Masked = true;

            Place(UiFactory.CreateText(column, "ServerLabel", "СЕРВЕР: ОФИЦИАЛЬНЫЙ", 13, TextAnchor.MiddleLeft, UiFactory.Dim).rectTransform,
                0f, 268f, 540f, 18f);
            Place(UiFactory.CreateText(column, "ServerHint", "Вход по нику и паролю с сайта. Адрес сервера задан владельцем клиента.", 11, TextAnchor.MiddleLeft, UiFactory.Dim).rectTransform,
                0f, 290f, 580f, 16f);

            var connect = UiFactory.CreateMenuButton(column, "ПОДКЛЮЧИТЬСЯ", new Vector2(540f, 56f), true, 21);
            Place(connect.GetComponent<RectTransform>(), 0f, 348f, 540f, 56f);
            connect.onClick.AddListener(Connect);

            var register = UiFactory.CreateMenuButton(column, "РЕГИСТРАЦИЯ НА САЙТЕ", new Vector2(265f, 30f), false, 11);
            Place(register.GetComponent<RectTransform>(), 0f, 412f, 265f, 30f);
            register.onClick.AddListener(OpenRegistration);

            var accountLink = UiFactory.CreateMenuButton(column, "ПРИВЯЗАТЬ СТАРЫЙ ПРОФИЛЬ", new Vector2(265f, 30f), false, 11);
            Place(accountLink.GetComponent<RectTransform>(), 275f, 412f, 265f, 30f);
            accountLink.onClick.AddListener(OpenAccountLink);

            var intro = UiFactory.CreateMenuButton(column, "ПОСМОТРЕТЬ ВСТУПЛЕНИЕ", new Vector2(540f, 46f), true, 17);
            Place(intro.GetComponent<RectTransform>(), 0f, 452f, 540f, 46f);
            // Only raises IntroRequested; with no subscriber the click just logs.
            intro.onClick.AddListener(() => { Debug.Log("[Menu] Вступление: клик"); IntroRequested?.Invoke(); });

            Place(UiFactory.CreateRule(column).rectTransform, 0f, 514f, 540f, 1f);

            var settingsButton = UiFactory.CreateMenuButton(column, "НАСТРОЙКИ", new Vector2(540f, 46f), false, 19);
            Place(settingsButton.GetComponent<RectTransform>(), 0f, 534f, 540f, 46f);
            // Null-conditional because settings is created near the end of Build.
            settingsButton.onClick.AddListener(() => { Debug.Log("[Menu] Настройки: клик"); settings?.Open(); });

            var quit = UiFactory.CreateMenuButton(column, "ВЫХОД ИЗ ИГРЫ", new Vector2(540f, 46f), false, 19);
            Place(quit.GetComponent<RectTransform>(), 0f, 588f, 540f, 46f);
            quit.onClick.AddListener(() => { Debug.Log("[Menu] Выход: клик"); Quit(); });

            statusText = UiFactory.CreateText(column, "Status", string.Empty, 14, TextAnchor.MiddleLeft, UiFactory.Dim);
            Place(statusText.rectTransform, 0f, 648f, 540f, 40f);

            // A positive saved PlayerId is shown as a number; zero or less falls back to the
            // site-account label until SetIdentity is called.
            var idText = ClientProfile.Data.PlayerId > 0
                ? $"ПРОФИЛЬ: #{ClientProfile.Data.PlayerId}"
                : "ПРОФИЛЬ: аккаунт сайта";
            identityText = UiFactory.CreateText(column, "Identity", idText, 13, TextAnchor.MiddleLeft, UiFactory.Dim);
            Place(identityText.rectTransform, 0f, 690f, 560f, 20f);

            UiFactory.SetAnchored(UiFactory.CreateText(root, "Footer", "Этап 1 · без сервера подключение невозможно", 13, TextAnchor.LowerRight,
                new Color(0.45f, 0.43f, 0.4f)).rectTransform,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-40f, 28f), new Vector2(520f, 20f));

            // The callback given to the settings panel puts focus back on the name field.
            settings = SettingsPanel.Create(root, () => SetFocus(0));

            // Typing goes to the name field as soon as the menu appears.
            SetFocus(0);
        }

        /// <summary>
        /// Full-screen RawImage tinted white, so only its opacity changes; raycasts are off so the
        /// buttons above stay clickable.
        /// </summary>
        private static RawImage CreateCityLayer(Transform parent, string name, Texture2D texture, float alpha)
        {
            var rect = UiFactory.CreateRect(parent, name);
            var image = rect.gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.color = new Color(1f, 1f, 1f, alpha);
            image.raycastTarget = false;
            UiFactory.Stretch(rect, 0f);
            return image;
        }

        /// <summary>
        /// Anchor and pivot at top-left, with y measured downward: Place(rect, 0, 184, 300, 18)
        /// sets anchoredPosition (0, -184) and size 300 by 18.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            UiFactory.SetAnchored(rect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x, -y), new Vector2(width, height));
        }

        private SimpleTextField CreateField(Transform parent, string name, string placeholder, float x, float y, float width, float height, string initial, int maxLength)
        {
            // The field is created at the origin and then moved by Place to the requested spot.
            var field = new SimpleTextField(parent, name, placeholder, Vector2.zero, new Vector2(width, height), initial);
            field.MaxLength = maxLength;
            Place(field.Rect, x, y, width, height);
            // List order decides the focus index, so the name field must be created before the
            // password field.
            fields.Add(field);
            return field;
        }

        public void SetStatus(string message, Color color)
        {
            // Calls made before Build has created the status line are ignored.
            if (statusText == null)
                return;
            statusText.text = message;
            statusText.color = color;
        }

        /// <summary>
        /// A blank or whitespace-only name gives the fallback name; otherwise surrounding spaces
        /// are trimmed, so "  Ash " becomes "Ash".
        /// </summary>
        public string PlayerName => string.IsNullOrWhiteSpace(nameField.Value) ? "Выживший" : nameField.Value.Trim();

        public string PlayerPassword => passwordField == null ? string.Empty : passwordField.Value;

        public void ClearPassword()
        {
            if (passwordField != null)
                passwordField.Clear();
        }

        private static void OpenRegistration()
        {
            Debug.Log("[Menu] Регистрация: открываем сайт");
            Application.OpenURL(RegisterUrl);
        }

        private void OpenAccountLink()
        {
            // A blank token means there is nothing to link: the status line says so and no page is
            // opened.
            var token = ClientProfile.Data.Token;
            if (string.IsNullOrWhiteSpace(token))
            {
                SetStatus("Профиль уже привязан или ещё не создан. Войдите по нику и паролю.", UiFactory.Dim);
                return;
            }
            var copied = false;
            try
            {
                // Clipboard access can throw on some platforms; on failure the status text tells
                // the player to copy the code by hand, and the link page still opens.
                GUIUtility.systemCopyBuffer = token;
                copied = true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Menu] Буфер обмена недоступен: " + ex.Message);
            }
            SetStatus(copied ? "Код привязки скопирован. Вставьте его на сайте." : "Откройте сайт и вставьте код привязки из профиля.", UiFactory.Accent);
            Debug.Log("[Menu] Привязка старого профиля: открываем сайт");
            Application.OpenURL(LinkUrl);
        }

        public void ApplyNameToProfile()
        {
            // Writes the same value PlayerName returns, fallback included, and saves the profile
            // at once.
            var data = ClientProfile.Data;
            data.Name = PlayerName;
            ClientProfile.Save();
        }

        private void Connect()
        {
            // Enter and the connect button do nothing while the settings panel is open.
            if (settings != null && settings.IsOpen)
                return;
            var ip = string.IsNullOrWhiteSpace(GameSettings.LastIp) ? ClientProfile.DefaultServerIp : GameSettings.LastIp.Trim();
            var port = string.IsNullOrWhiteSpace(GameSettings.LastPort) ? "7777" : GameSettings.LastPort.Trim();
            // The official server entry is ensured before DefaultServerIp is read, so the request
            // goes to that address on port 7777.
            ClientProfile.EnsureOfficialServer();
            ip = ClientProfile.DefaultServerIp;
            port = "7777";
            Debug.Log("[Menu] Подключиться: " + ip + ":" + port);

            // An unparsable port, a port above 65535 or port 0 falls back to the defaults; a valid
            // one is normalised, so "07777" becomes "7777".
            if (!ushort.TryParse(port, out var portValue) || portValue == 0)
            {
                ip = ClientProfile.DefaultServerIp;
                port = "7777";
            }
            else
            {
                port = portValue.ToString();
            }

            SetStatus("Подключение...", UiFactory.Dim);
            ConnectRequested?.Invoke(ip, port);
        }

        private static void Quit()
        {
            Application.Quit();
        }

        /// <summary>
        /// Exactly one field, or none for an index out of range, gets focus; the others are
        /// unfocused.
        /// </summary>
        private void SetFocus(int index)
        {
            focusedIndex = index;
            for (var i = 0; i < fields.Count; i++)
                fields[i].SetFocus(i == index);
        }

        private void Update()
        {
            // Without a keyboard, mouse focus changes are skipped too.
            var keyboard = Keyboard.current;
            if (keyboard == null)
                return;

            // Клик по полю отдаёт ему ввод.
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            {
                var point = Mouse.current.position.ReadValue();
                // The first field containing the click point takes focus; a click outside every
                // field leaves focus as it was.
                for (var i = 0; i < fields.Count; i++)
                {
                    if (fields[i].ContainsScreenPoint(point))
                    {
                        SetFocus(i);
                        break;
                    }
                }
            }

            // Cycles through the fields: with two fields, -1 goes to 0, 0 to 1, and 1 back to 0.
            if (keyboard.tabKey.wasPressedThisFrame)
                SetFocus((focusedIndex + 1) % fields.Count);

            if (focusedIndex >= 0 && focusedIndex < fields.Count)
            {
                var field = fields[focusedIndex];
                // One delete on press, then while held one more every sixth frame, about ten per
                // second at 60 frames per second.
                if (keyboard.backspaceKey.wasPressedThisFrame || (keyboard.backspaceKey.isPressed && Time.frameCount % 6 == 0))
                    field.Backspace();
            }

            // Either Enter key connects, subject to the same settings-panel check inside Connect.
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                Connect();
        }

        private void OnEnable()
        {
            // Subscribing here and removing in OnDisable keeps a hidden menu from receiving typed
            // characters.
            if (Keyboard.current != null)
                Keyboard.current.onTextInput += OnTextInput;
        }

        private void OnDisable()
        {
            if (Keyboard.current != null)
                Keyboard.current.onTextInput -= OnTextInput;
        }

        /// <summary>
        /// Characters are dropped when no field has focus or the settings panel is open, so typing
        /// in settings does not leak into the name field.
        /// </summary>
        private void OnTextInput(char character)
        {
            if (focusedIndex < 0 || focusedIndex >= fields.Count)
                return;
            if (settings != null && settings.IsOpen)
                return;
            fields[focusedIndex].Insert(character);
        }

        /// <summary>
        /// Replaces the identity line set in Build once the real player number is known.
        /// </summary>
        public void SetIdentity(int playerId)
        {
            if (identityText != null)
                identityText.text = $"ПРОФИЛЬ: #{playerId}";
        }

        /// <summary>
        /// Reshows the menu for use: activates it, makes sure an event system exists, closes
        /// settings, re-enables canvas and raycaster, and clears focus so nothing takes keystrokes
        /// until a click or Tab.
        /// </summary>
        public void EnsureInteractive()
        {
            gameObject.SetActive(true);
            UiFactory.EnsureEventSystem();
            if (settings != null && settings.IsOpen)
                settings.Close();
            var canvas = GetComponent<Canvas>();
            if (canvas != null)
                canvas.enabled = true;
            var raycaster = GetComponent<GraphicRaycaster>();
            if (raycaster != null)
                raycaster.enabled = true;
            for (int i = 0; i < fields.Count; i++)
                fields[i].SetFocus(false);
            focusedIndex = -1;
        }
    }
}

/*
 * Plays a timed intro over a procedurally built UI canvas, with a looping synthesized hum and
 * optional per-paragraph voice clips. Start builds the canvas, starts the hum, loads the voice
 * clips and launches the Run coroutine. Each paragraph is typed out, voiced, then held. Update
 * drives a slow zoom and turns key or mouse presses into the shared skipRequested flag. Every
 * coroutine checks that flag. The sequence then fades out and raises Finished at most once. All
 * timing uses unscaled time, so the intro still advances when Time.timeScale is zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zendenia.Client.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Zendenia.Client.Intro
{
    /// <summary>
    /// Кинематографичный интро-ролик: чёрный кадр, город под дождём и пеплом,
    /// текст по абзацам с озвучкой. Фоновый гул собирается процедурно
    /// (<see cref="AudioClip.Create"/> + SetData), озвучка грузится из Resources.
    /// </summary>
    public sealed class IntroSequence : MonoBehaviour
    {
        /// <summary>
        /// The index of each paragraph also picks its voice clip in PrepareNarration, so the order
        /// and count here must match the Intro/line_NN resources.
        /// </summary>
        private static readonly string[] Paragraphs =
        {
            "Тальвен стоял на Ольве — Порт, трубы, мокрый камень.\nПока в бухту не вошли суда Концессии.",
            "Они не стреляли. Они развернули бумагу — договор.\nПричалы, краны, вода и каждый живой — под учёт.",
            "Теперь у каждого имя — строка в табеле Канцелярии.\nТалоны вместо денег. Комендантский час вместо ночи.",
            "Ты — тот, кто остался между строк.\nБез карточки, без пайка, без имени в списках.",
            "В Старых Доках швартуется Орден Сбежавших.\nСтаршина Кремень даёт кров и провод, но долг помнит.",
            "За КПП «Шлагбаумы» — вольные. Их рынок шумит из железа и шин.\nРжавый продаёт проход. По ночам ходят рейды Надзора.",
            "Найди пустой дом. Поставь свою дверь.\nПереживи комендантский час. Выбери сторону.\nДождь идёт долго. Списки — дольше.",
        };

        /// <summary>
        /// Raised once from Finish, after the closing fade, so subscribers must attach before the
        /// sequence ends.
        /// </summary>
        public System.Action Finished;

        private CanvasGroup group;
        private Text body;
        private Text hint;
        private Text title;
        private RawImage farLayer;
        private RawImage nearLayer;
        private AshRainGraphic rain;
        private AshRainGraphic ash;
        private AudioSource drone;
        private AudioSource narration;
        private AudioClip[] narrationLines;
        /// <summary>
        /// Set by Update or by the skip button. Run, Reveal and HoldNarration poll it every frame,
        /// while Fade ignores it.
        /// </summary>
        private bool skipRequested;
        /// <summary>
        /// Guards Finish against a second call and, once set, stops Update from collecting skip
        /// input.
        /// </summary>
        private bool finished;
        private float elapsed;

        public static IReadOnlyList<string> IntroParagraphs => Paragraphs;
        /// <summary>
        /// Paragraphs already contain internal line breaks, so in this joined string paragraph
        /// boundaries look the same as line breaks inside a paragraph.
        /// </summary>
        public static string IntroText => string.Join("\n", Paragraphs);

        private void Start()
        {
            Debug.Log("[Intro] Start: строим UI и запускаем последовательность.");
            // Without a listener in the scene, neither the hum nor the narration would be heard,
            // so one is added to this object.
            if (FindFirstObjectByType<AudioListener>() == null)
                gameObject.AddComponent<AudioListener>();

            BuildUi();
            Debug.Log("[Intro] UI готов, запускаем корутину.");
            StartDrone();
            PrepareNarration();
            StartCoroutine(Run());
        }

        private void Update()
        {
            // Counts from the first frame and never resets. It feeds both the zoom curve and the
            // 0.75 s input guard.
            elapsed += Time.unscaledDeltaTime;

            // Медленный наезд камеры: ближний слой города растёт быстрее дальнего.
            float t = Mathf.Clamp01(elapsed / 40f);
            // The zoom eases linearly over 40 s and then holds. For example, at 20 s t is 0.5, so
            // near is 1.06 and far is 1.03, which gives a parallax drift between layers.
            float near = Mathf.Lerp(1.02f, 1.1f, t);
            float far = Mathf.Lerp(1.01f, 1.05f, t);
            if (nearLayer != null)
                nearLayer.rectTransform.localScale = new Vector3(near, near, 1f);
            if (farLayer != null)
                farLayer.rectTransform.localScale = new Vector3(far, far, 1f);

            if (finished)
                return; // пропуск не нужен

            // Защита от случайного нажатия, сохранившегося с предыдущего экрана:
            // первые 0.75 с интро клавиши игнорирует.
            if (elapsed < 0.75f)
                return;

            if (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame)
                skipRequested = true;
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                skipRequested = true;
        }

        private void BuildUi()
        {
            // sortingOrder 200 — интро рисуется поверх остального интерфейса.
            Canvas canvas = UiFactory.CreateCanvas("IntroCanvas", 200);
            canvas.transform.SetParent(transform, false);
            group = canvas.gameObject.AddComponent<CanvasGroup>();
            // Starts invisible so that Run's opening fade brings the whole canvas in from black.
            group.alpha = 0f;

            // Чёрный под всем, чтобы фон не был прозрачным под слоями.
            UiFactory.Stretch(UiFactory.CreatePanel(canvas.transform, "Black", Color.black).rectTransform, 0f);

            // Небо и два слоя города для параллакса.
            UiFactory.Stretch(CreateImage(canvas.transform, "Sky", IntroBackdrop.CreateSky()).rectTransform, 0f);
            // Sibling order sets draw order: black, sky, far city, near city, rain, ash, vignette,
            // then text and button on top.
            farLayer = CreateImage(canvas.transform, "FarCity", IntroBackdrop.CreateCity(false));
            UiFactory.Stretch(farLayer.rectTransform, 0f);
            nearLayer = CreateImage(canvas.transform, "NearCity", IntroBackdrop.CreateCity(true));
            UiFactory.Stretch(nearLayer.rectTransform, 0f);

            // Живой дождь и пепел-снег — процедурная иллюзия движения.
            RectTransform rainRt = UiFactory.CreateRect(canvas.transform, "Rain");
            UiFactory.Stretch(rainRt, 0f);
            // The object is inactive while the graphic is added and configured, so Unity runs the
            // graphic's OnEnable only after SetActive(true), with Count, sizes and speeds already
            // set.
            rainRt.gameObject.SetActive(false);
            rain = rainRt.gameObject.AddComponent<AshRainGraphic>();
            rain.Rain = true;
            rain.Count = 180;
            rain.color = new Color(0.72f, 0.78f, 0.86f, 0.16f);
            rain.SizeMin = 0.9f;
            rain.SizeMax = 1.8f;
            rain.SpeedMin = 0.1f;
            rain.SpeedMax = 0.22f;
            rainRt.gameObject.SetActive(true);

            RectTransform ashRt = UiFactory.CreateRect(canvas.transform, "Ash");
            UiFactory.Stretch(ashRt, 0f);
            ashRt.gameObject.SetActive(false);
            ash = ashRt.gameObject.AddComponent<AshRainGraphic>();
            ash.Rain = false;
            ash.Count = 120;
            ash.color = new Color(0.78f, 0.74f, 0.68f, 0.3f);
            ash.SizeMin = 1.2f;
            ash.SizeMax = 3.4f;
            ash.SpeedMin = 0.02f;
            ash.SpeedMax = 0.07f;
            ashRt.gameObject.SetActive(true);

            // Затемнение, чтобы текст читался поверх живого фона.
            Image vignette = UiFactory.CreatePanel(canvas.transform, "Vignette", new Color(0f, 0f, 0f, 0.35f));
            UiFactory.Stretch(vignette.rectTransform, 0f);
            // The vignette covers the whole screen, so raycasts are turned off to keep it from
            // blocking clicks on the skip button.
            vignette.raycastTarget = false;

            title = UiFactory.CreateText(canvas.transform, "Title", "ТАЛЬВЕН   ·   КОМЕНДАНТСКИЙ ЧАС", 24, TextAnchor.UpperCenter,
                new Color(0.86f, 0.66f, 0.28f, 0.9f));
            UiFactory.SetAnchored(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -46f), new Vector2(1200f, 40f));

            // Body starts empty. Reveal fills it one paragraph at a time and replaces the previous
            // paragraph's text.
            body = UiFactory.CreateText(canvas.transform, "Body", string.Empty, 30, TextAnchor.MiddleCenter, new Color(0.92f, 0.9f, 0.85f, 1f));
            UiFactory.SetAnchored(body.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1200f, 260f));
            body.lineSpacing = 1.35f;

            hint = UiFactory.CreateText(canvas.transform, "Hint", "любая клавиша — пропустить", 15, TextAnchor.LowerCenter,
                new Color(0.6f, 0.58f, 0.54f, 0.8f));
            UiFactory.SetAnchored(hint.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 84f), new Vector2(600f, 24f));

            // Кнопка пропуска для мыши и касаний.
            Button skipButton = UiFactory.CreateButton(canvas.transform, "SkipButton", "Пропустить", new Color(0.14f, 0.14f, 0.15f, 0.85f), UiFactory.Dim);
            UiFactory.SetAnchored(skipButton.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-40f, 36f), new Vector2(190f, 42f));
            // A click here sets the same flag as the keyboard, but it is not held back by the 0.75
            // s input guard in Update.
            skipButton.onClick.AddListener(() => skipRequested = true);
        }

        /// <summary>
        /// Raycasts are off so the full-screen backdrop layers never capture pointer input.
        /// </summary>
        private static RawImage CreateImage(Transform parent, string name, Texture2D texture)
        {
            RectTransform rt = UiFactory.CreateRect(parent, name);
            RawImage image = rt.gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = false;
            return image;
        }
        private void StartDrone()
        {
            // ~8 секунд низкого гула с медленной модуляцией громкости.
            int length = 176400;
            float[] data = new float[length];
            for (int i = 0; i < length; i++)
            {
                // The sample rate is 22050 Hz, so 176400 samples last exactly 8 s.
                float seconds = i / 22050f;
                // The swell ranges from 0.1 to 1.0, which slowly raises and lowers the loudness of
                // the hum.
                float swell = 0.55f + 0.45f * Mathf.Sin(seconds * 0.55f);
                // The three partials sit at 55, 82.5 and 110 Hz, a 1 : 1.5 : 2 ratio. Their
                // weights add up to at most 0.82, and scaling by 0.1 keeps each sample under about
                // 0.082 before the source volume is applied.
                float wave =
                    Mathf.Sin(2f * Mathf.PI * 55f * seconds) * 0.5f +
                    Mathf.Sin(2f * Mathf.PI * 82.5f * seconds) * 0.22f +
                    Mathf.Sin(2f * Mathf.PI * 110f * seconds) * 0.10f;
                data[i] = wave * 0.1f * swell;
            }

            // Короткий затух по краям, чтобы зацикливание не щёлкало.
            int fade = 5512;
            for (int i = 0; i < fade; i++)
            {
                float f = i / (float)fade;
                data[i] *= f;
                data[length - 1 - i] *= f;
            }

            // The clip is created with one channel at 22050 Hz, matching the rate used to build
            // the data, and is not streamed.
            AudioClip clip = AudioClip.Create("zendenia_drone", length, 1, 22050, false);
            clip.SetData(data, 0);
            drone = gameObject.AddComponent<AudioSource>();
            drone.clip = clip;
            drone.loop = true;
            drone.volume = 0.3f;
            drone.spatialBlend = 0f;
            drone.Play();
        }
        private void PrepareNarration()
        {
            narration = gameObject.AddComponent<AudioSource>();
            narration.playOnAwake = false;
            narration.spatialBlend = 0f;
            narration.volume = 0.95f;

            narrationLines = new AudioClip[Paragraphs.Length];
            for (int i = 0; i < Paragraphs.Length; i++)
            {
                // The format gives a two-digit, one-based name: paragraph index 0 loads
                // Intro/line_01, and index 6 loads Intro/line_07. A missing resource leaves a null
                // slot, which PlayNarration skips.
                narrationLines[i] = Resources.Load<AudioClip>($"Intro/line_{i + 1:00}");
            }
        }

        private IEnumerator Run()
        {
            // The fade-in does not check skipRequested, so it always runs its full 0.9 s.
            yield return Fade(0f, 1f, 0.9f);

            for (int i = 0; i < Paragraphs.Length; i++)
            {
                if (skipRequested) break;
                PlayNarration(i);
                yield return Reveal(Paragraphs[i]);
                if (skipRequested) break;
                yield return HoldNarration(3.2f);
                if (skipRequested) break;
            }

            StopNarration();
            // The fade-out starts from the current alpha to avoid a jump, and it is shortened to
            // 0.15 s when the user skipped.
            yield return Fade(group.alpha, 0f, skipRequested ? 0.15f : 0.7f);
            Finish();
        }

        private void PlayNarration(int index)
        {
            // Out-of-range indices, a missing source and a null clip are all silent no-ops, so the
            // text still plays without voice files.
            if (narration == null || narrationLines == null || index < 0 || index >= narrationLines.Length)
                return;
            AudioClip clip = narrationLines[index];
            if (clip == null) return;
            // Stopping first cuts off any clip still playing before the next one is swapped in.
            narration.Stop();
            narration.clip = clip;
            narration.Play();
        }

        private IEnumerator HoldNarration(float seconds)
        {
            // Ждём оба: чтение + голос. Если голос короче чтения, ждём чтение;
            // если длиннее, ждём голос — обрезать посреди предложения нельзя.
            float timer = 0f;
            while (true)
            {
                if (skipRequested) yield break;
                timer += Time.unscaledDeltaTime;
                // When the source is null or not playing, the wait depends only on the timer. A
                // paragraph with no clip therefore holds for exactly the given seconds.
                bool speakerDone = narration == null || !narration.isPlaying;
                if (timer >= seconds && speakerDone) break;
                yield return null;
            }
        }

        private void StopNarration()
        {
            if (narration != null)
                narration.Stop();
        }

        private IEnumerator Reveal(string text)
        {
            body.text = string.Empty;
            float revealed = 0f;
            while (revealed < text.Length)
            {
                if (skipRequested) yield break;
                // Text appears at 30 characters per second. For example, after 0.5 s, revealed is
                // 15 and the first 15 characters show, so a 90-character paragraph takes about 3
                // s.
                revealed += Time.unscaledDeltaTime * 30f;
                int count = Mathf.Clamp(Mathf.FloorToInt(revealed), 0, text.Length);
                body.text = text.Substring(0, count);
                yield return null;
            }
            // This writes the full text once more, in case the last Substring frame ended before
            // the loop exited.
            body.text = text;
        }

        private IEnumerator Hold(float seconds)
        {
            float timer = 0f;
            while (timer < seconds)
            {
                if (skipRequested) yield break;
                timer += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        private IEnumerator Fade(float from, float to, float duration)
        {
            float timer = 0f;
            while (timer < duration)
            {
                timer += Time.unscaledDeltaTime;
                group.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(timer / duration));
                yield return null;
            }
            group.alpha = to;
        }

        private void Finish()
        {
            // Finish runs only from the end of Run, but the flag still keeps Finished from firing
            // twice.
            if (finished) return;
            finished = true;
            Finished?.Invoke();
        }

        public IntroSequence()
        {
        }
    }
}

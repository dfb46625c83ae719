/*
 * Builds the text of a cache note from fixed lists of templates, names, districts and wares.
 * Generate seeds a Pcg32 stream from the world seed, cache id and weather, then picks a template
 * and fills its placeholders. The district comes from the cache's map cell through DistrictFor, so
 * the same inputs always give the same note. A filled note that ContainsForbidden flags is
 * replaced by one fixed text. WithCoordinates appends the cache number and rounded position to a
 * note.
 */
using System;
using Zendenia.Core.Math;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Централизованный, проверяемый словарь нейтральных записок Ордена. Шаблоны живут
    /// в ядре, не в UI, и выбираются PCG32 от сида мира и тайника:
    /// так одинаковый сид даёт одинаковый текст.
    /// </summary>
    public static class NoteTemplateBank
    {
        private static readonly string[] Names = { "Старшина Кремень", "Ржавый", "Тихая Вера", "Кривой Гвоздь", "Сестра Полынь", "Мокрый Фонарщик", "Седой Проводник", "Копчёный", "Хромой Тимоха", "Птичница" };
        private static readonly string[] Districts = { "Старые Дворы", "Кирпичный край", "Промзона", "Нижние Склады", "Стеклянный пустырь", "Ржавое кольцо", "Заводской ряд", "Тихий переулок", "Сухая балка", "Северный шлагбаум" };
        /// <summary>
        /// Each list is read only through random.Range over its own length, so entries can be added
        /// or removed without other edits, though doing so changes the notes that existing seeds
        /// produce.
        /// </summary>
        private static readonly string[] Wares = { "бинты", "талоны", "консервы", "патроны", "детали", "химикали", "доски", "уголь" };

        /// <summary>
        /// The placeholders are {name}, {district}, {weather} and {ware}. A template may use any
        /// subset of them, and Replace simply skips the ones it lacks.
        /// </summary>
        private static readonly string[] Templates =
        {
            "Если ты это читаешь — я уже не вернусь. Тайник у {district}, ищи метку у сухого дерева. Внутри: {ware} и пара талонов. — {name}",
            "{name} писал: не бери больше, чем унесёшь. Тайник за {district} закопан на пол-локтя, сверху присыпан золой. Погода была {weather}.",
            "Слушай эфир на целой волне. Если поймаешь голос Ордена — не отвечай сразу. Наш схрон у {district}, рядом с бетонным блоком.",
            "Мы уходили под дождём. Всё лишнее оставили в тайнике у {district}: {ware}, немного еды, сухие спички. — {name}",
            "Ржавые приходили ночью. Я успел спрятать {ware} в тайник возле {district}. Не рассказывай про него первому встречному.",
            "Комендантский час съел трёх моих. Тайник у {district} — наша последняя заначка. Код простой: три камня у столба.",
            "Ищи яму под перевёрнутой телегой у {district}. Внутри {ware}. Забирай и уходи, пока патруль не вернулся.",
            "{name} оставил записку: «Если меня возьмут, тайник у {district} — общий». Не подведи.",
            "Ветер сдул метку. Тайник у {district}, отсчитай двадцать шагов от ржавого столба на север. Сверху лежит кусок шифера.",
            "Медикаменты закончились. В схроне у {district} лежат {ware}; часть я закопал глубже, чтобы не нашли «ржавые».",
            "Ночью слышал переговоры на волне бандитов. Они ищут наш тайник у {district}. Перепрячь, если сможешь.",
            "Тайник у {district} не трогай до темноты. Днём там ходит патруль, ночью — только ветер. — {name}",
            "Оставил {ware} в тайнике у {district}. Взамен прошу: помоги любому из Ордена, если встретишь.",
            "Если не вернусь с вылазки — забери мой схрон у {district}. Там хватит на неделю тихой жизни.",
            "Не верь тишине. За {district} есть воронка, под ней — тайник. Мы прятали там {ware} от Надзора.",
            "Старый радист сказал: «Держи запас в земле». Схрон у {district}, метка — разомкнутое кольцо на камне.",
            "Мы разделили припасы. Моя доля — в тайнике у {district}: {ware}. Остальное раздай тем, кто остался.",
            "Дождь смыл следы, но тайник у {district} цел. Копай у второго столба, там, где трава выше колена.",
            "Не бери с собой всё. Тайник у {district} — это путь назад, если город закроют. — {name}",
            "Видел, как бандиты пересчитывали патроны. Их логово пустое, а схрон у {district} — наш. Забирай тихо.",
            "Записка на обороте карты: {district}, двадцать шагов от воды, под камнем. Внутри {ware} и бинт.",
            "Кто найдёт — тому и доля. Тайник у {district}, сверху три кирпича. Только не жадничай.",
            "Патруль сменил маршрут. Теперь они ходят через {district}. Тайник лучше перепрятать завтра.",
            "Мой жгут остался в тайнике у {district}. Если ранен — не тяни, кровь не ждёт. — {name}",
            "Мы с {name} зарыли {ware} у {district}. Если один не вернётся, второй заберёт всё.",
            "Нашёл старую карту. На ней отмечен тайник у {district}, но метка стёрлась. Ищи у покосившегося забора.",
            "Не оставляй свет включённым. Я спрятал {ware} в тайнике у {district} и ушёл до рассвета.",
            "Слушай: канал 7 — Орден, канал 13 — «ржавые». Если услышишь чужое — не перебивай, запоминай.",
            "В тайнике у {district} лежит записка для тебя. Второй ярус, под досками. — {name}",
            "Холодный фронт идёт. Тайник у {district} завален снегом, но {ware} не промокли — я упаковал в тряпку.",
            "Мы уходим к лагерю. Схрон у {district} оставляем общим. Кто первый — тот и хранитель.",
            "Ржавый обещал талоны за голову Кремня. Не верь его радисту. Тайник у {district} — наш ответ.",
            "Если слышишь щелчок в эфире — значит, кто-то переключил канал. Держи свою частоту целой.",
            "Записка выцвела, но координаты помню: {district}, у сгоревшего фургона. Там {ware}. — {name}",
            "Не ходи за {district} один. Но если пойдёшь — тайник под мостом, в жестяной коробке.",
            "Я оставил тебе {ware}. Не благодари, просто выживи. Тайник у {district}.",
            "Медик Ордена перевязал меня бесплатно — я был «своим». В тайнике у {district} оставил для них {ware}.",
            "Люди говорят, Надзор ставит новые шлагбаумы. Тайник у {district} пока свободен, но времени мало.",
            "Пишу на стене, потому что бумаги нет. Схрон у {district} — под кучей битого кирпича. Внутри {ware}.",
            "Мой последний совет: не спорь с патрулём. А если попался — жгут и шина важнее талонов. — {name}",
            "Тайник у {district} помечен красной тряпкой. Сними её после того, как заберёшь {ware}.",
            "Мы слышали, как бандиты хвастались захватом КПП. Если это правда — обходи {district} стороной.",
            "Всё, что осталось от отряда, — этот схрон у {district}. {ware}, немного соли и карта. — {name}",
            "Не трать патроны на крыс. Береги их для «ржавых». Тайник у {district}, под старым корытом.",
            "В порту ночью выгружали что-то без света. Краны шли вхолостую, трюм открывали под брезентом. Не спрашивай, что внутри. Спрашивай, почему без накладной.",
            "Три дня жил в контейнере у Старых Доков. Кормили орденцы, не спросив имени. Ухожу к реке. Если не вернусь — мой схрон под ржавой лебёдкой, у третьего пирса.",
            "Кремень сказал: не бери чужого сверх нужды. Я взял лишнюю банку. Теперь сплю плохо. Отдай её любому из Ордена — долг спишется.",
            "За шлагбаумом считают по-своему: проход, пошлина, делянка. Ржавый берёт то, что плохо лежит, но слово держит. Лучше иметь его должником, чем врагом.",
            "Мой жгут остался в тайнике у Нижних Складов. Если ранен — не тяни: кровь не ждёт, и не всякая дверь спасёт."
        };

        /// <summary>
        /// Count and TemplatesCopy expose the templates; the copy is a new array, so changing it
        /// leaves the bank intact.
        /// </summary>
        public static int Count => Templates.Length;
        /// <summary>Дефенсивная копия шаблонов для проверочных инструментов и UI.</summary>
        public static string[] TemplatesCopy => (string[])Templates.Clone();
        public static string Generate(long worldSeed, int cacheId, Vec3 position, WeatherKind weather)
        {
            // The weather is part of the seed, so the same cache under different weather can get a
            // different note.
            Pcg32 random = Pcg32.ForFeature(worldSeed, cacheId, (byte)weather, 0x4E4F5445u);
            // Draws happen in a fixed order: template, then a fallback district only if
            // DistrictFor returns empty, then name, then ware, evaluated left to right in the
            // Replace chain. Name and ware are drawn even when the template lacks them. Reordering
            // or skipping a draw changes every later pick for the same seed.
            string template = Templates[random.Range(0, Templates.Length)];
            string district = string.IsNullOrEmpty(DistrictFor(position)) ? Districts[random.Range(0, Districts.Length)] : DistrictFor(position);
            string result = template
                .Replace("{name}", Names[random.Range(0, Names.Length)])
                .Replace("{district}", district)
                .Replace("{weather}", TimeWeatherService.NameOf(weather))
                .Replace("{ware}", Wares[random.Range(0, Wares.Length)]);
            // The check runs on the fully filled text, so forbidden roots coming from any list
            // entry are caught too; the fallback note has no placeholders.
            if (NeutralityFilter.ContainsForbidden(result)) return "Тайник отмечен на карте. Метка — разомкнутое кольцо. Береги себя. — Выживший";
            return result;
        }

        /// <summary>Нейтральные публичные «районы» на карте и бумаге, не имена фракций.</summary>
        public static string DistrictFor(Vec3 position)
        {
            // Positions are grouped into 128-unit cells on X and Z. Floor keeps negative
            // coordinates in their own cells, so X = -10 falls in cell -1 and X = 300 in cell 2.
            int cx = (int)System.Math.Floor(position.X / 128f);
            int cz = (int)System.Math.Floor(position.Z / 128f);
            unchecked
            {
                // Unchecked lets the multiplications and the XOR wrap on overflow instead of
                // throwing; every point in one cell gets the same district.
                int hash = cx * 73856093 ^ cz * 19349663;
                // Casting to uint before the modulo keeps the index between 0 and Districts.Length
                // - 1 even when the hash is negative.
                int index = (int)((uint)hash % (uint)Districts.Length);
                return Districts[index < 0 ? index + Districts.Length : index];
            }
        }

        /// <summary>
        /// The note is followed by a blank line and the X and Z coordinates rounded to whole units,
        /// so X 12.6 prints as 13; Y is not shown.
        /// </summary>
        public static string WithCoordinates(string text, int cacheId, Vec3 position)
            => $"{text}\n\nТайник #{cacheId}: X {position.X:0}   Z {position.Z:0}.";
    }
}

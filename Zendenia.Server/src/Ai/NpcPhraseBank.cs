/*
 * Produces a short Russian line an NPC says without waiting for an AI reply. Pick asks PoolFor for
 * a phrase array based on the role byte, faction and name. It indexes that array with a value
 * built from the NPC id, the quarter-hour of game time and the role, then fills the {weather},
 * {time} and {standing} placeholders, taking the time word from TimeWord. The index is computed
 * only from those three values, so an NPC keeps the same line within a quarter game hour.
 */
using System;
using Zendenia.Core.Math;
using Zendenia.Core.Services;

namespace Zendenia.Server.Ai
{
    /// <summary>Short situational replies before/instead of AI
    /// (per-role + time + weather + standing).</summary>
    public static class NpcPhraseBank
    {
        // Role byte for traders; existing role values are unchanged.
        public const byte TraderRole = 4;
        /// <summary>
        /// Sum of the lengths of all ten phrase arrays, GenericPhrases included; with the arrays
        /// below that is 12+12+12+5+5+12+12+5+5+6 = 86.
        /// </summary>
        public static int PhraseCount =>
            GuardPhrases.Length + MedicPhrases.Length + LeaderPhrases.Length +
            OrderLeaderPhrases.Length + BanditLeaderPhrases.Length + RaiderPhrases.Length + TraderPhrases.Length + ScavengerPhrases.Length + SupplierPhrases.Length + GenericPhrases.Length;

        /// <summary>
        /// Weather, curfew and standing only shape the text after the choice, and faction and
        /// npcName only select the pool. npcName defaults to null, which for traders falls through
        /// to TraderPhrases.
        /// </summary>
        public static string Pick(int npcId, byte role, FactionId faction, float gameHour, WeatherKind weather, bool curfew, string standing, string npcName = null)
        {
            string[] pool = PoolFor(role, faction, npcName);
            // Multiplying gameHour by 4 and truncating buckets time into quarter hours: 13.6 and
            // 13.74 both give 54, so the line only changes when the bucket moves. role * 131 keeps
            // different roles with the same id apart. The XOR of the three parts goes through
            // Pcg32.Mix64 before use.
            ulong h = Pcg32.Mix64((uint)npcId * 11400714819323198485UL ^ (ulong)(int)(gameHour * 4f) ^ (ulong)(role * 131));
            // The modulo maps the mixed value into the pool, 0..11 for a twelve-line pool. The
            // same h is reused below, so a fallback stays tied to the same inputs.
            string s = pool[(int)(h % (ulong)pool.Length)];
            // A null or empty entry is replaced by a GenericPhrases line chosen with the same h.
            if (string.IsNullOrEmpty(s))
                s = GenericPhrases[(int)(h % (ulong)GenericPhrases.Length)];
            // Replace leaves text without a placeholder unchanged, so phrases without braces come
            // out verbatim. A null, empty or whitespace standing becomes "нейтрал". The weather
            // name is lower-cased with the invariant culture.
            return s
                .Replace("{weather}", TimeWeatherService.NameOf(weather).ToLowerInvariant())
                .Replace("{time}", TimeWord(gameHour, curfew))
                .Replace("{standing}", string.IsNullOrWhiteSpace(standing) ? "нейтрал" : standing);
        }

        /// <summary>
        /// Roles 1, 2, 3 and TraderRole have their own pools; any other byte, including 0, gets
        /// GuardPhrases.
        /// </summary>
        private static string[] PoolFor(byte role, FactionId faction, string npcName)
        {
            if (role == 1) return MedicPhrases;
            // Leaders split by faction: Order and Bandits have their own short pools, and any
            // other faction uses LeaderPhrases.
            if (role == 2)
            {
                if (faction == FactionId.Order) return OrderLeaderPhrases;
                if (faction == FactionId.Bandits) return BanditLeaderPhrases;
                return LeaderPhrases;
            }
            if (role == 3) return RaiderPhrases;
            if (role == TraderRole)
            {
                // Trader sub-pools come from an ordinal, case-sensitive substring test on the
                // name. "Скупщик" is tested first, so a name containing both words gets
                // ScavengerPhrases; a null name or one with neither word gets TraderPhrases.
                if (npcName != null && npcName.IndexOf("Скупщик", StringComparison.Ordinal) >= 0) return ScavengerPhrases;
                if (npcName != null && npcName.IndexOf("Торговец", StringComparison.Ordinal) >= 0) return SupplierPhrases;
                return TraderPhrases;
            }
            return GuardPhrases;
        }

        /// <summary>
        /// Wraps any hour into 0..24 before banding, so a clock value past midnight or below zero
        /// still lands in a band.
        /// </summary>
        public static string TimeWord(float hour, bool curfew)
        {
            // C# % keeps the dividend's sign: 26.5 gives 2.5, while -3 stays -3, which the next
            // line turns into 21 (evening).
            float h = hour % 24f;
            if (h < 0f) h += 24f;
            // Bands: below 5 and from 22 on are night, 5 to 11 morning, 11 to 17 day, 17 to 22
            // evening; each upper bound is exclusive.
            if (h < 5f) return "ночью";
            if (h < 11f) return "утром";
            if (h < 17f) return "днём";
            // curfew changes only the evening word; in every other band it is ignored.
            if (h < 22f) return curfew ? "вечером, под комендантский час" : "вечером";
            return "ночью";
        }

        /// <summary>
        /// Default pool for any role PoolFor does not map elsewhere; its lines use {time},
        /// {weather} and {standing}.
        /// </summary>
        private static readonly string[] GuardPhrases = {
            "Стоять. В такое {time} по улицам лучше не шататься, {standing}.",
            "Погода — {weather}, а на посту всё равно стоять. Проходи, но не задерживайся.",
            "Ворота открыты, но учти: {time} здесь спрашивают строже.",
            "Слышал шаги за складами. Если ты не за ними — иди своей дорогой.",
            "Держи руки на виду. {weather} всех делает нервными.",
            "Наш пост держится на дисциплине, а не на разговорах. Что нужно?",
            "К костру не подходи без разрешения. Таков порядок.",
            "Карабин у меня не для красоты. Но если ты за припасами — говори.",
            "В {time} тени длинные, а люди короткие на расправу.",
            "Орден не бросает своих. Чужих — тоже не держит.",
            "Если увидишь патруль — не беги. Бегут только виноватые.",
            "За баррикадой наши. За твоей спиной — город. Выбирай, куда смотреть."
        };
        private static readonly string[] MedicPhrases = {
            "Раны промой чистой водой, а не из лужи. {weather} этому не помощник.",
            "{time} — плохое время для лихорадки. Держись ближе к огню.",
            "Перевязку менять каждые несколько часов. И не геройствуй.",
            "У меня осталось мало бинтов. Принеси ткани — найду, чем помочь.",
            "Сначала останови кровь, потом спорь. Так проще жить.",
            "Ты выглядишь хуже, чем говоришь. Присядь на минуту.",
            "Здесь лечат не за красивые слова. Своим — бесплатно.",
            "Кашель, жар, дрожь — всё это {weather} любит. Береги тепло.",
            "Не трогай рану грязными руками. Второй раз может не повезти.",
            "Сон и горячая еда лечат лучше любого снадобья.",
            "Я медик, а не волшебник. Но кое-что умею.",
            "В {time} лучше не выходить с открытой раной. Звери и люди одинаково чутки."
        };
        /// <summary>
        /// Used for role 2 when the faction is neither Order nor Bandits; one line uses {standing},
        /// which Pick fills with the caller's text or "нейтрал".
        /// </summary>
        private static readonly string[] LeaderPhrases = {
            "В Тальвене доверие зарабатывают делом, а не словами.",
            "{weather} загнала всех под крыши. Значит, время решать тихо.",
            "Сначала принеси пользу лагерю, потом проси поручение.",
            "Мои люди едят, когда есть припасы. Лишних ртов мы не держим.",
            "Говори коротко. {time} и так отнимает слишком много.",
            "Кто пришёл с пустыми руками — уходит с пустыми руками.",
            "Лагерь стоит на дисциплине. Без неё мы бы уже сгинули.",
            "Ты {standing}. Это лучше, чем большинство может сказать о себе.",
            "Надзор сжимает кольцо. Каждый лишний день — наша маленькая победа.",
            "Я помню и добро, и зло. Второе — дольше.",
            "Если готов работать — скажи. Если торговаться — иди к скупщику.",
            "Здесь не спрашивают, откуда ты пришёл. Здесь смотрят, что ты принёс."
        };
        /// <summary>
        /// No placeholders here, nor in BanditLeaderPhrases, ScavengerPhrases or SupplierPhrases,
        /// so these lines never vary with time, weather or standing.
        /// </summary>
        private static readonly string[] OrderLeaderPhrases = {
            "Слово — как швартов: держит, пока сам не порвёшь.",
            "Пустые руки в Доках не кормят. Принёс пользу — тогда и разговор.",
            "Ночью город тонет. Держись берега — то есть наших.",
            "Твоя дверь — твой берег. Поставь — и считайся человеком.",
            "Комендантка — не беда. Беда — оказаться вне табеля в одиночку."
        };
        private static readonly string[] BanditLeaderPhrases = {
            "За проход платят. Словом не отделаешься.",
            "У шлагбаума одно правило: пришёл пустой — уйдёшь быстрее.",
            "Добыча — как ржавчина: сама не придёт, но жрёт всё подряд.",
            "Чужая куртка не греет. Своя делянка — греет.",
            "Торгуйся, пока я добрый. А я добрый, пока светло."
        };
        private static readonly string[] RaiderPhrases = {
            "Чего уставился? {time} — не повод глазеть.",
            "В {weather} добыча сама идёт в руки. Иногда — с топором.",
            "Проходи мимо, пока я добрый. А я сегодня не очень.",
            "Логово не трактир. Стучишь — значит, уже наглеешь.",
            "Слыхал, у складов патруль сменился. Может, и соврали.",
            "Обрез всегда заряжен. Это единственная новость, которая важна.",
            "Ты {standing}. Для меня это пока ничего не значит.",
            "Делиться не люблю. Отбирать — тоже, если честно, надоело.",
            "В {time} крысы выходят первыми. Люди — за ними.",
            "Ищи, где плохо лежит. Только не у нас.",
            "Ржавый сказал сидеть тихо. Я сижу. Пока.",
            "Город большой, а припасов мало. Вот и вся арифметика."
        };
        private static readonly string[] TraderPhrases = {
            "Товар есть, талоны есть? Тогда и разговор сложится.",
            "{weather} бьёт по ценам сильнее, чем по крышам.",
            "В {time} беру только самое ходовое. Остальное оставь себе.",
            "Скупщик берёт лом, ткани, доски и детали. Остальное — не моя забота.",
            "Снаряжение дорогое, потому что живое — ещё дороже.",
            "Не торопись. Осмотри товар, потом считай талоны.",
            "У меня всё честно: цена на витрине, товар на прилавке.",
            "Если принесёшь медикаменты — договоримся быстрее.",
            "Куплю дешевле, продам дороже. Так устроен любой рынок.",
            "В {time} сделки короткие. Ночь не любит должников.",
            "Судя по твоему виду, тебе нужнее броня, чем нож.",
            "Дороги пусты, а товар всё равно доходит. Не спрашивай как."
        };
        private static readonly string[] ScavengerPhrases = {
            "Лом — ко мне, разговоры — в сторону.",
            "Курс сегодня живой: кто принёс, тот и в плюсе.",
            "Медянка, деталь, доска — всё на вес и всё в дело.",
            "Принёс товар — будет талон. Принёс пустые карманы — будет ветер.",
            "Не люблю должников и мокрую медь."
        };
        private static readonly string[] SupplierPhrases = {
            "Дверь — не роскошь. Дверь — это право на утро.",
            "Снаряжение дорогое, потому что жизнь в Тальвене — ещё дороже.",
            "Пополнение раз в несколько часов. Успей, пока не разобрали.",
            "Инструменты и медикаменты беру по сходной цене. Остальное — не моё дело.",
            "Считай талоны. Ночь не любит тех, кто в долг."
        };
        /// <summary>
        /// Fallback for empty entries. PoolFor never returns it directly, but it still counts
        /// towards PhraseCount.
        /// </summary>
        private static readonly string[] GenericPhrases = {
            "В Тальвене каждый сам за себя. Но иногда случается иначе.",
            "{weather} сегодня сильнее людей. Пережди.",
            "Не задерживайся на улице в {time}.",
            "Слышал, у реки снова тихо. Это ненадолго.",
            "Говорят, Канцелярия закрылась не просто так. Кто ж признается.",
            "Держись подальше от чужих разговоров. Целее будешь."
        };
    }
}

namespace Zendenia.Core.Combat
{
    // Роли рядовых бойцов фракции. У каждой роли своё место в отряде; лидер неуязвим.
    public static class FactionNpcRole
    {
        public const byte Guard = 0;   // стражник
        public const byte Medic = 1;   // медик
        public const byte Leader = 2;  // лидер — неуязвим
        public const byte Raider = 3;  // налётчик
        public const byte Melee = 4;   // боец ближнего боя

        /// <summary>
        /// Any unknown role byte is named as a guard.
        /// </summary>
        public static string Name(byte role)
        {
            switch (role)
            {
                case Medic: return "медик";
                case Leader: return "лидер";
                case Raider: return "налётчик";
                case Melee: return "боец ближнего боя";
            }
            return "стражник";
        }
    }
}

// Чистые правила боеспособности НИП фракций. Вынесены в Core, чтобы проверять их на голом
// .NET без Unity и без сетевого уровня.
namespace Zendenia.Core.Combat
{
    public static class FactionNpcRules
    {
        // Дистанция удара ближнего боя, метров.
        public const float MeleeRange = 1.5f;

        // Множитель скорости при погоне за игроком.
        public const float MeleeSpeedMultiplier = 1.55f;

        // Урон удара ближнего боя по игроку.
        public const int MeleeDamage = 16;

        // Штраф репутации за убийство союзного НИП.
        public const short AllyKillRepPenalty = -20;

        // Множитель дальности стрельбы стрелков.
        public const float RangedRangeMultiplier = 1.3f;

        // Предельная дальность стрельбы, метров.
        public const float MaxRangedRange = 26f;

        // Дистанция, на которой боец ближнего боя ещё преследует игрока, метров.
        public const float MeleeChaseRange = 35f;

        public static bool IsImmortal(byte role) => role == FactionNpcRole.Leader;
        public static bool IsMelee(byte role) => role == FactionNpcRole.Melee;
        /// <summary>
        /// Leader counts as ranged, while Medic is neither ranged nor melee.
        /// </summary>
        public static bool IsRanged(byte role)
        {
            switch (role)
            {
                case FactionNpcRole.Guard:
                case FactionNpcRole.Raider:
                case FactionNpcRole.Leader:
                    return true;
            }
            return false;
        }

        // Роль бойца по номеру слота: слот 0 — лидер, при order слот 1 — медик, каждый третий —
        // боец ближнего боя, остальные — стражники при order и налётчики без него.
        public static byte RoleForSlot(bool order, int slot)
        {
            // Checked first, so slot 0 is Leader even though 0 % 3 == 0. Example with order, slots
            // 0 to 6: Leader, Medic, Guard, Melee, Guard, Guard, Melee. Without order, slot 1 is
            // Raider.
            if (slot <= 0) return FactionNpcRole.Leader;
            if (order && slot == 1) return FactionNpcRole.Medic;
            if (slot % 3 == 0) return FactionNpcRole.Melee;
            return order ? FactionNpcRole.Guard : FactionNpcRole.Raider;
        }

        // Активна ли агрессия НИП против этого игрока: id совпадает и срок агрессии ещё не истёк.
        public static bool IsLocalAggro(int playerId, int aggroPlayerId, double nowSeconds, double aggroUntil)
            => playerId > 0 && playerId == aggroPlayerId && nowSeconds < aggroUntil;
    }
}

// Правила встреч отрядов фракций.
namespace Zendenia.Core.Combat
{
    public static class FactionExpedition
    {
        // Размер отряда — от одного до трёх бойцов, задаётся seed встречи.
        public const int MinSquad = 1;
        public const int MaxSquad = 3;
        public const float EngageRadius = 32f;     // метров
        public const float PatrolEngageRadius = 25f;// метров
        public const float NightFromHour = 23f;    // ночной патруль с 23:00 до 5:00
        public const float NightToHour = 5f;
        /// <summary>
        /// seed must not be int.MinValue, because Math.Abs throws OverflowException on it. Example:
        /// seed 7 gives 2, and seed -5 gives 3.
        /// </summary>
        public static int SquadSize(int seed)
        {
            int variant = System.Math.Abs(seed) % 3;
            return MinSquad + variant;
        }

        /// <summary>
        /// The range wraps past midnight, hence the OR: 23.5 and 4.9 are patrol hours, 5.0 is not.
        /// </summary>
        public static bool IsOversightPatrolHour(float hour) => hour >= NightFromHour || hour < NightToHour;

        // Бой идёт только между разными фракциями, если обе из числа 1 и 2.
        public static bool ShouldFight(byte factionA, byte factionB)
        {
            // Symmetric in its arguments, and a faction never fights itself.
            if (factionA != factionB && (factionA == 1 || factionA == 2) && (factionB == 1 || factionB == 2))
                return true;
            return false;
        }
    }
}

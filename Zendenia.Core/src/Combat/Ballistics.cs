/*
 * Decides on the server what a shot or a swing hits, and applies the result. CombatService.Attack
 * checks the held slot, the cooldown and the ammo, then hands off to FireRanged or SwingMelee.
 * Those cast rays through Ballistics.Cast against the wall grid, the player capsules and the NPC
 * capsules, recheck the line of sight with IsObstacleCloser, and apply damage: through the damage
 * service for players, or straight to the NPC's Hp. Cast keeps one shrinking best distance, so a
 * wall, player or NPC is reported only if it is the nearest thing along the ray. Cooldowns live in
 * a per-instance dictionary keyed by player and weapon, which ForgetPlayer trims, and each
 * accepted attack then applies weapon wear and bumps the inventory Version.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Inventory;
using Zendenia.Core.Math;
using Zendenia.Core.Physics;

namespace Zendenia.Core.Combat
{
    // Цель для обсчёта попадания: кто она, где стоит и её габариты. Сервер строит эти цели сам, по текущим
    // позициям из общего мира — клиентским координатам попадания не верим.
    public sealed class CombatTarget
    {
        /// <summary>
        /// Cast skips players with an id of 0 or below, so only positive ids can be hit.
        /// </summary>
        public int PlayerId;
        /// <summary>
        /// Bottom of the capsule; the capsule rises Height metres above this point.
        /// </summary>
        public Vec3 Feet;
        /// <summary>
        /// With these defaults the capsule axis runs from Feet.Y + 0.36 to Feet.Y + 1.46.
        /// </summary>
        public float Radius = 0.36f;
        public float Height = 1.82f;
        /// <summary>
        /// ApplyDamage casts this to PlayerRecord. Any other object, or null, lets a hit count for
        /// distance and DamageDealt while no damage is applied.
        /// </summary>
        public object Payload; // сама запись игрока, чтобы применить урон без повторного поиска
    }

    // Боевая НИП для обсчёта попадания. Живёт в Core — без Unity и без сетевого уровня, чтобы правила
    // урона против неё можно было проверять на голом .NET.
    public sealed class CombatNpcTarget
    {
        public int NpcId;
        public byte FactionId;
        public Vec3 Feet;
        /// <summary>
        /// Cast ignores NPCs with Hp of 0 or below, so a killed NPC no longer blocks later rays.
        /// </summary>
        public short Hp;
        /// <summary>
        /// Cast does not skip friendly NPCs: they still stop the ray, and ApplyNpcDamage turns the
        /// hit into BlockedByFriendlyFire.
        /// </summary>
        public bool Friendly;  // дружественным НИП не стреляют
        /// <summary>
        /// Cast does not skip immortal NPCs either: the ray stops on them and ApplyNpcDamage
        /// reports BlockedByImmortal.
        /// </summary>
        public bool Immortal;  // лидер Оверсмита недоступен
        public float Radius = 0.36f;
        public float Height = 1.82f;
    }

    /// <summary>
    /// Stateless geometry: rays against the wall grid and against vertical capsules, plus a
    /// repeatable pellet spread. Distances are measured along a unit direction.
    /// </summary>
    public static class Ballistics
    {
        // Линейный перебор целей; луч останавливается на первом препятствии.
        public static BallisticHit Cast(AabbGrid grid, Vec3 origin, Vec3 direction, float maxDistance,
            IReadOnlyList<CombatTarget> targets, int ignorePlayerId = 0, int ignoredTargetIndex = -1)
        {
            // Same search with no NPC list; the NPC loop is skipped when npcTargets is null.
            return Cast(grid, origin, direction, maxDistance, targets, null, ignorePlayerId, ignoredTargetIndex);
        }

        /// <summary>
        /// On a hit, Hit is true and IsNpc says whether TargetIndex or NpcIndex is valid. Obstacle
        /// is true when a wall is the nearest thing; otherwise Distance and Point mark the end of
        /// range. The index that IsNpc does not select may still hold an earlier candidate, so
        /// callers must check IsNpc first.
        /// </summary>
        public static BallisticHit Cast(AabbGrid grid, Vec3 origin, Vec3 direction, float maxDistance,
            IReadOnlyList<CombatTarget> targets, IReadOnlyList<CombatNpcTarget> npcTargets,
            int ignorePlayerId = 0, int ignoredTargetIndex = -1)
        {
            BallisticHit hit = default;
            Vec3 dir = direction.Normalized;
            // A zero direction or a range of zero or less returns the default result: no hit, no
            // obstacle, Distance 0.
            if (dir.LengthSquared < 1e-6f || maxDistance <= 0f) return hit;

            // best only shrinks, and each candidate must be strictly nearer than everything
            // accepted so far. This is how walls hide targets behind them and how one ray yields a
            // single nearest target.
            float best = maxDistance;
            hit.Distance = maxDistance;
            hit.Point = origin + dir * maxDistance;

            // Without a grid, no walls are tested and the ray runs to maxDistance.
            if (grid != null && grid.Raycast(origin, dir, maxDistance, out RaycastHit wall))
            {
                best = wall.Distance;
                hit.Obstacle = true;
                hit.Distance = wall.Distance;
                hit.Point = wall.Point;
            }

            // Игроки.
            if (targets != null)
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    // ignoredTargetIndex is a position in the list. It is separate from
                    // ignorePlayerId, which skips the shooter by id wherever it appears.
                    if (i == ignoredTargetIndex) continue;
                    CombatTarget target = targets[i];
                    // A PlayerId of 0 or below is skipped, so the default ignorePlayerId of 0
                    // never excludes a real player.
                    if (target == null || target.PlayerId == ignorePlayerId || target.PlayerId <= 0) continue;
                    // best is passed as the capsule's range limit, so RayCapsule itself rejects a
                    // capsule lying past the current nearest wall or target.
                    if (!RayCapsule(origin, dir, target.Feet, target.Radius, target.Height, best, out float d)) continue;
                    // An equal distance keeps the earlier entry: ties go to the lower index, and
                    // players win ties against NPCs because they are tested first.
                    if (d >= best) continue;
                    best = d;
                    hit.Hit = true;
                    // A target nearer than the wall clears the Obstacle flag set by the grid test.
                    hit.Obstacle = false;
                    hit.IsNpc = false;
                    hit.TargetIndex = i;
                    hit.Distance = d;
                    hit.Point = origin + dir * d;
                }
            }

            // НИП: один луч, одна ближайшая цель среди игроков и НИП.
            if (npcTargets != null)
            {
                for (int i = 0; i < npcTargets.Count; i++)
                {
                    CombatNpcTarget target = npcTargets[i];
                    // NPCs are tested against the best distance left by walls and players, so the
                    // nearest entity across both lists wins.
                    if (target == null || target.NpcId <= 0 || target.Hp <= 0) continue;
                    if (!RayCapsule(origin, dir, target.Feet, target.Radius, target.Height, best, out float d)) continue;
                    if (d >= best) continue;
                    best = d;
                    hit.Hit = true;
                    hit.Obstacle = false;
                    hit.IsNpc = true;
                    hit.NpcIndex = i;
                    hit.Distance = d;
                    hit.Point = origin + dir * d;
                }
            }
            return hit;
        }

        // Стоит ли между точкой выстрела и целью препятствие. Сообщает расстояния до стены и до цели.
        public static bool IsObstacleCloser(AabbGrid grid, Vec3 origin, Vec3 target, out float wallDistance, out float targetDistance)
        {
            // wallDistance stays float.MaxValue when no wall is hit or the test is skipped.
            wallDistance = float.MaxValue;
            targetDistance = Vec3.Distance(origin, target);
            // With no grid, or a target within one centimetre of the origin, nothing can lie in
            // between, so the result is false.
            if (grid == null || targetDistance <= 0.01f) return false;
            Vec3 dir = (target - origin) / targetDistance;
            // The ray is limited to the target distance, so walls behind the target are never
            // reported.
            if (!grid.Raycast(origin, dir, targetDistance, out RaycastHit hit)) return false;
            // Example: with the target at 5.00 m, a wall at 4.99 m falls inside the tolerance and
            // does not block, while a wall at 4.97 m does.
            wallDistance = hit.Distance;
            // Препятствие перекрывает цель, если оно ближе неё больше чем на два сантиметра.
            return hit.Distance < targetDistance - 0.02f;
        }

        // Луч против капсулы игрока: вертикальный цилиндр со скруглёнными полусферами сверху и снизу.
        public static bool RayCapsule(Vec3 origin, Vec3 direction, Vec3 feet, float radius, float height, float maxDistance, out float distance)
        {
            // A distance of 0 also serves as the "nothing accepted yet" marker that TryAccept
            // checks.
            distance = 0f;
            // A radius of zero or less falls back to 0.30 m.
            if (radius <= 0f) radius = 0.30f;
            // Height is raised so the axis segment is at least 0.10 m long. Radius 0.36 with
            // height 0.5 becomes height 0.82, giving bottom +0.36 and top +0.46 above the feet.
            if (height <= radius * 2f) height = radius * 2f + 0.10f;
            // Normalizing here makes the t values below metres along the ray.
            Vec3 d = direction.Normalized;
            if (d.LengthSquared < 1e-6f) return false;

            // Отрезок оси цилиндра: центры нижней и верхней полусферы.
            float bottom = feet.Y + radius;
            // With the defaults (radius 0.36, height 1.82) the straight part spans 0.36 m to 1.46
            // m above Feet.
            float top = feet.Y + height - radius;

            // Цилиндр по горизонтали.
            float ox = origin.X - feet.X;
            // The origin is taken relative to the axis in the XZ plane only. The side test is
            // therefore an infinite vertical cylinder, later clipped to bottom..top by TryAccept.
            float oz = origin.Z - feet.Z;
            // a, bh and c are the coefficients of a·t² + bh·t + c = 0, where the horizontal
            // distance to the axis equals the radius. A negative c means the origin already stands
            // inside the column.
            float a = d.X * d.X + d.Z * d.Z;
            float bh = 2f * (ox * d.X + oz * d.Z);
            float c = ox * ox + oz * oz - radius * radius;

            bool found = false;
            // A near zero means the ray is almost vertical, and the quadratic would divide by
            // almost nothing.
            if (a > 1e-7f)
            {
                // A negative discriminant means the ray passes beside the cylinder, so only the
                // end spheres can be hit.
                float disc = bh * bh - 4f * a * c;
                if (disc >= 0f)
                {
                    float sq = (float)System.Math.Sqrt(disc);
                    // Example: origin 2 m from the axis, level ray pointing at it, radius 0.36.
                    // Then a=1, bh=-4, c=3.8704 and disc=0.5184, giving roots of 1.64 and 2.36.
                    float t0 = (-bh - sq) / (2f * a);
                    float t1 = (-bh + sq) / (2f * a);
                    // t0 is the nearer root and is tried first. Otherwise t1 and the sphere tests
                    // are all tried and the nearest accepted distance is kept.
                    if (TryAccept(t0, origin, d, bottom, top, maxDistance, ref distance)) return true;
                    // t1 is still tried when t0 was rejected for being behind the origin, past
                    // range, or above or below the straight part. For example, t0 is negative when
                    // the origin is inside the cylinder.
                    found = TryAccept(t1, origin, d, bottom, top, maxDistance, ref distance);
                }
            }
            else if (c <= 0f)
            {
                // Луч идёт вертикально внутри колонки.
                float t = origin.Y;
                // Only an origin that is already between bottom and top counts, as a hit at
                // distance 0; otherwise the end spheres decide.
                if (t >= bottom && t <= top)
                {
                    distance = 0f;
                    return true;
                }
            }

            // Полусферы сверху и снизу.
            if (RaySphere(origin, d, new Vec3(feet.X, top, feet.Z), radius, maxDistance, out float s0) && (!found || s0 < distance)) { distance = s0; found = true; }
            if (RaySphere(origin, d, new Vec3(feet.X, bottom, feet.Z), radius, maxDistance, out float s1) && (!found || s1 < distance)) { distance = s1; found = true; }
            // When found is false, no test has written distance and it stays 0.
            return found;
        }

        /// <summary>
        /// Accepts a cylinder root only if it lies ahead of the origin, within range, and at a
        /// height between the two sphere centres. A root outside that band belongs to the end caps
        /// instead.
        /// </summary>
        private static bool TryAccept(float t, Vec3 origin, Vec3 dir, float bottom, float top, float maxDistance, ref float distance)
        {
            if (t < 0f || t > maxDistance) return false;
            float y = origin.Y + dir.Y * t;
            if (y < bottom || y > top) return false;
            // A distance of 0 or less means nothing has been accepted yet, so the first valid root
            // is taken; a root equal to the current distance is not.
            if (t < distance || distance <= 0f)
            {
                distance = t;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expects dir to be unit length, which is why the quadratic has no a term and b is half
        /// the usual linear coefficient.
        /// </summary>
        private static bool RaySphere(Vec3 origin, Vec3 dir, Vec3 center, float radius, float maxDistance, out float distance)
        {
            distance = 0f;
            Vec3 m = origin - center;
            float b = Vec3.Dot(m, dir);
            float c = Vec3.Dot(m, m) - radius * radius;
            float disc = b * b - c;
            if (disc < 0f) return false;
            float sq = (float)System.Math.Sqrt(disc);
            float t = -b - sq;
            // If the near root lies behind the origin, the origin is inside the sphere and the
            // exit point is used.
            if (t < 0f) t = -b + sq;
            // A sphere that lies wholly behind the origin or beyond maxDistance gives no hit.
            if (t < 0f || t > maxDistance) return false;
            distance = t;
            return true;
        }

        // Разброс дроби. Направление случайное, но воспроизводимое по seed: отчёт и расследование смогут
        // показать разлёт как был.
        public static Vec3 SpreadDirection(Vec3 direction, float spreadDegrees, int pelletIndex, int pelletCount, uint seed)
        {
            Vec3 dir = direction.Normalized;
            // With no spread, or a degenerate direction, the bare normalized direction is
            // returned, so every pellet flies the same line.
            if (dir.LengthSquared < 1e-6f || spreadDegrees <= 0f) return dir;

            // A reference axis nearly parallel to dir would make the cross product vanish, so
            // near-vertical shots use the X axis instead of Up.
            Vec3 right = System.Math.Abs(Vec3.Dot(dir, Vec3.Up)) > 0.95f ? new Vec3(1f, 0f, 0f) : Vec3.Up;
            // tangent and bitangent are unit vectors perpendicular to dir and to each other, and
            // they span the plane of the offset.
            Vec3 tangent = Normalize(Cross(dir, right));
            Vec3 bitangent = Normalize(Cross(tangent, dir));
            // Pellets are spaced evenly around the circle, and each turns up to 0.6 rad further:
            // pellet 2 of 8 sits at π/2 plus Hash01·0.6. A single pellet starts at angle 0.
            float angle = (pelletCount <= 1 ? 0f : (float)pelletIndex / pelletCount) * (float)(System.Math.PI * 2.0)
                        + Hash01(seed, pelletIndex) * 0.6f;
            // The offset is 35% to 100% of spreadDegrees, so 4 degrees gives 1.4 to 4. The radius
            // draws from seed + 17, a different hash input than the angle's.
            float radius = spreadDegrees * (0.35f + 0.65f * Hash01(seed + 17u, pelletIndex));
            Vec3 offset = tangent * ((float)System.Math.Cos(angle) * radius) + bitangent * ((float)System.Math.Sin(angle) * radius);
            // The offset is scaled by the fixed factor and added to dir, and the sum is
            // renormalized, so the result is a unit vector.
            return Normalize(dir + offset * 0.0174533f);
        }

        private static Vec3 Cross(Vec3 a, Vec3 b) => new Vec3(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);

        private static Vec3 Normalize(Vec3 value)
        {
            float length = value.Length;
            // A near-zero vector returns the X axis rather than dividing by almost nothing.
            return length > 1e-5f ? value / length : new Vec3(1f, 0f, 0f);
        }

        /// <summary>
        /// The same seed and index always give the same value, in the range 0 to 1 inclusive.
        /// </summary>
        private static float Hash01(uint seed, int index)
        {
            // unchecked lets the multiplications wrap around instead of throwing in a checked
            // build.
            unchecked
            {
                int h = (int)seed + index * unchecked((int)0x9E3779B9);
                h = (h ^ (int)((uint)h >> 16)) * unchecked((int)0x7FEB352D);
                h = (h ^ (int)((uint)h >> 15));
                // Only the low 24 bits are kept and divided by their maximum, so 0 maps to 0 and
                // 0xFFFFFF maps to exactly 1.
                return (uint)(h & 0xFFFFFF) / (float)0xFFFFFF;
            }
        }
    }

    // Итог одного выстрела: что было разыграно на сервере и какие отсылать обратно остальным.
    public sealed class AttackResult
    {
        /// <summary>
        /// Accepted becomes true only after the slot, cooldown and ammo checks pass; Error is then
        /// empty.
        /// </summary>
        public bool Accepted;
        public bool Melee;
        public bool Hit;
        /// <summary>
        /// For an NPC hit this holds the NpcId, the same value as NpcId.
        /// </summary>
        public int TargetId;
        /// <summary>
        /// Sums over pellets for ranged weapons. A player target without a PlayerRecord payload
        /// still adds the full weapon damage.
        /// </summary>
        public float DamageDealt;
        /// <summary>
        /// Set both for friendly NPCs and when the damage service refuses a player hit.
        /// </summary>
        public bool BlockedByFriendlyFire;
        public bool BlockedByImmortal;
        public bool BrokeWeapon;          // оружие исчерпало прочность и исчезло из рук
        public bool KilledTarget;
        public bool IsNpcTarget;
        public int NpcId;
        public bool KilledNpc;
        public byte TargetTrauma;                 // тип травмы от попадания; 0 — без травмы
        public string Error = string.Empty;
        public string WeaponId = string.Empty;
        public Vec3 Origin;
        /// <summary>
        /// Ends as the direction of the pellet whose ray stopped nearest, matching EndPoint.
        /// </summary>
        public Vec3 Direction;
        public Vec3 EndPoint;             // куда долетела пуля или кончился замах
        /// <summary>
        /// Stays 0 for melee; at least 1 for ranged weapons.
        /// </summary>
        public int PelletsFired;
    }

    /// <summary>
    /// Loaded and Reserve are filled before the full-magazine and no-ammo checks, so they are
    /// meaningful on those errors too.
    /// </summary>
    public sealed class ReloadResult
    {
        public bool Success;
        public int Loaded;
        public int Reserve;
        public string Error = string.Empty;
    }

    // Боевая логика сервера: авторитетное решение, попал ли выстрел, и сколько снято со здоровья.
    // Клиент никогда не сообщает «я попал в этого»: он присылает точку, направление и оружие, а сервер
    // заново собирает позиции из реального мира и решает расклад сам.
    public sealed class CombatService
    {
        /// <summary>
        /// Player damage goes through this service; NPC damage is applied here directly.
        /// </summary>
        private readonly Services.DamageService damage;
        /// <summary>
        /// Maps "playerId:weaponId" (built by Key) to the time of the last accepted attack. Entries
        /// stay until ForgetPlayer removes them.
        /// </summary>
        private readonly Dictionary<string, double> lastAttack = new Dictionary<string, double>(64, StringComparer.Ordinal);

        public CombatService(Services.DamageService damageService)
        {
            damage = damageService ?? throw new ArgumentNullException(nameof(damageService));
        }

        public int CooldownCount => lastAttack.Count;

        /// <summary>
        /// Seconds until the weapon may fire again: last + period − now, floored at 0. Example:
        /// last 10.0, cooldown 0.8, now 10.5 gives 0.3. A weapon missing from the catalog has a
        /// period of 0.
        /// </summary>
        public double CooldownRemaining(int playerId, string weaponId, double now)
        {
            if (playerId <= 0 || string.IsNullOrEmpty(weaponId)) return 0d;
            if (!lastAttack.TryGetValue(Key(playerId, weaponId), out double last)) return 0d;
            ItemDef def = ItemCatalog.Get(weaponId);
            double period = def != null ? def.CooldownSeconds : 0d;
            return System.Math.Max(0d, last + period - now);
        }

        // Серверный выстрел. slot — ячейка носимого, в которой должно лежать оружие; никаких чужих ссылок.
        // targets — текущие позиции игроков, собранные из реального состояния, а не из пакета клиента.
        public AttackResult Attack(Model.PlayerRecord attacker, int slot, Vec3 origin, Vec3 direction,
            IReadOnlyList<CombatTarget> targets, Physics.AabbGrid grid, double now,
            IReadOnlyList<CombatNpcTarget> npcTargets = null)
        {
            // Accepted starts false, so any early return below is a rejection with EndPoint at the
            // origin.
            var result = new AttackResult { Origin = origin, Direction = direction.Normalized, EndPoint = origin };
            if (attacker == null || attacker.Inventory == null) { result.Error = "Профиль не найден."; return result; }

            InventoryData inv = attacker.Inventory;
            if (slot < 0 || slot >= inv.Slots.Count) { result.Error = "Оружие не выбрано."; return result; }
            InventorySlot hand = inv.Slots[slot];
            if (hand.IsEmpty || !ItemCatalog.TryGet(hand.ItemId, out ItemDef def) || !def.IsWeapon)
            {
                result.Error = "В руках нет оружия.";
                return result;
            }
            result.WeaponId = def.Id;
            result.Melee = def.Weapon == WeaponKind.Melee;

            // The cooldown is per weapon id, so switching to another weapon is not delayed by the
            // last one.
            double remaining = CooldownRemaining(attacker.Id, def.Id, now);
            // Remainders up to a millisecond count as ready, absorbing rounding in the time
            // arithmetic.
            if (remaining > 0.001)
            {
                result.Error = string.Format("Оружие ещё не готово ({0:0.0} с).", remaining);
                return result;
            }

            // Огнестрел списывает патрон до выстрела: даже если пуля никого не задела, патроны потрачены.
            if (def.IsRanged)
            {
                // The magazine check runs before the cooldown is stamped, so an empty click does
                // not start the cooldown.
                int loaded = WeaponCatalog.LoadedOf(hand, def);
                if (loaded <= 0) { result.Error = "Магазин пуст. Нажмите R для перезарядки."; return result; }
                hand.Loaded = loaded - 1;
            }

            // Stamped before damage is resolved, so hits and misses both start the cooldown.
            lastAttack[Key(attacker.Id, def.Id)] = now;
            result.Accepted = true;

            // The trauma seed comes from the attack time in microseconds and the attacker id, and
            // is passed through to the damage service.
            ulong traumaSeed = Pcg32.Mix64((ulong)(now * 1e6) ^ (ulong)attacker.Id ^ 0x7A11UL);
            if (def.IsRanged) FireRanged(attacker, def, result, origin, direction, targets, npcTargets, grid, traumaSeed);
            else SwingMelee(attacker, def, result, origin, direction, targets, npcTargets, grid, traumaSeed);

            // Wear runs for every accepted attack, hit or miss. A weapon that breaks is removed
            // after its ammo was already taken.
            result.BrokeWeapon = Wear(inv, slot, def, hand);
            // Version is bumped because ammo or durability in the inventory may have changed.
            inv.Version++;
            return result;
        }

        /// <summary>
        /// Moves ammo from the inventory into the held weapon's magazine, limited both by what is
        /// missing and by what the inventory holds.
        /// </summary>
        public ReloadResult Reload(Model.PlayerRecord attacker, int slot)
        {
            var result = new ReloadResult();
            if (attacker == null || attacker.Inventory == null) { result.Error = "Профиль не найден."; return result; }
            InventoryData inv = attacker.Inventory;
            if (slot < 0 || slot >= inv.Slots.Count) { result.Error = "Оружие не выбрано."; return result; }
            InventorySlot hand = inv.Slots[slot];
            if (hand.IsEmpty || !ItemCatalog.TryGet(hand.ItemId, out ItemDef def) || !def.IsRanged)
            {
                result.Error = "Это оружие не требует перезарядки.";
                return result;
            }
            int loaded = WeaponCatalog.LoadedOf(hand, def);
            // Example: magazine 8, loaded 3, reserve 20. Missing is 5 and take is 5, so loaded
            // ends at 8 and reserve at 15.
            int missing = def.MagazineSize - loaded;
            result.Loaded = loaded;
            result.Reserve = WeaponCatalog.ReserveOf(inv, def);
            if (missing <= 0) { result.Error = "Магазин уже полон."; return result; }
            if (result.Reserve <= 0)
            {
                result.Error = "Нет патронов: " + WeaponCatalog.AmmoLabel(def.AmmoItemId) + ".";
                return result;
            }
            int take = System.Math.Min(missing, result.Reserve);
            if (!inv.TryRemove(def.AmmoItemId, take, out int removed) || removed <= 0)
            {
                result.Error = "Не удалось достать патроны.";
                return result;
            }
            // The magazine grows by removed, the amount actually taken, not by take.
            hand.Loaded = loaded + removed;
            result.Success = true;
            result.Loaded = hand.Loaded;
            // Reserve is counted again after the removal rather than reduced by subtraction.
            result.Reserve = WeaponCatalog.ReserveOf(inv, def);
            inv.Version++;
            return result;
        }

        // Снять с памяти задержки покинувшего сервер: иначе словарь рос бы от каждого ушедшего.
        public void ForgetPlayer(int playerId)
        {
            if (playerId <= 0) return;
            // The colon in the prefix keeps player 12 from matching the keys of player 120.
            string prefix = playerId + ":";
            // Keys are collected first because removing entries while enumerating a Dictionary
            // throws.
            List<string> stale = null;
            foreach (var entry in lastAttack)
            {
                if (!entry.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                (stale ?? (stale = new List<string>(2))).Add(entry.Key);
            }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++) lastAttack.Remove(stale[i]);
        }

        private void FireRanged(Model.PlayerRecord attacker, ItemDef def, AttackResult result,
            Vec3 origin, Vec3 direction, IReadOnlyList<CombatTarget> targets,
            IReadOnlyList<CombatNpcTarget> npcTargets, Physics.AabbGrid grid, ulong traumaSeed)
        {
            // Pellet counts below 1 are raised to 1, so every ranged shot casts at least one ray.
            int pellets = System.Math.Max(1, def.Pellets);
            result.PelletsFired = pellets;
            // EndPoint and Direction report the pellet whose ray stopped nearest.
            float nearest = float.MaxValue;
            // Семя разброса: игрок и точка выстрела. Детерминированное, чтобы отчёт и воспроизведение
            // показали то же рассеивание, какое было.
            uint seed = (uint)(attacker.Id * 2654435761L) ^ (uint)(int)(result.Origin.X * 100f);
            for (int i = 0; i < pellets; i++)
            {
                Vec3 dir = Ballistics.SpreadDirection(direction, def.SpreadDegrees, i, pellets, seed);
                // The attacker's id is passed as ignorePlayerId, so a pellet cannot hit its own
                // shooter.
                BallisticHit hit = Ballistics.Cast(grid, origin, dir, def.RangeMeters, targets, npcTargets, attacker.Id);
                if (hit.Distance < nearest)
                {
                    nearest = hit.Distance;
                    result.EndPoint = hit.Point;
                    result.Direction = dir;
                }
                // Missed pellets still shape EndPoint above but deal no damage.
                if (!hit.Hit) continue;
                // Попадание за препятствием не засчитывается.
                if (Ballistics.IsObstacleCloser(grid, origin, hit.Point, out float wall, out float dist)) continue;
                // Several pellets can hit different targets. The result keeps the last hit's
                // TargetId and NpcId, while the damage adds up.
                if (hit.IsNpc)
                {
                    CombatNpcTarget npc = npcTargets[hit.NpcIndex];
                    result.Hit = true;
                    result.IsNpcTarget = true;
                    result.NpcId = npc.NpcId;
                    result.TargetId = npc.NpcId;
                    // Only the HP actually removed counts, so damage beyond the NPC's remaining Hp
                    // is not added.
                    float gotten = ApplyNpcDamage(npc, def.Damage, result);
                    result.DamageDealt += gotten;
                    continue;
                }
                CombatTarget target = targets[hit.TargetIndex];
                result.Hit = true;
                result.TargetId = target.PlayerId;
                // A refused player hit adds nothing; an accepted one adds the weapon's full damage
                // whatever HP the target had.
                if (ApplyDamage(attacker, target, def.Damage, result, traumaSeed)) result.DamageDealt += def.Damage;
            }
        }

        private void SwingMelee(Model.PlayerRecord attacker, ItemDef def, AttackResult result,
            Vec3 origin, Vec3 direction, IReadOnlyList<CombatTarget> targets,
            IReadOnlyList<CombatNpcTarget> npcTargets, Physics.AabbGrid grid, ulong traumaSeed)
        {
            // One ray at weapon range with no spread; EndPoint is set even on a miss.
            BallisticHit hit = Ballistics.Cast(grid, origin, direction.Normalized, def.RangeMeters, targets, npcTargets, attacker.Id);
            result.EndPoint = hit.Point;
            result.PelletsFired = 0;
            if (!hit.Hit) return;
            // Та же защита, что в огнестреле: сквозь препятствие удар не проходит.
            if (Ballistics.IsObstacleCloser(grid, origin, hit.Point, out float wall, out float dist)) return;
            if (hit.IsNpc)
            {
                CombatNpcTarget npc = npcTargets[hit.NpcIndex];
                result.Hit = true;
                result.IsNpcTarget = true;
                result.NpcId = npc.NpcId;
                result.TargetId = npc.NpcId;
                // Assigned rather than summed, because melee resolves a single target.
                result.DamageDealt = ApplyNpcDamage(npc, def.Damage, result);
                return;
            }
            CombatTarget target = targets[hit.TargetIndex];
            result.Hit = true;
            result.TargetId = target.PlayerId;
            if (ApplyDamage(attacker, target, def.Damage, result, traumaSeed)) result.DamageDealt = def.Damage;
        }

        // Урон по НИП: бессмертный и дружественный НИП урона не получают, здоровье не уходит ниже нуля.
        private static float ApplyNpcDamage(CombatNpcTarget npc, float amount, AttackResult result)
        {
            if (npc == null) return 0f;
            // Immortal is checked before Friendly, so an immortal friendly NPC reports only
            // BlockedByImmortal.
            if (npc.Immortal) { result.BlockedByImmortal = true; return 0f; }
            if (npc.Friendly) { result.BlockedByFriendlyFire = true; return 0f; }
            if (amount <= 0f) return 0f;
            // Example: Hp 30 and amount 12.6 round to 13, so dealt is 17 and gotten is 13. Hp 5
            // and amount 20 clamp dealt to 0, with gotten 5 and KilledNpc set. Math.Round rounds
            // halves to even, so 12.5 removes 12.
            int dealt = npc.Hp - (int)System.Math.Round(amount);
            if (dealt < 0) dealt = 0;
            float gotten = npc.Hp - dealt;
            // Hp is written back to the shared target object, so later pellets of the same shot
            // see the reduced value.
            npc.Hp = (short)dealt;
            if (dealt <= 0) result.KilledNpc = true;
            return gotten;
        }

        private bool ApplyDamage(Model.PlayerRecord attacker, CombatTarget target, float amount, AttackResult result, ulong traumaSeed)
        {
            if (target == null) return false;
            var record = target.Payload as Model.PlayerRecord;
            if (record == null) return true; // цель без записи: только дистанция, без последствий

            // Урон наносит сервис урона; он же сообщает тип травмы.
            if (!damage.TryDamage(record, attacker.Id, amount, out string message, traumaSeed,
                    true, out byte trauma))
            {
                result.BlockedByFriendlyFire = true;
                return false;
            }
            // A zero trauma does not clear a trauma set by an earlier pellet.
            if (trauma != 0) result.TargetTrauma = trauma;
            // Body is created if missing, so the Hp read below has an object to read from.
            if (record.Body == null) record.Body = new Model.BodyState();
            // KilledTarget is set whenever the target's Hp is at or below 0 after the hit,
            // including a target that was already at 0.
            if (record.Body.Hp <= 0f) result.KilledTarget = true;
            return true;
        }

        // Прочность носимого оружия: каждая атака её снижает, сломанное оружие убирается из слота.
        private static bool Wear(InventoryData inventory, int slot, ItemDef def, InventorySlot weaponSlot)
        {
            // Weapons with no durability cost never wear.
            if (def.DurabilityCost <= 0f) return false;
            // A stored durability of 0 or below is read as a fresh 100. Example: cost 2.5 on a
            // fresh weapon stores 97.5, while at 2.0 the same cost breaks it and removes one item
            // from the slot.
            float durability = weaponSlot.Durability <= 0f ? 100f : weaponSlot.Durability;
            durability -= def.DurabilityCost;
            if (durability <= 0f)
            {
                // The result of the removal is ignored; BrokeWeapon is reported either way.
                inventory.TryRemoveAt(slot, 1, out _);
                return true;
            }
            weaponSlot.Durability = durability;
            return false;
        }

        /// <summary>
        /// Joins the player id and weapon id with a colon; ForgetPlayer depends on this format.
        /// </summary>
        private static string Key(int playerId, string weaponId) => playerId + ":" + weaponId;
    }
}

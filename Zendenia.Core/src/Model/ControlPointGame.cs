/*
 * Models faction-held control points: a serializable record per point, plus static rules that
 * place 3 to 5 points for a world seed, decide who may capture or defend, advance capture progress
 * tick by tick and grant owner bonuses inside a 40 m territory. Roll builds the records from the
 * spawn, start region, fence and road generators. ApplyCapture then changes a record's owner and
 * progress fields in place from the player counts it is given. The bonus methods pay out only
 * while Order or Bandits own a point, never under Oversight or Neutral.
 */
using System;
using System.Collections.Generic;
using Zendenia.Core.Math;
using Zendenia.Core.Services;
using Zendenia.Core.World.Generation;

namespace Zendenia.Core.Model
{
    /// <summary>Контрольная точка: зона, захват фракцией и городской бонус.</summary>
    [Serializable]
    public sealed class ControlPointRecord
    {
        public int cpId;
        public string name = string.Empty;
        public Vec3 center;
        public float radius = ControlPointRules.CaptureRadius;
        public byte kind = 1; // 1 = контрольная точка
        public byte ownerFactionId = (byte)FactionId.Oversight;
        /// <summary>
        /// captureFactionId 0 means no capture is under way; captureProgress climbs toward
        /// CaptureSeconds and is reset to 0 on completion or when defenders appear, so it stays
        /// below 180 and fits in a byte.
        /// </summary>
        public byte captureFactionId;
        public byte captureProgress;
        public bool patrolRaidCaptured;
        public int sectorX;
        public int sectorZ;

        public ControlPointRecord Clone()
        {
            return new ControlPointRecord
            {
                cpId = cpId,
                name = name,
                center = center,
                radius = radius,
                kind = kind,
                ownerFactionId = ownerFactionId,
                captureFactionId = captureFactionId,
                captureProgress = captureProgress,
                patrolRaidCaptured = patrolRaidCaptured,
                sectorX = sectorX,
                sectorZ = sectorZ
            };
        }
    }

    /// <summary>Правила КПП: ролл точек мира, захват и бонусы владельца.</summary>
    public static class ControlPointRules
    {
        public const int MinPoints = 3;
        public const int MaxPoints = 5;
        public const float CaptureRadius = 8f;
        public const float CaptureSeconds = 180f;
        public const int MaxProgressPerSecond = 3;
        public const float TerritoryRadius = 40f;
        public const float SuspicionBonusPerSecond = -1f;
        public const int TradeDiscountPercent = 10;
        public const float HouseTaxMultiplier = 0.75f;
        public const int EstimatedRecordBytes = 72;

        /// <summary>
        /// 5 points at 72 bytes each gives 360, an estimate derived from the constants rather than
        /// a measured size.
        /// </summary>
        public static int EstimatedRamBytes => MaxPoints * EstimatedRecordBytes;

        /// <summary>
        /// Ролл мира: шлагбаум, двое ворот и дорожные точки вокруг спавна, всего 3–5.
        /// </summary>
        public static ControlPointRecord[] Roll(long worldSeed)
        {
            Vec3 spawn = CityGenerator.FindSpawn(worldSeed);
            // The mixed seed taken mod 3 gives 0–2, so count is 3, 4 or 5 for a given seed; the
            // clamp keeps it within MaxPoints if the constants change.
            int count = MinPoints + (int)(Pcg32.Mix64((ulong)(worldSeed ^ 12648430L)) % 3UL);
            if (count > MaxPoints) count = MaxPoints;

            var points = new List<ControlPointRecord>(MaxPoints);
            Vec3 checkpoint = StartRegion.CheckpointPoint(worldSeed);
            // The barrier checkpoint and the two gates always take ids 1–3, so road points are
            // added only when count is 4 or 5.
            points.Add(Create(1, checkpoint, "Шлагбаумы"));
            StartFenceGen.EnsureLayout(worldSeed);
            points.Add(Create(2, StartFenceGen.WestGateCenter(worldSeed), "Западные ворота"));
            points.Add(Create(3, StartFenceGen.EastGateCenter(worldSeed), "Восточные ворота"));

            Pcg32 rng = Pcg32.ForFeature(worldSeed, 192, 1, 89405369437780UL);
            // At most 96 tries, stopping once count points exist; each try aims at serial ×
            // 137.508° plus a random 0–360° offset, at 82–200 from spawn (serial 2 with offset 10
            // gives 285.016°), then snaps that spot to the nearest road centerline.
            for (int serial = 0; serial < 96 && points.Count < count; serial++)
            {
                float angle = (serial * 137.508f + rng.Range(0f, 360f)) * (float)(System.Math.PI / 180.0);
                float dist = 82.0f + rng.Range(0f, 118.0f);
                var desired = new Vec3(
                    spawn.X + (float)System.Math.Sin(angle) * dist,
                    0f,
                    spawn.Z + (float)System.Math.Cos(angle) * dist);
                RoadKind road;
                Vec3 candidate = RoadNetwork.NearestCenterline(worldSeed, desired.X, desired.Z, out road);
                // A snapped point within 0.1 of the origin, on water, or closer than 55 to any
                // placed point is dropped and uses up one try.
                if (candidate.LengthSquared < 0.01f
                    || StartRegion.IsWater(candidate.X, candidate.Z)
                    || TooClose(points, candidate))
                    continue;
                // Ids continue from the list length, so road points get 4 and 5.
                points.Add(Create(points.Count + 1, candidate));
            }
            for (int serial = 0; points.Count < 3 && serial < 8; serial++)
            {
                float angle = serial * 45.0f * (float)(System.Math.PI / 180.0);
                var desired = new Vec3(
                    spawn.X + (float)System.Math.Sin(angle) * 110f,
                    0f,
                    spawn.Z + (float)System.Math.Cos(angle) * 110f);
                RoadKind road;
                Vec3 candidate = RoadNetwork.NearestCenterline(worldSeed, desired.X, desired.Z, out road);
                if (!StartRegion.IsWater(candidate.X, candidate.Z) && !TooClose(points, candidate))
                    points.Add(Create(points.Count + 1, candidate));
            }
            if (points.Count == 0)
                points.Add(Create(1, checkpoint, "Шлагбаумы"));

            return points.ToArray();
        }

        /// <summary>
        /// Compares squared distances with 55² = 3025 to avoid square roots; points exactly 55
        /// apart count as far enough.
        /// </summary>
        private static bool TooClose(List<ControlPointRecord> points, Vec3 candidate)
        {
            for (int i = 0; i < points.Count; i++)
                if (Vec3.DistanceSquared(points[i].center, candidate) < 55f * 55f) return true;
            return false;
        }

        /// <summary>
        /// Every new point starts owned by Oversight with no capture under way, and its sector
        /// indices come from its center.
        /// </summary>
        private static ControlPointRecord Create(int id, Vec3 center, string name = "")
        {
            return new ControlPointRecord
            {
                cpId = id,
                name = name ?? string.Empty,
                center = center,
                radius = CaptureRadius,
                kind = 1,
                ownerFactionId = (byte)FactionId.Oversight,
                captureFactionId = 0,
                captureProgress = 0,
                sectorX = SectorOf(center.X),
                sectorZ = SectorOf(center.Z)
            };
        }

        /// <summary>
        /// Sectors are 128 wide and Floor rounds toward negative infinity, so 130 maps to 1, 127.9
        /// to 0 and −0.5 to −1 rather than 0.
        /// </summary>
        public static int SectorOf(float coordinate)
        {
            return (int)System.Math.Floor(coordinate / 128f);
        }

        /// <summary>
        /// A positive radiusOverride replaces the stored radius; a position on the edge counts as
        /// inside, and a null point is never in range.
        /// </summary>
        public static bool InZone(ControlPointRecord point, Vec3 position, float radiusOverride = 0f)
        {
            if (point == null) return false;
            float radius = radiusOverride > 0f ? radiusOverride : point.radius;
            return Vec3.DistanceSquared(point.center, position) <= radius * radius;
        }

        public static bool InTerritory(ControlPointRecord point, Vec3 position)
        {
            if (point == null) return false;
            return Vec3.DistanceSquared(point.center, position) <= TerritoryRadius * TerritoryRadius;
        }

        /// <summary>
        /// A player who cannot act never captures; an Oversight point is open to anyone whose
        /// current faction is not Neutral, a Neutral point to nobody, and a faction point only to
        /// players with at least 100 reputation toward FactionService.Opposite of the owner.
        /// </summary>
        public static bool CanCapture(PlayerRecord player, ControlPointRecord point)
        {
            if (player == null || point == null) return false;
            if (!DeathRules.CanAct(player)) return false;
            var owner = (FactionId)point.ownerFactionId;
            if (owner == FactionId.Oversight)
            {
                FactionId own = FactionService.CurrentFaction(player);
                return own != FactionId.Neutral;
            }
            if (owner == FactionId.Neutral) return false;
            FactionId attacker = FactionService.Opposite(owner);
            return attacker != FactionId.Neutral && FactionService.RepOf(player, attacker) >= 100;
        }

        /// <summary>
        /// Only Order or Bandits owners have defenders, and only among players FactionService
        /// counts as friendly to that owner.
        /// </summary>
        public static bool IsDefender(PlayerRecord player, ControlPointRecord point)
        {
            if (player == null || point == null) return false;
            var owner = (FactionId)point.ownerFactionId;
            return (owner == FactionId.Order || owner == FactionId.Bandits)
                && FactionService.IsFriendly(player, owner);
        }

        /// <summary>
        /// Тик захвата: при защитнике счётчик сбрасывается; прогресс растёт не быстрее
        /// трёх игроков. Возвращает true при смене владельца.
        /// </summary>
        public static bool ApplyCapture(
            ControlPointRecord point,
            int capturingPlayers,
            int defendingPlayers,
            byte capturingFaction)
        {
            if (point == null) return false;
            // Any defender present wipes both progress and the claiming faction, so a contested
            // point never advances.
            if (defendingPlayers > 0)
            {
                point.captureProgress = 0;
                point.captureFactionId = 0;
                return false;
            }
            if (capturingPlayers <= 0 || capturingFaction == 0) return false;
            if (capturingFaction == point.ownerFactionId) return false;
            // The first attacking faction claims the capture; while that claim stands, a tick from
            // another faction returns false and adds nothing.
            if (point.captureFactionId == 0) point.captureFactionId = capturingFaction;
            if (point.captureFactionId != capturingFaction) return false;
            // Progress grows by the attacker count capped at 3: with one call per second, one
            // player needs 180 s and three or more need 60 s; from 177, adding 3 reaches 180 and
            // the owner changes.
            int add = capturingPlayers > MaxProgressPerSecond ? MaxProgressPerSecond : capturingPlayers;
            int next = point.captureProgress + add;
            if (next < CaptureSeconds)
            {
                point.captureProgress = (byte)next;
                return false;
            }
            // The new owner is set and the capture state cleared, so the next attack starts from
            // zero.
            point.ownerFactionId = capturingFaction;
            point.captureFactionId = 0;
            point.captureProgress = 0;
            return true;
        }

        /// <summary>
        /// Returns SuspicionBonusPerSecond (−1) only at night, for a player friendly to an Order or
        /// Bandits owner and standing within the 40 m territory; otherwise 0.
        /// </summary>
        public static float SuspicionBonus(PlayerRecord player, ControlPointRecord point, Vec3 position, bool night)
        {
            if (!night || player == null || point == null) return 0f;
            var owner = (FactionId)point.ownerFactionId;
            if (owner != FactionId.Order && owner != FactionId.Bandits) return 0f;
            if (!FactionService.IsFriendly(player, owner)) return 0f;
            return InTerritory(point, position) ? SuspicionBonusPerSecond : 0f;
        }

        /// <summary>
        /// Same gate as the suspicion bonus without the night condition: 10 percent inside the
        /// territory, else 0.
        /// </summary>
        public static int TradeDiscount(PlayerRecord player, ControlPointRecord point, Vec3 position)
        {
            if (player == null || point == null) return 0;
            var owner = (FactionId)point.ownerFactionId;
            if (owner != FactionId.Order && owner != FactionId.Bandits) return 0;
            if (!FactionService.IsFriendly(player, owner)) return 0;
            return InTerritory(point, position) ? TradeDiscountPercent : 0;
        }

        /// <summary>
        /// Returns the 0.75 house tax multiplier under the same conditions, and 1, meaning no
        /// change, otherwise or on null input.
        /// </summary>
        public static float TaxMultiplier(PlayerRecord player, ControlPointRecord point, Vec3 position)
        {
            if (player == null || point == null) return 1f;
            var owner = (FactionId)point.ownerFactionId;
            if (owner != FactionId.Order && owner != FactionId.Bandits) return 1f;
            if (!FactionService.IsFriendly(player, owner)) return 1f;
            return InTerritory(point, position) ? HouseTaxMultiplier : 1f;
        }

        public static string OwnerName(byte factionId)
        {
            return FactionService.DisplayName((FactionId)factionId);
        }

        /// <summary>
        /// The figures in this text are written literally and are not read from the constants
        /// above.
        /// </summary>
        public static string BonusSummary(byte ownerFactionId)
        {
            var owner = (FactionId)ownerFactionId;
            if (owner != FactionId.Order && owner != FactionId.Bandits)
                return "Бонусов нет: КПП под Надзором.";
            return FactionService.DisplayName(owner)
                + ": −1 подозрение ночью в 40 м · налог на дом −25% · скидка 10%.";
        }
    }
}

/*
 * Holds the constants both sides of the spawn protocol must agree on: version, RPC names, size
 * limits and quantity and level caps. It also has helpers for the version check, clamping creature
 * levels and converting destination bytes.
 */
using System;
using VisualItemSpawner.Spawning;

namespace VisualItemSpawner.Multiplayer
{
    public static class VisProtocol
    {
        /// <summary>
        /// IsSupportedVersion accepts only this exact value, so client and server must both use it.
        /// </summary>
        public const int Version = 5;
        public const int MinCreatureLevel = 1;
        public const int DefaultMaxCreatureLevel = 10;
        public const int AbsoluteMaxCreatureLevel = 50;
        public const string ModGuid = "visualitemspawner";

        /// <summary>
        /// Both registration and invocation use these names, so they must be identical on both
        /// sides.
        /// </summary>
        public const string RpcClientHello = "VIS_ClientHello";
        public const string RpcSpawnRequest = "VIS_SpawnRequest";
        public const string RpcClientAck = "VIS_ClientAck";
        public const string RpcServerWelcome = "VIS_ServerWelcome";
        public const string RpcSpawnResult = "VIS_SpawnResult";

        public const int MaxPayloadBytes = 512;
        public const int MaxPrefabIdLength = 128;
        public const int MaxRequestIdLength = 64;
        public const int MaxMessageLength = 200;

        public const int DefaultMaxQuantityPerRequest = 100;
        public const int AbsoluteMaxQuantity = 1000;

        /// <summary>Default ceiling for non-admin requests until the admin chooses otherwise.</summary>
        public const int DefaultNonAdminMaxQuantityPerRequest = 20;

        /// <summary>Default creature level cap for non-admin players.</summary>
        public const int DefaultNonAdminMaxCreatureLevel = 1;

        public static bool IsSupportedVersion(int version)
        {
            return version == Version;
        }

        /// <summary>
        /// Example: 0 becomes 1, 60 becomes 50, and 7 stays 7.
        /// </summary>
        public static int ClampCreatureLevel(int level)
        {
            if (level < MinCreatureLevel)
            {
                return MinCreatureLevel;
            }
            return level <= AbsoluteMaxCreatureLevel ? level : AbsoluteMaxCreatureLevel;
        }

        /// <summary>
        /// Short stat summary for a creature level, used as a tooltip.
        /// </summary>
        public static string DescribeCreatureLevel(int level)
        {
            // Example: level 3 gives health x3, damage 100 + 2 × 50 = 200%, and drops 1 << 2 = 4.
            int clamped = ClampCreatureLevel(level);
            int healthMultiplier = clamped;                 // 1..50
            int damagePercent = 100 + (clamped - 1) * 50;   // 100..2550
            // The shift is capped at 20, so levels above 21 all show the same drop figure.
            int loot = 1 << Math.Min(clamped - 1, 20);      // 1..1,048,576 drops
            return $"Health x{healthMultiplier}  Damage {damagePercent}%  Drops x{loot}";
        }

        public static byte ToByte(SpawnDestination destination)
        {
            return (byte)destination;
        }

        /// <summary>
        /// Only 0 and 1 are accepted; for any other byte it returns false and sets Inventory as the
        /// out value.
        /// </summary>
        public static bool TryToDestination(byte value, out SpawnDestination destination)
        {
            switch (value)
            {
                case 0:
                    destination = SpawnDestination.Inventory;
                    return true;
                case 1:
                    destination = SpawnDestination.Ground;
                    return true;
                default:
                    destination = SpawnDestination.Inventory;
                    return false;
            }
        }

        public static bool IsKnownStatus(byte value)
        {
            // Accepts every byte from zero up to the numeric value of NotSpawnable.
            return value <= (byte)SpawnStatus.NotSpawnable;
        }
    }
}

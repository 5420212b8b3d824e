/*
 * Encodes and decodes the mod's handshake, spawn request, result and acknowledgement messages as
 * ZPackage payloads, with each encoder writing fields in a fixed order that its matching TryDecode
 * reads back in the same order. Every encoder writes VisProtocol.Version first, and the decoders
 * use the version they read to skip fields that older senders never wrote and to fill defaults
 * instead. Outgoing strings are truncated by Clamp, while incoming strings over the same limits
 * make ReadBounded throw, and that exception is caught so the decode returns false. Each decoder
 * first rejects null, empty or oversized packages through IsReadable.
 */
using System;
using VisualItemSpawner.Spawning;

namespace VisualItemSpawner.Multiplayer
{
    public static class VisCodec
    {
        /// <summary>
        /// Writes the version as an int, then the mod version string, cut to 32 characters.
        /// </summary>
        public static ZPackage EncodeHello(string modVersion)
        {
            var pkg = new ZPackage();
            pkg.Write(VisProtocol.Version);
            pkg.Write(Clamp(modVersion, 32));
            return pkg;
        }

        public static bool TryDecodeHello(ZPackage pkg, out HelloMessage message)
        {
            message = null;
            // Rejects packages smaller than 8 bytes before any read is tried.
            if (!IsReadable(pkg, 8)) return false;
            // A read past the end or an over-long string throws, so the catch turns it into a
            // failed decode with a null message.
            try
            {
                message = new HelloMessage
                {
                    Version = pkg.ReadInt(),
                    ModVersion = ReadBounded(pkg, 32)
                };
                return true;
            }
            catch (Exception)
            {
                message = null;
                return false;
            }
        }

        /// <summary>
        /// Field order here must match TryDecodeWelcome exactly, because the fields are read back
        /// by position and carry no names.
        /// </summary>
        public static ZPackage EncodeWelcome(
            string modVersion,
            bool senderIsAdmin,
            bool allowInventory,
            bool allowGround,
            int maxQuantityPerRequest,
            int maxCreatureLevel,
            bool allowItems,
            bool allowCreatures)
        {
            var pkg = new ZPackage();
            pkg.Write(VisProtocol.Version);
            pkg.Write(Clamp(modVersion, 32));
            pkg.Write(senderIsAdmin);
            pkg.Write(allowInventory);
            pkg.Write(allowGround);
            pkg.Write(maxQuantityPerRequest);
            pkg.Write(VisProtocol.ClampCreatureLevel(maxCreatureLevel));
            pkg.Write(allowItems);
            pkg.Write(allowCreatures);
            return pkg;
        }

        public static bool TryDecodeWelcome(ZPackage pkg, out WelcomeMessage message)
        {
            message = null;
            // The fixed fields of the oldest layout must fit in at least 20 bytes, so shorter
            // packages fail before any parsing.
            if (!IsReadable(pkg, 20)) return false;
            try
            {
                message = new WelcomeMessage
                {
                    Version = pkg.ReadInt(),
                    ModVersion = ReadBounded(pkg, 32),
                    SenderIsAdmin = pkg.ReadBool(),
                    AllowInventory = pkg.ReadBool(),
                    AllowGround = pkg.ReadBool(),
                    MaxQuantityPerRequest = pkg.ReadInt()
                };
                // Senders below version 3 never wrote a creature level, so reading one would
                // consume bytes from the wrong place; such senders get DefaultMaxCreatureLevel.
                message.MaxCreatureLevel = message.Version >= 3
                    ? VisProtocol.ClampCreatureLevel(pkg.ReadInt())
                    : VisProtocol.DefaultMaxCreatureLevel;
                // Version 4 and later carry the item and creature permissions and are accepted as
                // they are.
                if (message.Version >= 4)
                {
                    message.AllowItems = pkg.ReadBool();
                    message.AllowCreatures = pkg.ReadBool();
                    return true;
                }
                // An older welcome leaves AllowItems and AllowCreatures false and is accepted only
                // when its quantity limit is positive, so a version 2 welcome with
                // MaxQuantityPerRequest 0 fails.
                return message.MaxQuantityPerRequest > 0;
            }
            catch (Exception)
            {
                message = null;
                return false;
            }
        }

        public sealed class HelloMessage
        {
            public int Version;
            public string ModVersion = "";
        }

        public sealed class WelcomeMessage
        {
            public int Version;
            public string ModVersion = "";
            public bool SenderIsAdmin;
            public bool AllowInventory;
            public bool AllowGround;
            public int MaxQuantityPerRequest;
            public int MaxCreatureLevel;
            public bool AllowItems;
            public bool AllowCreatures;
        }

        public sealed class RequestMessage
        {
            public int Version;
            public string RequestId = "";
            public string PrefabId = "";
            public int Quantity;
            public int Quality;
            public int Variant;
            public SpawnDestination Destination;
            public SpawnKind Kind;
            public bool Tamed;
            public int Level;
        }

        public sealed class ResultMessage
        {
            public int Version;
            public string RequestId = "";
            public SpawnStatus Status;
            public int Delivered;
            public string Message = "";
            public string PrefabId = "";
            public int Quantity;
            public int Quality;
            public int Variant;
            public SpawnDestination Destination;
        }

        /// <summary>
        /// The kind byte comes right after the version, which TryDecodeRequest relies on when it
        /// reads the kind only for version 2 and later.
        /// </summary>
        public static ZPackage EncodeRequest(SpawnRequest request)
        {
            var pkg = new ZPackage();
            pkg.Write(VisProtocol.Version);
            pkg.Write((byte)request.Kind);
            pkg.Write(Clamp(request.RequestId, VisProtocol.MaxRequestIdLength));
            pkg.Write(Clamp(request.PrefabId, VisProtocol.MaxPrefabIdLength));
            pkg.Write(request.Quantity);
            pkg.Write(request.Quality);
            pkg.Write(request.Variant);
            pkg.Write(VisProtocol.ToByte(request.Destination));
            pkg.Write(request.Tamed);
            pkg.Write(VisProtocol.ClampCreatureLevel(request.Level));
            return pkg;
        }

        public static bool TryDecodeRequest(ZPackage pkg, out RequestMessage message)
        {
            message = null;
            if (!IsReadable(pkg, 25)) return false;
            try
            {
                var v = pkg.ReadInt();
                message = new RequestMessage { Version = v };
                // Below version 2 no kind byte was written, so Kind keeps the enum's zero value.
                if (v >= 2) message.Kind = (SpawnKind)pkg.ReadByte();
                message.RequestId = ReadBounded(pkg, VisProtocol.MaxRequestIdLength);
                message.PrefabId = ReadBounded(pkg, VisProtocol.MaxPrefabIdLength);
                message.Quantity = pkg.ReadInt();
                message.Quality = pkg.ReadInt();
                message.Variant = pkg.ReadInt();
                // An unknown destination byte makes the decode return false.
                if (!VisProtocol.TryToDestination(pkg.ReadByte(), out var destination))
                {
                    return false;
                }
                message.Destination = destination;
                // The short circuit matters: for version 1 no tamed byte is read, and Tamed is
                // false.
                message.Tamed = v >= 2 && pkg.ReadBool();
                // Levels from version 3 senders are clamped; older requests get the minimum level.
                message.Level = v >= 3 ? VisProtocol.ClampCreatureLevel(pkg.ReadInt()) : VisProtocol.MinCreatureLevel;
                return true;
            }
            catch (Exception)
            {
                message = null;
                return false;
            }
        }

        /// <summary>
        /// Null approved (for example a rejected request) still writes every field, with an empty
        /// prefab, zero numbers and the Inventory destination, so the layout stays fixed.
        /// </summary>
        public static ZPackage EncodeResult(string requestId, SpawnResult result, SpawnRequest approved)
        {
            var pkg = new ZPackage();
            pkg.Write(VisProtocol.Version);
            pkg.Write(Clamp(requestId, VisProtocol.MaxRequestIdLength));
            pkg.Write((byte)result.Status);
            pkg.Write(result.DeliveredQuantity);
            pkg.Write(Clamp(result.Message, VisProtocol.MaxMessageLength));
            pkg.Write(Clamp(approved?.PrefabId ?? "", VisProtocol.MaxPrefabIdLength));
            pkg.Write(approved?.Quantity ?? 0);
            pkg.Write(approved?.Quality ?? 0);
            pkg.Write(approved?.Variant ?? 0);
            pkg.Write(VisProtocol.ToByte(approved?.Destination ?? SpawnDestination.Inventory));
            return pkg;
        }

        public static bool TryDecodeResult(ZPackage pkg, out ResultMessage message)
        {
            message = null;
            // Result packages must hold at least 32 bytes, more than any other message checks for.
            if (!IsReadable(pkg, 32)) return false;
            try
            {
                message = new ResultMessage
                {
                    Version = pkg.ReadInt(),
                    RequestId = ReadBounded(pkg, VisProtocol.MaxRequestIdLength),
                    Status = (SpawnStatus)pkg.ReadByte(),
                    Delivered = pkg.ReadInt(),
                    Message = ReadBounded(pkg, VisProtocol.MaxMessageLength),
                    PrefabId = ReadBounded(pkg, VisProtocol.MaxPrefabIdLength),
                    Quantity = pkg.ReadInt(),
                    Quality = pkg.ReadInt(),
                    Variant = pkg.ReadInt()
                };
                // The status is checked only after all fixed fields are read, so an unknown status
                // byte still fails even when the rest of the package parses.
                if (!VisProtocol.IsKnownStatus((byte)message.Status))
                {
                    return false;
                }
                if (!VisProtocol.TryToDestination(pkg.ReadByte(), out var destination))
                {
                    return false;
                }
                message.Destination = destination;
                return true;
            }
            catch (Exception)
            {
                message = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the same first five fields as EncodeResult, without the approved-request echo.
        /// </summary>
        public static ZPackage EncodeAck(string requestId, SpawnResult result)
        {
            var pkg = new ZPackage();
            pkg.Write(VisProtocol.Version);
            pkg.Write(Clamp(requestId, VisProtocol.MaxRequestIdLength));
            pkg.Write((byte)result.Status);
            pkg.Write(result.DeliveredQuantity);
            pkg.Write(Clamp(result.Message, VisProtocol.MaxMessageLength));
            return pkg;
        }

        public static bool TryDecodeAck(ZPackage pkg, out string requestId, out SpawnResult result)
        {
            requestId = "";
            // Both outs are reset first, so callers see empty values when the size check fails.
            result = default(SpawnResult);
            if (!IsReadable(pkg, 16)) return false;
            try
            {
                var version = pkg.ReadInt();
                requestId = ReadBounded(pkg, VisProtocol.MaxRequestIdLength);
                var status = (SpawnStatus)pkg.ReadByte();
                var delivered = pkg.ReadInt();
                var message = ReadBounded(pkg, VisProtocol.MaxMessageLength);
                // Unknown status bytes are rejected before a SpawnResult is built.
                if (!VisProtocol.IsKnownStatus((byte)status))
                {
                    return false;
                }
                result = new SpawnResult(status, delivered, message);
                // The version is checked last, so an unsupported version returns false while
                // requestId and result are already filled in.
                return VisProtocol.IsSupportedVersion(version);
            }
            catch (Exception)
            {
                requestId = "";
                result = default(SpawnResult);
                return false;
            }
        }

        /// <summary>
        /// Treats a null package, a zero size, a size above MaxPayloadBytes or a size below the
        /// caller's minimum as unreadable, and any exception from Size as unreadable too.
        /// </summary>
        private static bool IsReadable(ZPackage pkg, int minimumBytes)
        {
            if (pkg == null) return false;
            try
            {
                var size = pkg.Size();
                return size > 0 && size <= VisProtocol.MaxPayloadBytes && size >= minimumBytes;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A null string becomes empty; a string over the limit throws instead of being truncated,
        /// which fails the caller's decode.
        /// </summary>
        private static string ReadBounded(ZPackage pkg, int maxLength)
        {
            var value = pkg.ReadString();
            if (value == null)
            {
                return "";
            }
            if (value.Length > maxLength)
            {
                throw new ArgumentException("string field exceeds protocol limit");
            }
            return value;
        }

        /// <summary>
        /// Null or empty gives an empty string; longer values are cut, so a 40-character mod
        /// version is sent as its first 32 characters.
        /// </summary>
        private static string Clamp(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}

/*
 * Data types passed through spawning: the request, its result, and the per-item limits the
 * validator checks against. A result counts as success only with Ok status and a positive
 * delivered quantity. Item limits normalise the game's raw values when they are constructed.
 */
namespace VisualItemSpawner.Spawning
{
    public sealed class SpawnRequest
    {
        public string RequestId { get; set; } = "";
        public string PrefabId { get; set; } = "";
        public int Quantity { get; set; } = 1;
        public int Quality { get; set; } = 1;
        public int Level { get; set; } = 1;
        public int Variant { get; set; }
        public SpawnDestination Destination { get; set; }
        public SpawnKind Kind { get; set; }
        public bool Tamed { get; set; }

        /// <summary>
        /// Copies every property into a new request; all of them are values or strings.
        /// </summary>
        public SpawnRequest Clone()
        {
            return new SpawnRequest
            {
                RequestId = RequestId,
                PrefabId = PrefabId,
                Quantity = Quantity,
                Quality = Quality,
                Variant = Variant,
                Destination = Destination,
                Kind = Kind,
                Tamed = Tamed,
                Level = Level
            };
        }
    }

    public readonly struct SpawnResult
    {
        public SpawnResult(SpawnStatus status, int deliveredQuantity, string message)
        {
            Status = status;
            DeliveredQuantity = deliveredQuantity;
            Message = message ?? "";
        }

        public SpawnStatus Status { get; }
        public int DeliveredQuantity { get; }
        public string Message { get; }
        /// <summary>
        /// An Ok result with zero delivered, such as Success(0, ...), is not a success.
        /// </summary>
        public bool IsSuccess => Status == SpawnStatus.Ok && DeliveredQuantity > 0;

        public static SpawnResult Success(int delivered, string message)
        {
            return new SpawnResult(SpawnStatus.Ok, delivered, message);
        }

        public static SpawnResult Failure(SpawnStatus status, string message)
        {
            return new SpawnResult(status, 0, message);
        }
    }

    public readonly struct ItemLimits
    {
        public ItemLimits(int maxStackSize, int maxQuality, int variantCount)
        {
            MaxStackSize = maxStackSize < 1 ? 1 : maxStackSize;
            MaxQuality = maxQuality < 1 ? 1 : maxQuality;
            VariantCount = variantCount < 0 ? 0 : variantCount;
        }

        public int MaxStackSize { get; }
        public int MaxQuality { get; }
        public int VariantCount { get; }
        /// <summary>
        /// True only for two or more variants, since a single variant offers no choice.
        /// </summary>
        public bool HasVariants => VariantCount > 1;

        // Without a known variant count only variant zero is allowed.
        public bool IsVariantAllowed(int variant)
        {
            if (variant < 0)
            {
                return false;
            }

            // e.g. a VariantCount of 3 allows 0, 1 and 2.
            if (VariantCount > 0)
            {
                return variant < VariantCount;
            }

            return variant == 0;
        }
    }
}

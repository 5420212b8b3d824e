/*
 * Checks a client's spawn request against server settings and item limits, and returns the first
 * check that fails as a ValidationError. The checks run in a fixed order: prefab id, destination,
 * quantity, quality, then variant. IsValidRequestId separately accepts only short ids made of
 * ASCII letters, digits, hyphen and underscore, and RequestLedger.Begin calls it before tracking
 * an id. ToStatus maps each error to the status reported back to the client.
 */
namespace VisualItemSpawner.Spawning
{
    /// <summary>
    /// Server-side validation of a spawn request. Pure C# so the whole policy is testable
    /// outside the game. Clients are untrusted, so every check happens here even when the UI
    /// already clamped those values.
    /// </summary>
    public static class SpawnRequestValidator
    {
        public const int MinimumQuantity = 1;
        public const int MinimumQuality = 1;
        public const int MaxPrefabIdLength = 128;
        public const int MaxRequestIdLength = 64;

        public static ValidationError Validate(SpawnRequest request, ItemLimits limits, int maxQuantityPerRequest, bool allowInventory, bool allowGround)
        {
            // A null request reports PrefabIdInvalid rather than throwing.
            if (request == null)
            {
                return ValidationError.PrefabIdInvalid;
            }
            if (string.IsNullOrEmpty(request.PrefabId) || request.PrefabId.Length > MaxPrefabIdLength)
            {
                return ValidationError.PrefabIdInvalid;
            }
            // Both known destinations are checked first, so an unknown value yields
            // DestinationInvalid before either allow flag is consulted.
            if (request.Destination != SpawnDestination.Inventory && request.Destination != SpawnDestination.Ground)
            {
                return ValidationError.DestinationInvalid;
            }
            if (request.Destination == SpawnDestination.Inventory && !allowInventory)
            {
                return ValidationError.DestinationNotAllowed;
            }
            if (request.Destination == SpawnDestination.Ground && !allowGround)
            {
                return ValidationError.DestinationNotAllowed;
            }
            // A configured maximum below 1 is raised to 1, so one item is still allowed; e.g.
            // maxQuantityPerRequest 0 accepts only Quantity 1, while 500 accepts 1 through 500.
            int maximum = maxQuantityPerRequest < MinimumQuantity ? MinimumQuantity : maxQuantityPerRequest;
            if (request.Quantity < MinimumQuantity || request.Quantity > maximum)
            {
                return ValidationError.QuantityOutOfRange;
            }
            // The upper bound comes from limits.MaxQuality, but quality 0 always fails, whatever
            // that limit is.
            if (request.Quality < MinimumQuality || request.Quality > limits.MaxQuality)
            {
                return ValidationError.QualityOutOfRange;
            }
            if (!limits.IsVariantAllowed(request.Variant))
            {
                return ValidationError.VariantOutOfRange;
            }
            return ValidationError.None;
        }

        /// <summary>
        /// Request ids arrive from clients, so anything that could collide with log syntax
        /// or path characters is rejected outright rather than sanitized silently.
        /// </summary>
        public static bool IsValidRequestId(string requestId)
        {
            // Ids longer than 64 characters are rejected; e.g. "abc-123_X" passes, while "a b"
            // fails on the space and "a.b" fails on the dot.
            if (string.IsNullOrEmpty(requestId) || requestId.Length > MaxRequestIdLength)
            {
                return false;
            }
            for (int i = 0; i < requestId.Length; i++)
            {
                char c = requestId[i];
                // Explicit ASCII ranges are used because char.IsLetterOrDigit would also admit
                // non-ASCII letters and digits.
                bool allowed = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-' || c == '_';
                if (!allowed)
                {
                    return false;
                }
            }
            return true;
        }

        public static SpawnStatus ToStatus(ValidationError error)
        {
            switch (error)
            {
                case ValidationError.None: return SpawnStatus.Ok;
                case ValidationError.PrefabIdInvalid: return SpawnStatus.UnknownPrefab;
                case ValidationError.DestinationInvalid: return SpawnStatus.UnknownPrefab;
                case ValidationError.DestinationNotAllowed: return SpawnStatus.DestinationNotAllowed;
                case ValidationError.QuantityOutOfRange: return SpawnStatus.InvalidQuantity;
                case ValidationError.QualityOutOfRange: return SpawnStatus.InvalidQuality;
                case ValidationError.VariantOutOfRange: return SpawnStatus.InvalidVariant;
                // Any ValidationError not matched above falls back to SpawnFailed.
                default: return SpawnStatus.SpawnFailed;
            }
        }
    }
}

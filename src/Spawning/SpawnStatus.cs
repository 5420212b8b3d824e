/*
 * Lists spawn outcome codes as byte-sized values; Ok is zero, so a default status reads as
 * success, and the other values name rejection or failure reasons.
 */
namespace VisualItemSpawner.Spawning
{
    public enum SpawnStatus : byte
    {
        Ok = 0,
        NotPermitted = 1,
        UnknownPrefab = 2,
        InvalidQuantity = 3,
        InvalidQuality = 4,
        InvalidVariant = 5,
        DestinationNotAllowed = 6,
        InventoryFull = 7,
        RateLimited = 8,
        DuplicateRequest = 9,
        ProtocolMismatch = 10,
        PlayerUnavailable = 11,
        SpawnFailed = 12,
        Cancelled = 13,
        TimedOut = 14,
        NotSpawnable = 15,
    }

}

/*
 * Names request validation failures; None, the zero default, means no error.
 */
namespace VisualItemSpawner.Spawning
{
    public enum ValidationError
    {
        None = 0,
        PrefabIdInvalid,
        DestinationInvalid,
        DestinationNotAllowed,
        QuantityOutOfRange,
        QualityOutOfRange,
        VariantOutOfRange,
    }
}

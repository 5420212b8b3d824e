/*
 * Exposes the version string as a compile-time constant for other code.
 */
namespace VisualItemSpawner
{
    public static class ModVersion
    {
        public const string Value = "1.0.1";
    }
}

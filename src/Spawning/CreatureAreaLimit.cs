/*
 * Holds the creature area limit: a squared-distance test for an offset within 50 metres, and a
 * count check where a maximum of zero or less means no limit.
 */
namespace VisualItemSpawner.Spawning
{
    public static class CreatureAreaLimit
    {
        public const float Radius = 50f;
        public const int DefaultMaximum = 20;

        public static bool IsWithinRadius(float x, float y, float z)
        {
            return (x * x) + (y * y) + (z * z) <= (Radius * Radius);
        }

        public static bool Allows(int existing, int incoming, int maximum)
        {
            if (existing < 0 || incoming < 0)
            {
                return false;
            }

            if (maximum <= 0)
            {
                return true;
            }

            // Comparing against maximum minus existing avoids overflowing existing plus incoming.
            return existing <= maximum && incoming <= maximum - existing;
        }
    }
}

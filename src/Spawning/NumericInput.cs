/*
 * Parses a short typed number, returning a fallback for bad input and clamping valid input into
 * range.
 */
using System;

namespace VisualItemSpawner.Spawning
{
    public static class NumericInput
    {
        // The longest input accepted.
        public const int MaxTypedLength = 5;

        // Digits only. A bad value returns the fallback; a valid one is
        // clamped into [min, max].
        public static int Parse(string text, int min, int max, int fallback)
        {
            if (string.IsNullOrEmpty(text))
            {
                return fallback;
            }

            string trimmed = text.Trim();
            if (trimmed.Length == 0 || trimmed.Length > MaxTypedLength)
            {
                return fallback;
            }

            // Signs, inner spaces and any other character return the fallback, so only plain
            // digits reach int.Parse; e.g. "-3" gives the fallback, not min.
            for (int i = 0; i < trimmed.Length; i++)
            {
                if (trimmed[i] < '0' || trimmed[i] > '9')
                {
                    return fallback;
                }
            }

            int parsed;
            try
            {
                parsed = int.Parse(trimmed);
            }
            catch (Exception)
            {
                return fallback;
            }

            // e.g. "00150" with a range of 1 to 99 parses to 150 and returns 99.
            if (parsed < min)
            {
                return min;
            }

            if (parsed > max)
            {
                return max;
            }

            return parsed;
        }
    }
}

namespace VisualItemSpawner.Catalog
{
    using System.Text;

    /// <summary>Display rules for biome facets. Diagnostic and UI text only, never game identifiers.</summary>
    public static class CreatureBiomeInfo
    {
        /// <summary>
        /// Splits an identifier into spaced words. Underscores and hyphens become single spaces; an upper-case
        /// letter after a letter that is not upper-case starts a new word, so an all-caps run is never split
        /// letter by letter. Each word's first letter is upper-cased and the rest are lower-cased.
        /// </summary>
        public static string DisplayName(string biome)
        {
            if (string.IsNullOrEmpty(biome))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder(biome.Length + 8);
            bool startWord = true;
            for (int i = 0; i < biome.Length; i++)
            {
                char current = biome[i];
                if (current == '_' || current == '-')
                {
                    // Each underscore or hyphen adds its own space, so a run like "__" produces
                    // two spaces.
                    builder.Append(' ');
                    startWord = true;
                    continue;
                }

                // Index i-1 is safe here because startWord is true at index 0. For example,
                // "MistlandsMonsters" becomes "Mistlands Monsters", while "NPC" stays one word as
                // "Npc".
                if (!startWord && char.IsUpper(current) && !char.IsUpper(biome[i - 1]))
                {
                    builder.Append(' ');
                    startWord = true;
                }

                builder.Append(startWord ? char.ToUpperInvariant(current) : char.ToLowerInvariant(current));
                startWord = false;
            }

            return builder.ToString();
        }
    }
}

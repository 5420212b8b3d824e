using System;
using System.IO;

namespace VisualItemSpawner
{
    public static class LegacyFileMigration
    {
        // Copies the legacy file only when the new location has nothing worth keeping. A config that holds no setting lines counts as empty and may be replaced; any other existing file is left alone. Two legacy files means the copy is ambiguous, so it refuses.
        public static bool CopySingle(string directory, string legacyPattern, string destination, bool replaceEmptyConfig = false)
        {
            // Without the empty-config flag, any file already at the destination blocks the copy.
            if (File.Exists(destination))
            {
                if (!replaceEmptyConfig)
                {
                    return false;
                }

                // A line counts as a setting only when it is non-blank, is not a '#' or ';'
                // comment, and contains '='. Section headers such as "[General]" therefore count
                // as empty.
                foreach (string line in File.ReadAllLines(destination))
                {
                    string content = line.Trim();
                    if (content.Length == 0 || content.StartsWith("#", StringComparison.Ordinal)
                        || content.StartsWith(";", StringComparison.Ordinal) || content.IndexOf('=') < 0)
                    {
                        continue;
                    }

                    return false;
                }
            }

            string found = null;
            foreach (string candidate in Directory.GetFiles(directory, legacyPattern))
            {
                // The destination itself can match the pattern, so it is skipped rather than
                // counted as a legacy candidate.
                if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (found != null)
                {
                    return false;
                }

                found = candidate;
            }

            if (found == null)
            {
                return false;
            }

            // Overwrite is allowed only in the empty-config case. In every other case the
            // destination was absent when checked.
            File.Copy(found, destination, replaceEmptyConfig);
            return true;
        }
    }
}

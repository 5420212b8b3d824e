/*
 * Runs the plugin in a host session and checks what it writes to its configuration file and log,
 * how it builds item and creature catalogues, and how opening the browser changes game input. Each
 * test creates a HostRun, optionally seeded with files given by file name and content, and then
 * reads back ConfigFile, Log or the text returned by Do for a sequence of commands. The using
 * declaration disposes the run when each test ends.
 */
using System.IO;
using Xunit;

namespace VisualItemSpawner.Tests
{
    /// <summary>The plugin as the host loads it: settings, catalogues and the input block.</summary>
    public class HostTests
    {
        [Fact]
        public void LoadBindsGroupedSectionsAndCarriesALegacyValueOver()
        {
            // The current file keeps its value in the flat [VisualItemSpawner] section. The test
            // expects that section to be regrouped into the numbered sections with 50 intact. The
            // old-named file's 7 is not used and nothing is logged as migrated, because a current
            // file already exists.
            using var run = new HostRun(
                ("visualitemspawner.cfg", "[VisualItemSpawner]\nMaxQuantityPerRequest = 50\n"),
                ("old.visualitemspawner.cfg", "[VisualItemSpawner]\nMaxQuantityPerRequest = 7\n"));
            string config = run.ConfigFile;
            Assert.Contains("[01 - General]", config);
            Assert.Contains("[06 - Network]", config);
            Assert.Contains("[04 - Server spawning]", config);
            Assert.Contains("MaxQuantityPerRequest = 50", config);
            Assert.DoesNotContain("[VisualItemSpawner]", config);
            // The description must end with the restart note exactly once; the next check catches
            // the note being appended a second time.
            Assert.Contains("## Enable this mod. Restart required.\n", config);
            Assert.DoesNotContain("Restart required. Restart required.", config);
            Assert.Contains("Harmony: 6 of 6 patches applied.", run.Log);
            Assert.Contains("Visual Item Spawner 1.0.1 loaded (protocol 5). Toggle key: F6. Creature key: F7.", run.Log);
            Assert.DoesNotContain("migrated", run.Log);
        }

        [Fact]
        public void LegacyFilesAreTakenIntoAnEmptyConfig()
        {
            // With no current file, both old-named files are taken over. The value 7 reaches the
            // new config, a migration line is logged, and the favourites file exists under the new
            // name in ConfigDirectory.
            using var run = new HostRun(
                ("old.visualitemspawner.cfg", "[VisualItemSpawner]\nMaxQuantityPerRequest = 7\n"),
                ("old.visualitemspawner.favorites.json", "{\"items\":[\"Wood\"],\"creatures\":[]}"));
            Assert.Contains("MaxQuantityPerRequest = 7", run.ConfigFile);
            Assert.Contains("Existing configuration migrated to the new mod identifier.", run.Log);
            Assert.True(File.Exists(Path.Combine(run.ConfigDirectory, "visualitemspawner.favorites.json")));
        }

        [Fact]
        public void DisabledPluginBindsItsSettingsAndStartsNothingElse()
        {
            // Enabled = false still lets the flat section be regrouped and the defaults be
            // written. RequestsPerWindow lands under the numbered sections and CreatureToggleKey
            // appears, but no patches are applied.
            using var run = new HostRun(("visualitemspawner.cfg", "[01 - General]\nEnabled = false\n[VisualItemSpawner]\nRequestsPerWindow = 40\n"));
            Assert.Contains("Visual Item Spawner is disabled in the configuration.", run.Log);
            Assert.Contains("CreatureToggleKey = F7", run.ConfigFile);
            Assert.Contains("[06 - Network]", run.ConfigFile);
            Assert.Contains("RequestsPerWindow = 40", run.ConfigFile);
            Assert.DoesNotContain("[VisualItemSpawner]", run.ConfigFile);
            Assert.DoesNotContain("patches applied", run.Log);
            // With the plugin off, the toggle key opens nothing, so the screen dump is empty and
            // game input stays enabled.
            Assert.Equal("", run.Do("key F6", "screen"));
            Assert.Contains("Player.TakeInput True", run.Do("status"));
        }

        [Fact]
        public void CataloguesAreBuiltFromTheWorldAndFollowTheLanguage()
        {
            // With no seed files, the catalogues come from the host's world. The counts in these
            // log lines are what that world is expected to yield.
            using var run = new HostRun();
            Assert.Contains("Item database ready with 38 items (3 engine data and furniture entries not listed, 2 NPC/configured items and build pieces excluded, 1 duplicate names disambiguated).", run.Log);
            Assert.Contains("Item excluded: BanditAxe: NPC equipment without a registered player source", run.Log);
            Assert.Contains("internal entries recognised and not listed: Attack_Bite, DropSpawner", run.Log);
            // A display name shared by two items is shown with the item id in brackets after two
            // spaces, so a search for the id finds that entry alone.
            Assert.Contains("duplicate names shown with their id: AxeBronzeOld as 'Bronze axe  [AxeBronzeOld]'", run.Log);
            Assert.Contains("armor sets: 1 sets; Armor:bronze (3)", run.Log);
            Assert.Contains("creature database ready with 9 creatures (1 disabled in the scene, 0 excluded by name, 7 untameable).", run.Log);
            Assert.Contains("creature categories: Bosses 1, Spirit 1, Aggressive 4, Passive 2, NPCs 1", run.Log);

            // Crafting, cooking and fermenting each give a recipe.
            run.Do("key F6");
            Assert.Contains("text \"8 x Bronze\"", run.Do("click Bronze sword", "screen"));
            Assert.Contains("text \"1 x Raw meat\"", run.Do("click Cooked meat", "screen"));
            Assert.Contains("text \"1 x Mead base\"", run.Do("click Healing mead", "screen"));
            string renamed = run.Do("type Search AxeBronzeOld", "screen");
            Assert.Contains("button \"Bronze axe  [AxeBronzeOld]\"", renamed);
            // Exactly one cell in the screen dump means the id search matches only the renamed
            // entry.
            Assert.Equal(1, run.Cells(renamed));

            // After switching language and waiting 0.1, both item names and category buttons are
            // expected in German.
            string german = run.Do("language German", "wait 0.1", "type Search h", "screen");
            Assert.Contains("button \"Holz\"", german);
            Assert.Contains("button \"Waffen\"", german);
        }

        [Fact]
        public void OpenBrowserBlocksGameInputAndFreesTheCursor()
        {
            using var run = new HostRun();
            // The status line lists each input gate the plugin affects. Opening with F6 turns
            // every gate off, zeroes the wheel, and frees and shows the cursor. A second F6 must
            // restore the line exactly as it was.
            string before = run.Do("status");
            Assert.Equal("Character.TakeInput True, Player.TakeInput True, PlayerController.TakeInput True, GetButtonDown(Use) True, wheel 1, cursor Locked hidden", before);
            Assert.Equal("Character.TakeInput False, Player.TakeInput False, PlayerController.TakeInput False, GetButtonDown(Use) False, wheel 0, cursor None visible", run.Do("key F6", "status"));
            Assert.Equal(before, run.Do("key F6", "status"));
        }
    }
}

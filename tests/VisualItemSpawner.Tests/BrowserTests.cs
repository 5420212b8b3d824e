/*
 * Drives the plugin end to end through a HostRun session. Each test sends the host text commands
 * (key presses, clicks on labelled buttons, typing into named fields) through Do. It then asserts
 * on what the host prints for the screen, the inventory or the world. Cells and CellNames count
 * and read the picture buttons in a screen dump. Each test opens its own HostRun with a fresh
 * configuration folder, so favourites and settings written in one test never reach another.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace VisualItemSpawner.Tests
{
    /// <summary>The two browsers, driven through the plugin as the host drives it.</summary>
    public class BrowserTests
    {
        /// <summary>
        /// F6 opens the item browser. Searching "wood" narrows 38 cells to 4, Give and Drop act on
        /// the selected item with the typed quantity, and Favourite persists to a JSON file in the
        /// configuration folder.
        /// </summary>
        [Fact]
        public void ItemBrowserSearchesGivesDropsAndStarsItems()
        {
            using var run = new HostRun();
            string all = run.Do("key F6", "screen");
            string wood = run.Do("type Search wood", "screen");
            Assert.Equal(38, run.Cells(all));
            // The club matches by its prefab id, ClubWood.
            Assert.Equal(new[] { "Club", "Wood", "Wood arrow", "Wood shield" }, run.CellNames(wood));

            run.Do("click Wood", "type Quantity 5", "click Give");
            Assert.Equal("Wood x5 quality 1 (Wood)", run.Do("inventory"));
            Assert.Contains("text \"given 5 Wood\"", run.Do("screen"));

            // The test expects the 60 dropped Wood to land in the world as two stacks, one of 50
            // and one of 10.
            run.Do("type Quantity 60", "click Drop");
            string world = run.Do("world");
            Assert.Contains("item Wood(Clone) x50 quality 1", world);
            Assert.Contains("item Wood(Clone) x10 quality 1", world);
            Assert.Contains("text \"dropped 60 Wood\"", run.Do("screen"));

            run.Do("click Favourite");
            Assert.Contains("\"items\":[\"Wood\"]", File.ReadAllText(Path.Combine(run.ConfigDirectory, "visualitemspawner.favorites.json")));
            // "type Search " with only a trailing space clears the query, so the Favourites filter
            // alone leaves the one starred item.
            Assert.Equal(1, run.Cells(run.Do("type Search ", "click Favourites", "screen")));

            // A second F6 closes the browser, and the host then prints an empty screen.
            Assert.Equal("", run.Do("key F6", "screen"));
        }

        [Fact]
        public void MaterialsListRecipeIngredientsButNotExcludedOnes()
        {
            using var run = new HostRun();
            // Deer trophy and Raw meat are expected under Materials, while Stone idol and Bronze
            // sword must not appear anywhere on that screen.
            string materials = run.Do("key F6", "click Materials", "screen");
            Assert.Contains("button \"Deer trophy\"", materials);
            Assert.Contains("button \"Raw meat\"", materials);
            Assert.DoesNotContain("Stone idol", materials);
            Assert.DoesNotContain("Bronze sword", materials);
        }

        [Fact]
        public void ItemBrowserReportsAFailedGive()
        {
            using var run = new HostRun();
            // Two items share the name "Bronze axe", and the second button carries its prefab id
            // in brackets. Giving the second while the first is held is refused, and the inventory
            // keeps only the first.
            run.Do("key F6", "click Bronze axe", "click Give", "click Bronze axe  [AxeBronzeOld]", "click Give");
            Assert.Contains("text \"NotSpawnable: A different item with the same name is in your inventory. Use Drop instead.\"", run.Do("screen"));
            Assert.Equal("Bronze axe x1 quality 1 (AxeBronze)", run.Do("inventory"));
        }

        [Fact]
        public void CreatureBrowserSpawnsTamedLevelledCreaturesWithinTheAreaLimit()
        {
            // The configuration file is written before the session starts, so the area limit of 3
            // is in force from the first spawn.
            using var run = new HostRun(("visualitemspawner.cfg", "[04 - Server spawning]\nMaxCreaturesInArea = 3\n"));
            // F7 with the item browser open switches to the creature browser, which is why the
            // "Items" title is gone.
            run.Do("key F6", "key F7");
            string passive = run.Do("click Passive", "screen");
            Assert.Contains("text \"Creatures\"", passive);
            Assert.DoesNotContain("text \"Items\"", passive);
            Assert.Equal(2, run.Cells(passive));
            Assert.Equal(1, run.Cells(run.Do("type Search boar", "screen")));

            // Two Level + clicks raise the level to 3. The "Tamed: no" button is clicked to switch
            // taming on before two boars are spawned.
            run.Do("click Boar", "click Level +", "click Level +", "click Tamed: no", "type Quantity 2", "click Spawn");
            string world = run.Do("world");
            Assert.Equal(2, world.Split('\n').Count(line => line.StartsWith("creature Boar(Clone) level 3 tamed at (")));
            Assert.Contains("text \"spawned 2 Boar, tamed level 3\"", run.Do("screen"));

            // 2 boars are already in range and 2 more are asked for, which makes 4 against the
            // maximum of 3. The whole request is refused, and the world dump stays identical.
            run.Do("click Spawn");
            Assert.Equal(world, run.Do("world"));
            Assert.Contains("text \"NotPermitted: Creature limit: 2 already within 50m, 2 requested nearby; maximum 3. Nothing spawned.\"", run.Do("screen"));

            // The creature's drop list is shown as buttons, and clicking one puts that item into
            // the inventory.
            run.Do("click Drop: 1 x RawMeat");
            Assert.Equal("Raw meat x1 quality 1 (RawMeat)", run.Do("inventory"));
        }
    }
}

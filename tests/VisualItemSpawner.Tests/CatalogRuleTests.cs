/*
 * Checks the catalog rules by calling them directly, with no host running. It covers how item
 * traits map to a category and subcategory, and how engine data is labelled and excluded. It also
 * covers set grouping, duplicate names, the NPC item policy, recipe scaling, item and creature
 * filters, name matching, display names, the favourites JSON and legacy config migration. Traits
 * starts from ItemTraits.ForType and edits the result through a ref delegate. Entry builds an
 * ItemEntry with its search blob refreshed.
 */
using System.Collections.Generic;
using System.IO;
using VisualItemSpawner.Catalog;
using Xunit;

namespace VisualItemSpawner.Tests
{
    public class CatalogRuleTests
    {
        /// <summary>
        /// The expected ranking: several damage kinds make a weapon Multi, fire alone makes it
        /// Elemental, and no damage flag leaves it OtherWeapon. For tools, the pickaxe flag
        /// outranks chop.
        /// </summary>
        [Fact]
        public void ItemTypesAndDamageDecideCategoryAndSubcategory()
        {
            Assert.Equal((ItemCategory.Weapons, ItemSubcategory.Ranged), Classify(ItemTraits.ForType(ItemTypeValue.Bow)));
            Assert.Equal((ItemCategory.Weapons, ItemSubcategory.Multi), Classify(Traits(ItemTypeValue.OneHandedWeapon, (ref ItemTraits t) => { t.Slash = true; t.Pierce = true; })));
            Assert.Equal((ItemCategory.Weapons, ItemSubcategory.Elemental), Classify(Traits(ItemTypeValue.TwoHandedWeapon, (ref ItemTraits t) => t.Fire = true)));
            Assert.Equal((ItemCategory.Weapons, ItemSubcategory.Chop), Classify(Traits(ItemTypeValue.TwoHandedWeapon, (ref ItemTraits t) => t.Chop = true)));
            Assert.Equal((ItemCategory.Weapons, ItemSubcategory.OtherWeapon), Classify(ItemTraits.ForType(ItemTypeValue.OneHandedWeapon)));
            Assert.Equal((ItemCategory.Armor, ItemSubcategory.Trinket), Classify(ItemTraits.ForType(ItemTypeValue.Trinket)));
            Assert.Equal((ItemCategory.Tools, ItemSubcategory.Pickaxe), Classify(Traits(ItemTypeValue.Tool, (ref ItemTraits t) => { t.Pickaxe = true; t.Chop = true; })));
            // Blunt together with fire gives OtherTool, while blunt alone on the next line gives
            // Hammer. An extra damage kind is therefore enough to move a tool out of Hammer.
            Assert.Equal((ItemCategory.Tools, ItemSubcategory.OtherTool), Classify(Traits(ItemTypeValue.Tool, (ref ItemTraits t) => { t.Blunt = true; t.Fire = true; })));
            Assert.Equal((ItemCategory.Tools, ItemSubcategory.Hammer), Classify(Traits(ItemTypeValue.Tool, (ref ItemTraits t) => t.Blunt = true)));
            // Only the eitr value is set here, and that alone is expected to make a consumable
            // Food. A plain consumable stays in Consumables.
            Assert.Equal(ItemCategory.Food, ItemClassifier.Categorize(Traits(ItemTypeValue.Consumable, (ref ItemTraits t) => t.FoodEitr = 10f)));
            Assert.Equal(ItemCategory.Consumables, ItemClassifier.Categorize(ItemTraits.ForType(ItemTypeValue.Consumable)));
            Assert.Equal(ItemCategory.Misc, ItemClassifier.Categorize(ItemTraits.ForType(ItemTypeValue.Trophy)));
            // Customization items get a category that IsListed rejects, so they stay out of the
            // browser.
            Assert.False(ItemCategoryInfo.IsListed(ItemClassifier.Categorize(ItemTraits.ForType(ItemTypeValue.Customization))));
        }

        [Fact]
        public void EngineDataIsLabelledBeforeItsTypeAndBuildingPiecesAreExcluded()
        {
            // A one-handed weapon with no icons is labelled Internal/Attack. The missing icons
            // decide the result ahead of the weapon type.
            Assert.Equal((ItemCategory.Internal, ItemSubcategory.Attack), Classify(Traits(ItemTypeValue.OneHandedWeapon, (ref ItemTraits t) => t.HasIcons = false)));
            // An item with both a loot spawner and a ragdoll is expected to be a Spawner, so the
            // spawner check outranks the corpse check.
            Assert.Equal(ItemSubcategory.Spawner, EngineDataTaxonomy.Classify(Traits(ItemTypeValue.Misc, (ref ItemTraits t) => { t.HasLootSpawner = true; t.HasRagdoll = true; })));
            Assert.Equal(ItemSubcategory.Corpse, EngineDataTaxonomy.Classify(Traits(ItemTypeValue.None, (ref ItemTraits t) => t.HasRagdoll = true)));
            // A projectile on a Material item gives no engine-data label.
            Assert.Equal(ItemSubcategory.None, EngineDataTaxonomy.Classify(Traits(ItemTypeValue.Material, (ref ItemTraits t) => t.HasProjectile = true)));
            // Only the prefab id is set in this case, and its "$Status" start is enough to mark a
            // status effect. Compare this with the empty name key two lines down.
            Assert.Equal(ItemSubcategory.StatusEffect, EngineDataTaxonomy.Classify(Traits(ItemTypeValue.Misc, (ref ItemTraits t) => t.PrefabId = "$StatusBurning")));
            // A name key that is present but empty does not fall back to the prefab id.
            Assert.Equal(ItemSubcategory.None, EngineDataTaxonomy.Classify(Traits(ItemTypeValue.Misc, (ref ItemTraits t) => { t.SharedNameKey = ""; t.PrefabId = "$status_x"; })));

            // Building and Crafting pieces are excluded while Furniture pieces are kept. Usage
            // tags without IsPiece exclude nothing.
            Assert.True(EngineDataTaxonomy.IsExcluded(Traits(ItemTypeValue.Misc, (ref ItemTraits t) => { t.IsPiece = true; t.PieceUsageTags = PieceUsageValue.Building; })));
            Assert.True(EngineDataTaxonomy.IsExcluded(Traits(ItemTypeValue.Misc, (ref ItemTraits t) => { t.IsPiece = true; t.PieceUsageTags = PieceUsageValue.Crafting; })));
            Assert.False(EngineDataTaxonomy.IsExcluded(Traits(ItemTypeValue.Misc, (ref ItemTraits t) => { t.IsPiece = true; t.PieceUsageTags = PieceUsageValue.Furniture; })));
            Assert.False(EngineDataTaxonomy.IsExcluded(Traits(ItemTypeValue.Misc, (ref ItemTraits t) => t.PieceUsageTags = PieceUsageValue.Building)));
        }

        [Fact]
        public void SetKeysGroupNamedSetsAndSlotStemsWithinACategory()
        {
            ItemEntry helmet = Entry("HelmetBronze", "Bronze helmet", ItemCategory.Armor);
            ItemEntry chest = Entry("ArmorBronzeChest", "Bronze cuirass", ItemCategory.Armor);
            ItemEntry sword = Entry("BronzeSword", "Bronze sword", ItemCategory.Weapons);
            ItemEntry named = Entry("TrollHood", "Troll hood", ItemCategory.Armor, "troll");
            // Slot words such as helmet or chest are stripped to leave a material stem. The stem
            // key carries the category, so the bronze sword's key differs from the bronze armour's
            // key.
            Assert.Equal("stem:Armor:bronze", ItemSetFinder.SetKey(helmet));
            Assert.Equal(ItemSetFinder.SetKey(helmet), ItemSetFinder.SetKey(chest));
            Assert.Equal("stem:Weapons:bronze", ItemSetFinder.SetKey(sword));
            // A named set takes precedence and yields a "set:" key. Its stem is the set name
            // itself.
            Assert.Equal(("set:troll", "troll"), (ItemSetFinder.SetKey(named), ItemSetFinder.SetStem(named)));
            Assert.Equal("iron", ItemSetFinder.SetStem(Entry("$item_helmet_iron_01", "Iron helmet", ItemCategory.Armor)));
            // These two entries get no key: "helmet_01" leaves no stem once the slot and number
            // go, and the Materials entry gets none either.
            Assert.Null(ItemSetFinder.SetKey(Entry("helmet_01", "Helmet", ItemCategory.Armor)));
            Assert.Null(ItemSetFinder.SetKey(Entry("BronzeNails", "Bronze nails", ItemCategory.Materials)));
            // FindMembers returns every entry sharing the asked entry's key, in input order, and
            // the asked entry itself is among them.
            Assert.Equal(new[] { helmet, chest }, ItemSetFinder.FindMembers(new[] { helmet, sword, chest, named }, helmet));
        }

        [Fact]
        public void DuplicateNamesKeepTheRichestEntryInTheFirstSlot()
        {
            ItemEntry plain = Entry("SwordB", "Sword", ItemCategory.Weapons);
            ItemEntry rich = Entry("SwordA2", "sword", ItemCategory.Weapons);
            rich.IconCount = 2;
            ItemEntry axe = Entry("Axe", "Axe", ItemCategory.Weapons);
            ItemEntry unnamed = Entry("Blank", "", ItemCategory.Misc);
            ItemEntry unnamedToo = Entry("Blank2", "", ItemCategory.Misc);
            // "Sword" and "sword" are duplicates because names compare case-insensitively. The
            // richer entry, with two icons, takes the slot where the first duplicate appeared.
            // Entries with empty names are never merged.
            Assert.Equal(new[] { rich, axe, unnamed, unnamedToo }, ItemDedupe.Survivors(new[] { plain, axe, rich, unnamed, unnamedToo }));

            ItemEntry variants = Entry("Z", "Sword", ItemCategory.Weapons);
            variants.VariantCount = 3;
            // More variants, an id starting with "$item_", or an id that sorts earlier ("SwordA"
            // before "SwordB") each make an entry richer. An entry equal in every respect is not
            // richer.
            Assert.True(ItemDedupe.IsRicher(variants, plain));
            Assert.True(ItemDedupe.IsRicher(Entry("$item_sword", "Sword", ItemCategory.Weapons), plain));
            Assert.True(ItemDedupe.IsRicher(Entry("SwordA", "Sword", ItemCategory.Weapons), plain));
            Assert.False(ItemDedupe.IsRicher(Entry("SwordB", "Sword", ItemCategory.Weapons), plain));
        }

        [Fact]
        public void NpcItemPolicyRanksExclusionThenInclusionThenKnownListThenScan()
        {
            // The first list holds inclusions and the second holds exclusions. Both lists are
            // trimmed and matched case-insensitively, and "Both" in both lists shows that
            // exclusion wins.
            var policy = new NpcItemPolicy(" DvergerStaffFire , Both", "both,Dropped");
            Assert.Equal("configured item exclusion", policy.ExclusionReason("BOTH"));
            Assert.Equal("configured item exclusion", policy.ExclusionReason("dropped"));
            // Including DvergerStaffFire overrides the built-in list of known NPC equipment, which
            // still excludes DvergerSuitIce and fw_torch. An empty string means the item is not
            // excluded.
            Assert.Equal("", policy.ExclusionReason("DvergerStaffFire"));
            Assert.Equal("known NPC equipment", policy.ExclusionReason("fw_torch"));
            Assert.Equal("known NPC equipment", policy.ExclusionReason("DvergerSuitIce"));

            policy.AddNpcItem("BanditAxe");
            policy.AddNpcItem("SwordBronze");
            policy.AddPlayerItem("SwordBronze");
            // A scanned NPC item is excluded only while no player source is registered for it. The
            // lower-case "banditaxe" is not caught, so the scanned ids are matched
            // case-sensitively, unlike the configured lists.
            Assert.Equal("NPC equipment without a registered player source", policy.ExclusionReason("BanditAxe"));
            Assert.Equal("", policy.ExclusionReason("SwordBronze"));
            Assert.Equal("", policy.ExclusionReason("banditaxe"));
        }

        [Fact]
        public void RecipesScaleUpToWholeCraftsAndTheFirstRecipeWins()
        {
            var recipe = new RecipeEntry("Thing", 2);
            recipe.Ingredients.Add(new RecipeIngredient("Wood", 3));
            recipe.Ingredients.Add(new RecipeIngredient("Resin", 0));
            // The recipe yields 2 items per craft, so 5 wanted needs ceil(5/2) = 3 crafts. Wood
            // then comes to 3 × 3 = 9. Resin's 0 counts as 1 per craft, which gives 3.
            List<RecipeIngredient> scaled = recipe.ScaleFor(5);
            Assert.Equal((9, 3), (scaled[0].Amount, scaled[1].Amount));
            // Asking for 0 still scales for one craft, which gives 3 Wood.
            Assert.Equal(3, recipe.ScaleFor(0)[0].Amount);

            var book = new RecipeBook();
            book.AddRecipe("Thing", 1, new[] { new RecipeIngredient("Wood", 1) });
            book.AddRecipe("Thing", 4, new[] { new RecipeIngredient("Stone", 1) });
            book.AddRecipe("Nothing", 1, new[] { new RecipeIngredient("", 1) });
            // The second "Thing" recipe is ignored, and a recipe with an empty ingredient id is
            // not stored, which leaves Count at 1. A null lookup gives null.
            Assert.Equal("Wood", book.FindRecipe("Thing").Ingredients[0].PrefabId);
            Assert.Null(book.FindRecipe("Nothing"));
            Assert.Null(book.FindRecipe(null));
            Assert.Equal(1, book.Count);
        }

        [Fact]
        public void ItemFilterAppliesCategorySubcategoryAndQueryInInputOrder()
        {
            ItemEntry sword = Entry("SwordBronze", "Bronze sword", ItemCategory.Weapons, subcategory: ItemSubcategory.Slash);
            ItemEntry mace = Entry("MaceIron", "Iron mace", ItemCategory.Weapons, subcategory: ItemSubcategory.Blunt);
            ItemEntry bronze = Entry("Bronze", "Bronze", ItemCategory.Materials);
            var items = new[] { sword, mace, bronze };
            // The query is trimmed and case-insensitive. Results keep input order rather than
            // score order.
            Assert.Equal(new[] { sword, bronze }, CatalogFilter.Apply(items, "  BRONZE ", ItemCategory.All));
            Assert.Equal(new[] { sword }, CatalogFilter.Apply(items, "bronze", ItemCategory.Weapons));
            Assert.Equal(new[] { mace }, CatalogFilter.Apply(items, "", ItemCategory.Weapons, ItemSubcategory.Blunt));
            // The category's and subcategory's names are searched too.
            Assert.Equal(new[] { sword }, CatalogFilter.Apply(items, "slash", ItemCategory.All));
            // A query is cut to its first 64 characters.
            ItemEntry longName = Entry("Long", new string('a', 64), ItemCategory.Misc);
            Assert.Equal(new[] { longName }, CatalogFilter.Apply(new[] { longName }, new string('a', 64) + "zzz", ItemCategory.All));
            // Scores come from these cases: an exact name gives 100, an exact id gives 90, a name
            // prefix gives 80 ("bron" starts "Bronze sword"), and a fragment found only inside the
            // id gives 50 ("ceir" in "maceiron").
            Assert.Equal(100, CatalogFilter.MatchScore(bronze, "bronze"));
            Assert.Equal(90, CatalogFilter.MatchScore(mace, "maceiron"));
            Assert.Equal(80, CatalogFilter.MatchScore(sword, "bron"));
            Assert.Equal(50, CatalogFilter.MatchScore(mace, "ceir"));
        }

        [Fact]
        public void CreatureFilterSplitsTameableFromWildAndMatchesFactions()
        {
            var boar = new CreatureEntry { Id = "Boar", Name = "Boar", Faction = "AnimalsVeg", IsTameable = true, Category = CreatureCategory.Passive };
            var deer = new CreatureEntry { Id = "Deer", Name = "Deer", Faction = "AnimalsVeg", Category = CreatureCategory.Passive };
            var troll = new CreatureEntry { Id = "Troll", Name = "Troll", Faction = "ForestMonsters", Group = "Trolls", Category = CreatureCategory.Aggressive };
            foreach (CreatureEntry entry in new[] { boar, deer, troll })
            {
                entry.RefreshSearchBlob();
            }

            var creatures = new[] { boar, deer, troll };
            // Tameable keeps only the boar, and Wild within the faction "animalsveg" keeps only
            // the deer. The faction filter ignores case.
            Assert.Equal(new[] { boar }, CreatureFilter.Apply(creatures, "", CreatureCategory.Passive, CreatureSubcategory.Tameable, ""));
            Assert.Equal(new[] { deer }, CreatureFilter.Apply(creatures, "", CreatureCategory.All, CreatureSubcategory.Wild, "animalsveg"));
            // "forest" appears only in the troll's faction name, so the search covers the faction.
            Assert.Equal(new[] { troll }, CreatureFilter.Apply(creatures, "forest"));
            // A null faction filter restricts nothing, and only the category narrows the result.
            Assert.Equal(new[] { troll }, CreatureFilter.Apply(creatures, "", CreatureCategory.Aggressive, CreatureSubcategory.None, null));
        }

        [Fact]
        public void NamesMatchByFragmentAndCamelCaseWords()
        {
            // A query matches as a fragment of the name, or as space-separated words against the
            // camel-case split ("cave troll" against "CaveTroll"). Blank or null terms and an
            // empty name never match.
            Assert.True(CreatureNameMatch.Matches(new[] { "troll" }, "CaveTroll"));
            Assert.True(CreatureNameMatch.Matches(new[] { "cave troll" }, "CaveTroll"));
            Assert.False(CreatureNameMatch.Matches(new[] { "  ", null }, "CaveTroll"));
            Assert.False(CreatureNameMatch.Matches(new[] { "troll" }, ""));
            // An upper-case run such as "NPC" stays one word before the next capitalised word.
            // Digits stay joined to the letter before them, as in "t1".
            Assert.Equal("npc thing", CreatureNameMatch.SplitCamelCase("NPCThing"));
            Assert.Equal("spirit caller t1", CreatureNameMatch.SplitCamelCase("SpiritCallerT1"));
            Assert.True(CreatureNameMatch.IsSpiritName("spirit_caller"));
            Assert.True(CreatureNameMatch.IsSpiritName("AspectOfTheWild"));
            // "spirit_caller" and "AspectOfTheWild" count as spirit names, but the bare word
            // "Spirit" does not.
            Assert.False(CreatureNameMatch.IsSpiritName("Spirit"));
            // An exclusion term may match either the prefab id or the display name. A null term
            // list excludes nothing.
            Assert.True(IngredientFilter.IsExcluded(new[] { "idol" }, "StoneIdol", null));
            Assert.True(IngredientFilter.IsExcluded(new[] { "idol" }, "Relic", "Stone idol"));
            Assert.False(IngredientFilter.IsExcluded(null, "StoneIdol", "Stone idol"));
        }

        [Fact]
        public void FactionAndBiomeNamesAreShortenedOrSpaced()
        {
            // Some factions are shortened to a single word, and the others are split at capitals.
            // A null faction gives an empty string.
            Assert.Equal("Forest", CreatureFactionInfo.DisplayName("ForestMonsters"));
            Assert.Equal("Animals", CreatureFactionInfo.DisplayName("AnimalsVeg"));
            Assert.Equal("Ashlands Monsters", CreatureFactionInfo.DisplayName("AshlandsMonsters"));
            Assert.Equal("", CreatureFactionInfo.DisplayName(null));
            // Biome names are lower-cased apart from the first letter of each word, and
            // underscores become spaces. "a__b" keeps both spaces, so empty words are not
            // collapsed.
            Assert.Equal("Npc", CreatureBiomeInfo.DisplayName("NPC"));
            Assert.Equal("Deep North", CreatureBiomeInfo.DisplayName("deep_north"));
            Assert.Equal("A  B", CreatureBiomeInfo.DisplayName("a__b"));
        }

        [Fact]
        public void FavouritesRoundTripThroughTheirJson()
        {
            var store = new FavoritesStore();
            store.SetItemFavorite("Wood", true);
            store.SetItemFavorite("a\"b\\c\n", true);
            store.SetItemFavorite("", true);
            store.SetCreatureFavorite("Boar", true);
            store.SetCreatureFavorite("Deer", true);
            store.SetCreatureFavorite("Deer", false);
            // The empty id is dropped and the unfavourited Deer is removed. Quotes, backslashes
            // and newlines are escaped in the JSON.
            Assert.Equal("{\"items\":[\"Wood\",\"a\\\"b\\\\c\\n\"],\"creatures\":[\"Boar\"]}", store.ToJson());

            FavoritesStore read = FavoritesStore.FromJson(store.ToJson());
            Assert.True(read.IsItemFavorite("a\"b\\c\n"));
            Assert.Equal((2, 1), (read.ItemCount, read.CreatureCount));
            // The reader tolerates truncated JSON: the unterminated "Bo" is still read as a
            // favourite. Null input gives an empty store.
            Assert.True(FavoritesStore.FromJson("{\"creatures\":[\"Boar\",\"Bo").IsCreatureFavorite("Bo"));
            Assert.Equal(0, FavoritesStore.FromJson(null).ItemCount);
        }

        [Fact]
        public void LegacyFilesMoveOnlyWhenOneExistsAndNothingIsOverwritten()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            string destination = Path.Combine(directory, "visualitemspawner.cfg");
            File.WriteAllText(Path.Combine(directory, "old.visualitemspawner.cfg"), "[A]\nX = 1\n");
            // Exactly one legacy file matches and the destination is absent, so the file is
            // copied. The second call finds the destination present and does nothing.
            Assert.True(LegacyFileMigration.CopySingle(directory, "*.visualitemspawner.cfg", destination));
            Assert.False(LegacyFileMigration.CopySingle(directory, "*.visualitemspawner.cfg", destination));

            File.WriteAllText(destination, "## only a comment\n[General]\n");
            // A destination holding only a comment and an empty section counts as empty and is
            // replaced. Once it holds the copied key it no longer counts as empty.
            Assert.True(LegacyFileMigration.CopySingle(directory, "*.visualitemspawner.cfg", destination, replaceEmptyConfig: true));
            Assert.Equal("[A]\nX = 1\n", File.ReadAllText(destination));
            Assert.False(LegacyFileMigration.CopySingle(directory, "*.visualitemspawner.cfg", destination, replaceEmptyConfig: true));

            File.WriteAllText(destination, "[General]\n");
            File.WriteAllText(Path.Combine(directory, "other.visualitemspawner.cfg"), "[B]\nY = 2\n");
            // With two legacy files matching, nothing is copied, even though the destination is
            // empty.
            Assert.False(LegacyFileMigration.CopySingle(directory, "*.visualitemspawner.cfg", destination, replaceEmptyConfig: true));
        }

        private static (ItemCategory, ItemSubcategory) Classify(ItemTraits traits)
        {
            return (ItemClassifier.Categorize(traits), ItemClassifier.Subcategorize(traits));
        }

        /// <summary>
        /// The ForType defaults give the baseline, and the delegate edits that value through a ref
        /// before it is returned.
        /// </summary>
        private static ItemTraits Traits(int type, TraitChange change)
        {
            ItemTraits traits = ItemTraits.ForType(type);
            change(ref traits);
            return traits;
        }

        private static ItemEntry Entry(string id, string name, ItemCategory category, string set = "", ItemSubcategory subcategory = ItemSubcategory.None)
        {
            // The search blob is refreshed after Category, Subcategory and SetName are set. The
            // filter tests rely on the subcategory's name being searchable.
            var entry = new ItemEntry(id, name, "") { Category = category, Subcategory = subcategory, SetName = set };
            entry.RefreshSearchBlob();
            return entry;
        }

        /// <summary>
        /// This delegate is declared because the edits need a ref parameter, which the generic
        /// Action delegates cannot take.
        /// </summary>
        private delegate void TraitChange(ref ItemTraits traits);
    }
}

/*
 * Shows the item catalogue in the shared browser. It has category tabs and, where the category has
 * them, subcategory tabs, plus a filtered grid showing each item's first variant picture. The
 * detail column offers variant and quality choices, the quantity, the recipe scaled to it, other
 * set members, favourites, and the give and drop buttons. Selecting an item resets quality to 1
 * and variant to 0, and every change of choice refreshes the whole window. Requests go out through
 * the spawn delegate with the destination of the pressed button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using VisualItemSpawner.Catalog;
using VisualItemSpawner.Images;
using VisualItemSpawner.Multiplayer;
using VisualItemSpawner.Spawning;

namespace VisualItemSpawner.UI
{
    /// <summary>
    /// The item browser: category and subcategory tabs, a search, a grid of the catalogue's items
    /// and the detail of the selected one, from which it is given to the inventory or dropped.
    /// </summary>
    public sealed class ItemBrowser : BrowserWindow
    {
        private readonly GameItemCatalog m_catalog;
        private readonly GameItemImageProvider m_images;
        private readonly Func<SpawnDestination, SpawnRequest, bool> m_spawn;
        private readonly Func<bool> m_canSpawn;
        private ItemCategory m_category = ItemCategory.All;
        private ItemSubcategory m_subcategory = ItemSubcategory.None;
        private ItemEntry m_selected;
        private int m_quality = 1;
        private int m_variant;

        public ItemBrowser(GameItemCatalog catalog, GameItemImageProvider images, Func<SpawnDestination, SpawnRequest, bool> spawn, Func<bool> canSpawn)
            : base("Items")
        {
            m_catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            m_images = images ?? throw new ArgumentNullException(nameof(images));
            m_spawn = spawn;
            m_canSpawn = canSpawn;
        }

        /// <summary>Name parts of ingredients that Materials leaves out.</summary>
        public IEnumerable<string> ExcludedIngredients { get; set; } = new string[0];

        protected override bool CanSpawn()
        {
            return m_canSpawn();
        }

        protected override string DescribeSuccess(SpawnOutcome outcome)
        {
            SpawnRequest request = outcome.Request;
            // Anything but Ground, including a null request, is worded as given.
            string verb = request?.Destination == SpawnDestination.Ground ? "dropped" : "given";
            string name = m_catalog.Find(request?.PrefabId)?.Name ?? request?.PrefabId;
            int delivered = outcome.Result.DeliveredQuantity;
            // A partial delivery also names what was asked for: asking for 20 and getting 12 reads
            // "given 12 <name> of 20".
            return $"{verb} {delivered} {name}" + (request != null && delivered < request.Quantity ? $" of {request.Quantity}" : "");
        }

        protected override float BuildTabs(float y)
        {
            AddTabRow(ref y, ItemCategoryInfo.All.Select(category => (
                Translate(ItemCategoryInfo.TranslationKey(category), ItemCategoryInfo.DisplayName(category)),
                category == m_category,
                (Action)(() => ChooseCategory(category, ItemSubcategory.None)))));
            IReadOnlyList<ItemSubcategory> subcategories = ItemSubcategoryInfo.For(m_category);
            // A category without subcategories gets no second row. One that has some gets a
            // leading None tab, the same value that a category change resets to.
            if (subcategories.Count > 0)
            {
                AddTabRow(ref y, new[] { ItemSubcategory.None }.Concat(subcategories).Select(subcategory => (
                    Translate(ItemSubcategoryInfo.TranslationKey(subcategory), ItemSubcategoryInfo.DisplayName(subcategory)),
                    subcategory == m_subcategory,
                    (Action)(() => ChooseCategory(m_category, subcategory)))));
            }

            return y;
        }

        protected override void BuildGrid()
        {
            // A rebuilt catalogue holds new entries, so the selection is found again by its id.
            m_selected = m_selected == null ? null : m_catalog.Find(m_selected.PrefabId);
            bool materials = m_category == ItemCategory.Materials;
            // For Materials the filter is passed All as the category, so MaterialsWithIngredients
            // alone decides which entries are in the list.
            List<ItemEntry> shown = CatalogFilter.Apply(materials ? MaterialsWithIngredients() : m_catalog.GetItems(), m_query, materials ? ItemCategory.All : m_category, m_subcategory);
            if (m_favoritesOnly)
            {
                shown.RemoveAll(entry => !IsFavorite(entry));
            }

            for (int i = 0; i < shown.Count; i++)
            {
                ItemEntry entry = shown[i];
                // Grid cells always show variant 0's picture.
                AddCell(i, entry.Name, m_images.GetImage(entry.PrefabId, 0), IsFavorite(entry), entry == m_selected, () => Select(entry));
            }
        }

        protected override void BuildDetail()
        {
            float y = 0f;
            if (m_selected == null)
            {
                AddDetailText(ref y, "Select an item.");
                return;
            }

            ItemEntry item = m_selected;
            AddDetailText(ref y, item.Name, 22f);
            AddDetailText(ref y, item.Description, 14f);
            AddDetailText(ref y, ItemCategoryInfo.DisplayName(item.Category) + (item.Subcategory == ItemSubcategory.None ? "" : " / " + ItemSubcategoryInfo.DisplayName(item.Subcategory)));
            AddDetailText(ref y, $"Weight {item.Weight:0.##}  Stack {item.MaximumStack}  Quality up to {item.MaximumQuality}");
            if (item.IsQuestItem)
            {
                AddDetailText(ref y, "Quest item");
            }

            if (item.HasVariants)
            {
                // Variants are counted from 0 but labelled from 1. Their icons are added after the
                // row exists, one per returned button.
                List<Button> variants = AddChoiceRow(ref y, Enumerable.Range(0, item.VariantCount).Select(variant => (
                    "Variant " + (variant + 1), variant == m_variant, (Action)(() => Choose(m_quality, variant)))));
                for (int variant = 0; variant < variants.Count; variant++)
                {
                    AddIcon(variants[variant], m_images.GetImage(item.PrefabId, variant));
                }
            }

            // Qualities run from 1 up to the item's maximum; a maximum of 0 gives an empty row
            // that still moves y down.
            AddChoiceRow(ref y, Enumerable.Range(1, item.MaximumQuality).Select(quality => (
                "Quality " + quality, quality == m_quality, (Action)(() => Choose(quality, m_variant)))));
            AddQuantityField(ref y);

            RecipeEntry recipe = m_catalog.FindRecipe(item.PrefabId);
            if (recipe != null)
            {
                // Quantity is read on each rebuild, so the recipe amounts follow the typed number
                // once editing ends.
                AddDetailText(ref y, $"Recipe for {Quantity}:");
                foreach (RecipeIngredient ingredient in recipe.ScaleFor(Quantity))
                {
                    AddDetailText(ref y, $"{ingredient.Amount} x {m_catalog.Find(ingredient.PrefabId)?.Name ?? ingredient.PrefabId}", 14f);
                }
            }

            List<ItemEntry> members = ItemSetFinder.FindMembers(m_catalog.GetItems(), item);
            // The set is shown only when it has another member; the item itself gets no button.
            // Picking a member goes through Select, so quality and variant start over.
            if (members.Count > 1)
            {
                AddDetailText(ref y, "Set: " + ItemSetFinder.SetStem(item));
                foreach (ItemEntry member in members.Where(member => member != item))
                {
                    AddDetailButton(0f, y, 330f, member.Name, () => Select(member));
                    y += 30f;
                }
            }

            AddFavoriteButton(ref y, IsFavorite(item), () =>
            {
                Favorites?.SetItemFavorite(item.PrefabId, !IsFavorite(item));
                FavoriteToggled();
            });
            AddSpawnRow(ref y, ("Give", () => Spawn(SpawnDestination.Inventory)), ("Drop", () => Spawn(SpawnDestination.Ground)));
        }

        private void Spawn(SpawnDestination destination)
        {
            if (m_selected == null || !m_canSpawn())
            {
                return;
            }

            m_spawn(destination, new SpawnRequest
            {
                PrefabId = m_selected.PrefabId,
                Quantity = Quantity,
                Quality = m_quality,
                Variant = m_variant,
                Destination = destination,
                Kind = SpawnKind.Item
            });
        }

        // Materials also lists what recipes use, unless the ingredient exclusions keep it out.
        private List<ItemEntry> MaterialsWithIngredients()
        {
            // Every ingredient id used by any recipe in the catalogue, compared ordinally.
            var ingredients = new HashSet<string>(StringComparer.Ordinal);
            foreach (ItemEntry entry in m_catalog.GetItems())
            {
                RecipeEntry recipe = m_catalog.FindRecipe(entry.PrefabId);
                if (recipe != null)
                {
                    ingredients.UnionWith(recipe.Ingredients.Select(ingredient => ingredient.PrefabId));
                }
            }

            // Materials items always stay. Any other item stays only when some recipe uses it and
            // the exclusion list does not match it.
            return m_catalog.GetItems().Where(entry => entry.Category == ItemCategory.Materials
                || (ingredients.Contains(entry.PrefabId) && !IngredientFilter.IsExcluded(ExcludedIngredients, entry.PrefabId, entry.Name))).ToList();
        }

        private bool IsFavorite(ItemEntry entry)
        {
            return Favorites != null && Favorites.IsItemFavorite(entry.PrefabId);
        }

        private void ChooseCategory(ItemCategory category, ItemSubcategory subcategory)
        {
            m_category = category;
            m_subcategory = subcategory;
            Refresh();
        }

        private void Select(ItemEntry entry)
        {
            m_selected = entry;
            // Each selection starts again at quality 1 and variant 0, so choices from the previous
            // item never carry over; Choose does the refresh.
            Choose(1, 0);
        }

        private void Choose(int quality, int variant)
        {
            m_quality = quality;
            m_variant = variant;
            Refresh();
        }
    }
}

/*
 * Shows the creature catalogue in the shared browser with category, subcategory and faction tabs,
 * a filtered grid and a detail column for level, tamed state, quantity, favourites and drops.
 * Spawning and giving go out through the delegates given to the constructor, which also say
 * whether each is allowed. While the grid is built, cells whose picture is not cached are queued,
 * and Update fills them a few per frame from Images. Update logs the failure summary once the
 * queue first empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VisualItemSpawner.Catalog;
using VisualItemSpawner.Images;
using VisualItemSpawner.Multiplayer;
using VisualItemSpawner.Spawning;

namespace VisualItemSpawner.UI
{
    /// <summary>
    /// The creature browser: category, subcategory and faction tabs, a search, a grid of the
    /// catalogue's creatures with their pictures, and the detail of the selected one, from which it
    /// is spawned in front of the player or its drops are given.
    /// </summary>
    public sealed class CreatureBrowser : BrowserWindow
    {
        /// <summary>Pictures are rendered a few a frame, so opening never renders the whole catalogue at once.</summary>
        private const int PicturesPerFrame = 4;

        private readonly CreatureCatalog m_catalog;
        private readonly Func<SpawnRequest, bool> m_spawnCreature;
        private readonly Func<bool> m_canSpawnCreatures;
        private readonly Func<SpawnDestination, SpawnRequest, bool> m_spawnItem;
        private readonly Func<bool> m_canSpawnItems;
        /// <summary>
        /// Cells still waiting for a picture. The queue is cleared on every grid rebuild, so no
        /// entry outlives the grid it belongs to.
        /// </summary>
        private readonly Queue<(string Id, Image Picture)> m_missingPictures = new Queue<(string Id, Image Picture)>();
        private CreatureCategory m_category = CreatureCategory.All;
        private CreatureSubcategory m_subcategory = CreatureSubcategory.None;
        private string m_faction = "";
        private CreatureEntry m_selected;
        private int m_level = 1;
        /// <summary>
        /// Null until the user picks a tamed state, so Tamed follows TamedByDefault until then;
        /// after the first toggle, the pick holds for the life of the browser.
        /// </summary>
        private bool? m_tamed;
        /// <summary>
        /// Makes the failure summary log once per browser, not every time the queue drains.
        /// </summary>
        private bool m_failuresLogged;

        public CreatureBrowser(CreatureCatalog catalog, Func<SpawnRequest, bool> spawnCreature, Func<bool> canSpawnCreatures, Func<SpawnDestination, SpawnRequest, bool> spawnItem, Func<bool> canSpawnItems)
            : base("Creatures")
        {
            m_catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            m_spawnCreature = spawnCreature;
            m_canSpawnCreatures = canSpawnCreatures;
            m_spawnItem = spawnItem;
            m_canSpawnItems = canSpawnItems;
        }

        public int MaxCreatureLevel { get; set; } = VisProtocol.DefaultMaxCreatureLevel;

        public bool TamedByDefault { get; set; }

        public CreatureImageProvider Images { get; set; }

        private bool Tamed
        {
            get { return m_tamed ?? TamedByDefault; }
        }

        public override void Update()
        {
            base.Update();
            // Without Images the queue is left untouched, and the pictures are rendered once
            // Images is set.
            if (Images == null || m_missingPictures.Count == 0)
            {
                return;
            }

            for (int i = 0; i < PicturesPerFrame && m_missingPictures.Count > 0; i++)
            {
                (string id, Image picture) = m_missingPictures.Dequeue();
                Sprite rendered = Images.GetImage(id);
                // A null sprite leaves the placeholder in place. A cell already destroyed compares
                // equal to null under Unity's equality operator, so it is skipped.
                if (rendered != null && picture != null)
                {
                    picture.sprite = rendered;
                }
            }

            if (m_missingPictures.Count == 0 && !m_failuresLogged)
            {
                m_failuresLogged = true;
                Debug.Log("[VisualItemSpawner] " + Images.DescribeFailures());
            }
        }

        protected override bool CanSpawn()
        {
            return m_canSpawnCreatures();
        }

        protected override string DescribeSuccess(SpawnOutcome outcome)
        {
            SpawnRequest request = outcome.Request;
            // Item results come from GiveDrop and are worded as given.
            if (request?.Kind == SpawnKind.Item)
            {
                return $"given {outcome.Result.DeliveredQuantity} {request.PrefabId}";
            }

            // The server's own words say what it made of the level and the tamed state.
            string message = outcome.Result.Message;
            // A message that starts with "spawned" loses those seven letters and the spaces around
            // what is left. A bare "spawned" leaves nothing, so no comma is added.
            string detail = message.StartsWith("spawned", StringComparison.Ordinal) ? message.Substring(7).Trim() : message;
            string name = m_catalog.Find(request?.PrefabId)?.Name ?? request?.PrefabId;
            return $"spawned {outcome.Result.DeliveredQuantity} {name}" + (detail.Length > 0 ? ", " + detail : "");
        }

        protected override float BuildTabs(float y)
        {
            // Picking a category sets the subcategory back to None but keeps the chosen faction.
            AddTabRow(ref y, CreatureCategoryInfo.All.Select(category => (
                Translate(CreatureCategoryInfo.TranslationKey(category), CreatureCategoryInfo.DisplayName(category)),
                category == m_category,
                (Action)(() => Choose(category, CreatureSubcategory.None, m_faction)))));
            AddTabRow(ref y, CreatureSubcategoryInfo.For(m_category).Select(subcategory => (
                Translate(CreatureSubcategoryInfo.TranslationKey(subcategory), CreatureSubcategoryInfo.DisplayName(subcategory)),
                subcategory == m_subcategory,
                (Action)(() => Choose(m_category, subcategory, m_faction)))));
            // Faction tabs come from the catalogue: each non-empty faction once, in ordinal order,
            // after an "All factions" tab whose value is the empty string.
            IEnumerable<string> factions = m_catalog.GetItems().Select(entry => entry.Faction).Where(faction => faction.Length > 0).Distinct().OrderBy(faction => faction, StringComparer.Ordinal);
            AddTabRow(ref y, new[] { "" }.Concat(factions).Select(faction => (
                faction.Length == 0 ? "All factions" : CreatureFactionInfo.DisplayName(faction),
                faction == m_faction,
                (Action)(() => Choose(m_category, m_subcategory, faction)))));
            return y;
        }

        protected override void BuildGrid()
        {
            // The selection is looked up again by id, so it follows a rebuilt catalogue and
            // becomes null when the creature is no longer there.
            m_selected = m_selected == null ? null : m_catalog.Find(m_selected.Id);
            m_missingPictures.Clear();
            List<CreatureEntry> shown = CreatureFilter.Apply(m_catalog.GetItems(), m_query, m_category, m_subcategory, m_faction);
            if (m_favoritesOnly)
            {
                shown.RemoveAll(entry => !IsFavorite(entry));
            }

            for (int i = 0; i < shown.Count; i++)
            {
                CreatureEntry entry = shown[i];
                Sprite picture = null;
                bool cached = Images != null && Images.TryGetImage(entry.Id, out picture);
                Image cell = AddCell(i, entry.Name, picture, IsFavorite(entry), entry == m_selected, () => Select(entry));
                // A cell whose picture is not cached keeps the placeholder and waits in the queue
                // for Update to render it.
                if (!cached)
                {
                    m_missingPictures.Enqueue((entry.Id, cell));
                }
            }
        }

        protected override void BuildDetail()
        {
            float y = 0f;
            if (m_selected == null)
            {
                AddDetailText(ref y, "Select a creature.");
                return;
            }

            CreatureEntry creature = m_selected;
            AddDetailText(ref y, creature.Name, 22f);
            AddDetailText(ref y, $"Health {creature.Health:0.#}");
            AddDetailText(ref y, "Faction: " + CreatureFactionInfo.DisplayName(creature.Faction));
            if (!string.IsNullOrEmpty(creature.Group))
            {
                AddDetailText(ref y, "Group: " + CreatureBiomeInfo.DisplayName(creature.Group));
            }

            if (creature.IsBoss)
            {
                AddDetailText(ref y, "Boss");
            }

            if (creature.IsTameable)
            {
                AddDetailText(ref y, "Tameable");
            }

            foreach (CreatureDropInfo drop in creature.Drops)
            {
                AddDetailButton(0f, y, 330f, $"Drop: {drop.Amount} x {drop.PrefabId}", () => GiveDrop(drop));
                y += 30f;
            }

            // m_level can be above a lowered MaxCreatureLevel, so it is clamped here. With a
            // maximum of 3, "Level +" at 3 asks for 4 and ChooseLevel brings it back to 3.
            int level = Mathf.Clamp(m_level, 1, MaxCreatureLevel);
            AddDetailButton(0f, y, 100f, "Level -", () => ChooseLevel(level - 1));
            AddDetailButton(110f, y, 100f, "Level +", () => ChooseLevel(level + 1));
            y += 32f;
            AddDetailText(ref y, $"Level {level}: {VisProtocol.DescribeCreatureLevel(level)}", 14f);
            if (creature.IsTameable)
            {
                AddDetailButton(0f, y, 160f, Tamed ? "Tamed: yes" : "Tamed: no", () =>
                {
                    // Flips the value currently in effect, so when TamedByDefault is true the
                    // first press stores false.
                    m_tamed = !Tamed;
                    Refresh();
                });
                y += 32f;
            }

            AddQuantityField(ref y);
            AddFavoriteButton(ref y, IsFavorite(creature), () =>
            {
                Favorites?.SetCreatureFavorite(creature.Id, !IsFavorite(creature));
                FavoriteToggled();
            });
            AddSpawnRow(ref y, ("Spawn", Spawn));
        }

        private void Spawn()
        {
            // Permission is checked again because it can change between drawing the row and the
            // click.
            if (m_selected == null || !m_canSpawnCreatures())
            {
                return;
            }

            // The tamed flag is sent only for tameable creatures, whatever the toggle holds.
            m_spawnCreature(new SpawnRequest
            {
                PrefabId = m_selected.Id,
                Quantity = Quantity,
                Level = Mathf.Clamp(m_level, 1, MaxCreatureLevel),
                Tamed = Tamed && m_selected.IsTameable,
                Kind = SpawnKind.Creature,
                Destination = SpawnDestination.Ground
            });
        }

        private void GiveDrop(CreatureDropInfo drop)
        {
            // A drop is an item, so it is allowed by the item permission, not by the creature
            // permission that the spawn row shows. Its amount comes from the drop, not from the
            // quantity field.
            if (!m_canSpawnItems())
            {
                return;
            }

            m_spawnItem(SpawnDestination.Inventory, new SpawnRequest
            {
                PrefabId = drop.PrefabId,
                Quantity = drop.Amount,
                Destination = SpawnDestination.Inventory,
                Kind = SpawnKind.Item
            });
        }

        private bool IsFavorite(CreatureEntry entry)
        {
            return Favorites != null && Favorites.IsCreatureFavorite(entry.Id);
        }

        private void Choose(CreatureCategory category, CreatureSubcategory subcategory, string faction)
        {
            m_category = category;
            m_subcategory = subcategory;
            m_faction = faction;
            Refresh();
        }

        private void ChooseLevel(int level)
        {
            m_level = Mathf.Clamp(level, 1, MaxCreatureLevel);
            Refresh();
        }

        private void Select(CreatureEntry entry)
        {
            m_selected = entry;
            Refresh();
        }
    }
}

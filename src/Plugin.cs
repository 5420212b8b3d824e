/*
 * Runs the mod inside the game: Awake reads and clamps the settings, and Update then drives
 * everything each frame while the mod is enabled. Each frame, Update first lets EnsureServices
 * build the catalogues, spawn services and network once an item database exists, and the two
 * browsers once a local player exists. It then ticks the network, checks for stale catalogues and
 * handles the two hotkeys. The browsers are given Spawn and SpawnCreature as callbacks, which hand
 * requests to the network, and results and server limits come back through the OnOutcome and
 * OnWelcome handlers. Teardown releases what was built, and a later frame rebuilds it when the
 * conditions hold again.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VisualItemSpawner.Catalog;
using VisualItemSpawner.Images;
using VisualItemSpawner.Multiplayer;
using VisualItemSpawner.Patches;
using VisualItemSpawner.Spawning;
using VisualItemSpawner.UI;

namespace VisualItemSpawner
{
    /// <summary>
    /// The plugin's identifier is the protocol's mod identifier, and the same string names the
    /// Harmony instance created in Awake, so UnpatchSelf removes the patches made under that
    /// identifier.
    /// </summary>
    [BepInPlugin(PluginGuid, "Visual Item Spawner", PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = VisProtocol.ModGuid;
        public const string PluginVersion = ModVersion.Value;
        /// <summary>
        /// Section under which earlier configs stored every setting. BindSetting reads it once per
        /// key and then removes the key.
        /// </summary>
        private const string LegacyConfigSection = "VisualItemSpawner";

        private Harmony m_harmony;
        private GameItemCatalog m_catalog;
        private GameItemImageProvider m_images;
        private LocalSpawnService m_spawnService;
        private CreatureCatalog m_creatureCatalog;
        private CreatureSpawnService m_creatureSpawnService;
        private CreatureImageProvider m_creatureImages;
        private VisNetwork m_network;
        private ItemBrowser m_browser;
        private CreatureBrowser m_creatureBrowser;
        private FavoritesStore m_favorites;
        /// <summary>
        /// Set on the first attempt at the display-name migration. Teardown resets neither this
        /// flag nor the favourites store, so the conversion runs at most once per plugin instance.
        /// </summary>
        private bool m_favoritesMigrated;
        private KeyCode m_toggleKey = KeyCode.F6;
        private KeyCode m_creatureToggleKey = KeyCode.F7;
        /// <summary>
        /// True only when BrowserPatches.Apply reported at least one applied patch. OnDestroy
        /// unpatches only in that case.
        /// </summary>
        private bool m_patched;
        /// <summary>
        /// Gate for Update. It becomes true at the end of Awake when the mod is enabled, and false
        /// for the rest of the session when service setup throws.
        /// </summary>
        private bool m_running;
        /// <summary>
        /// Real time of the last catalogue check in seconds. Starting at zero means no check passes
        /// the five-second gate before five seconds of real time have gone by since startup.
        /// </summary>
        private double m_lastCatalogCheck;

        /// <summary>
        /// These hold their defaults until Awake, when the mod is enabled, overwrites them with
        /// clamped settings. CreateServices and the browsers read these copies rather than the
        /// config entries, so a changed entry takes effect only after a restart.
        /// </summary>
        private int m_maxQuantity = VisProtocol.DefaultMaxQuantityPerRequest;
        private bool m_allowInventory = true;
        private bool m_allowGround = true;
        private bool m_markAsCheated;
        private bool m_allowNonAdminItems;
        private int m_nonAdminMaxQuantity = VisProtocol.DefaultNonAdminMaxQuantityPerRequest;
        private string m_excludedIngredientNames = "";
        private bool m_creaturesTamedByDefault;
        private string m_excludedCreatureNames = "";
        private string m_includedItemPrefabs = "";
        private string m_excludedItemPrefabs = "";
        private int m_maxCreatureLevel = VisProtocol.DefaultMaxCreatureLevel;
        private int m_maxCreaturesInArea = CreatureAreaLimit.DefaultMaximum;
        private bool m_allowNonAdminCreatures;
        private int m_nonAdminMaxCreatureLevel = VisProtocol.DefaultNonAdminMaxCreatureLevel;
        private int m_requestsPerWindow = 20;
        private float m_rateWindowSeconds = 5f;
        private float m_helloRetrySeconds = 2f;
        private float m_helloTimeoutSeconds = 15f;

        private void Awake()
        {
            // Runs before any setting is bound, so a migrated config is reloaded before
            // BindSetting reads it and its values are picked up.
            MigrateLegacyFiles();

            // The configuration window orders categories and entries alphabetically. An existing file keeps settings in a legacy section, so each one is rebound under a name that sorts into a clear group and nothing the player set is lost.
            bool enabled = BindSetting("01 - General", "Enabled", true, "Enable this mod.");
            // Key names stay strings here and are parsed after saving, so an unrecognised name is
            // kept in the file as written while the hotkey falls back to its default.
            string toggleName = BindSetting("02 - Browser", "ToggleKey", "F6", "Client item browser hotkey.");
            string creatureName = BindSetting("02 - Browser", "CreatureToggleKey", "F7", "Client creature browser hotkey.");

            // These raw values are used only after the clamping below. The file keeps whatever the
            // player typed, and out-of-range entries are corrected in memory on each start.
            int maxQuantity = BindSetting("04 - Server spawning", "MaxQuantityPerRequest", VisProtocol.DefaultMaxQuantityPerRequest, "Server maximum quantity per request, 1 to 1000.");
            bool allowInventory = BindSetting("04 - Server spawning", "AllowInventory", true, "Allow giving inventory items. Server authoritative.");
            bool allowGround = BindSetting("04 - Server spawning", "AllowGround", true, "Allow ground item drops. Server authoritative.");
            bool markAsCheated = BindSetting("04 - Server spawning", "MarkItemsAsCheated", false, "Mark delivered items as cheated. Set consistently on client and server.");
            bool allowNonAdminItems = BindSetting("05 - Server permissions", "AllowNonAdminItems", false, "Allow non-admin players to spawn items. Default false.");
            int nonAdminMaxQuantity = BindSetting("05 - Server permissions", "NonAdminMaxQuantityPerRequest", VisProtocol.DefaultNonAdminMaxQuantityPerRequest, "Non-admin quantity ceiling. Cannot exceed server maximum.");
            string excludedIngredients = BindSetting("02 - Browser", "ExcludedIngredientNames", "idol", "Client comma-separated ingredient name exclusions.");
            bool creaturesTamed = BindSetting("02 - Browser", "CreaturesTamedByDefault", false, "Client default for the tamed toggle.");
            string excludedCreatures = BindSetting("03 - Catalog", "ExcludedCreatureNames", "", "Comma-separated creature exclusions. Use matching client/server values.");
            int maxCreatureLevel = BindSetting("04 - Server spawning", "MaxCreatureLevel", VisProtocol.DefaultMaxCreatureLevel, "Server creature level ceiling, 1 to 50.");
            bool allowNonAdminCreatures = BindSetting("05 - Server permissions", "AllowNonAdminCreatures", false, "Allow non-admin players to spawn creatures. Default false.");
            int nonAdminMaxCreatureLevel = BindSetting("05 - Server permissions", "NonAdminMaxCreatureLevel", VisProtocol.DefaultNonAdminMaxCreatureLevel, "Non-admin level ceiling. Cannot exceed server maximum.");
            string includedItems = BindSetting("03 - Catalog", "IncludedItemPrefabs", "", "Exact comma-separated prefab IDs that bypass NPC equipment exclusions. Does not bypass internal-data filtering or spawn permissions. Match client/server values.");
            string excludedItems = BindSetting("03 - Catalog", "ExcludedItemPrefabs", "", "Exact comma-separated prefab IDs to exclude. Takes precedence over included IDs. Match client/server values.");
            int maxCreaturesInArea = BindSetting("04 - Server spawning", "MaxCreaturesInArea", CreatureAreaLimit.DefaultMaximum, "Maximum living non-player creatures within 50 metres of each spawn position, including the full batch. Counts wild, tamed, summoned, NPCs and bosses. Applies to admins too. 0 disables. Server authoritative.");
            int requestsPerWindow = BindSetting("06 - Network", "RequestsPerWindow", 20, "Server requests allowed per player per rate-limit window, 1 to 200.");
            float rateWindowSeconds = BindSetting("06 - Network", "RateWindowSeconds", 5f, "Server rate-limit window in seconds, 1 to 60.");
            float helloRetrySeconds = BindSetting("06 - Network", "HandshakeRetrySeconds", 2f, "Client handshake retry interval in seconds, 1 to 10.");
            float helloTimeoutSeconds = BindSetting("06 - Network", "HandshakeTimeoutSeconds", 15f, "Client time before showing missing-server-support warning, 5 to 120 seconds. Retries continue.");
            // A single save after all bindings writes the new sections, with legacy values carried
            // over and the legacy keys removed.
            Config.Save();

            // Parsed even when the mod is disabled, though Update never reaches the key checks in
            // that case.
            m_toggleKey = ParseKey(toggleName, KeyCode.F6);
            m_creatureToggleKey = ParseKey(creatureName, KeyCode.F7);
            // A disabled mod returns before patching and before m_running is set, so Update does
            // nothing and no services are ever built.
            if (!enabled)
            {
                Logger.LogInfo("Visual Item Spawner is disabled in the configuration.");
                return;
            }

            // Patches are applied before the settings are copied. The two callbacks route Apply's
            // messages to the plugin log, and m_patched records whether at least one patch was
            // applied.
            m_harmony = new Harmony(PluginGuid);
            int applied = BrowserPatches.Apply(m_harmony, message => Logger.LogInfo(message), message => Logger.LogError(message));
            m_patched = applied > 0;

            // Each ceiling is clamped to its allowed range. The non-admin limits come after the
            // server ones because their upper bound is the clamped server value: with a server
            // maximum of 100 and a non-admin setting of 500, the non-admin limit becomes 100, and
            // a non-admin setting of 0 becomes 1.
            m_maxQuantity = Mathf.Clamp(maxQuantity, 1, VisProtocol.AbsoluteMaxQuantity);
            m_allowInventory = allowInventory;
            m_allowGround = allowGround;
            m_markAsCheated = markAsCheated;
            m_allowNonAdminItems = allowNonAdminItems;
            m_nonAdminMaxQuantity = Mathf.Clamp(nonAdminMaxQuantity, 1, m_maxQuantity);
            m_excludedIngredientNames = excludedIngredients;
            m_creaturesTamedByDefault = creaturesTamed;
            m_excludedCreatureNames = excludedCreatures;
            m_includedItemPrefabs = includedItems;
            m_excludedItemPrefabs = excludedItems;
            m_maxCreatureLevel = Mathf.Clamp(maxCreatureLevel, VisProtocol.MinCreatureLevel, VisProtocol.AbsoluteMaxCreatureLevel);
            // Only negative counts are corrected here, so -3 becomes 0 while any positive count
            // passes unchanged.
            m_maxCreaturesInArea = Math.Max(0, maxCreaturesInArea);
            m_allowNonAdminCreatures = allowNonAdminCreatures;
            m_nonAdminMaxCreatureLevel = Mathf.Clamp(nonAdminMaxCreatureLevel, 1, m_maxCreatureLevel);
            // The network values have fixed ranges of their own: a rate window of 0.5 seconds
            // becomes 1, and a handshake timeout of 200 seconds becomes 120.
            m_requestsPerWindow = Mathf.Clamp(requestsPerWindow, 1, 200);
            m_rateWindowSeconds = Mathf.Clamp(rateWindowSeconds, 1f, 60f);
            m_helloRetrySeconds = Mathf.Clamp(helloRetrySeconds, 1f, 10f);
            m_helloTimeoutSeconds = Mathf.Clamp(helloTimeoutSeconds, 5f, 120f);
            // Set last, so Update starts work only after every field above holds its clamped
            // value.
            m_running = true;
            Logger.LogInfo($"Visual Item Spawner {PluginVersion} loaded (protocol {VisProtocol.Version}). Toggle key: {m_toggleKey}. Creature key: {m_creatureToggleKey}.");
        }

        // Reads a value from the named section, falling back to the legacy setting section so existing player configurations carry over, then writes it under the new name and forgets the old one.
        private T BindSetting<T>(string section, string key, T fallback, string description)
        {
            // The legacy binding yields the value stored under the legacy section if the file has
            // one, and otherwise the fallback.
            ConfigEntry<T> previous = Config.Bind(LegacyConfigSection, key, fallback);
            // That value is only the default of the new entry, so a value already saved under the
            // new section wins over the legacy one. With a legacy ToggleKey of F9 and no new
            // entry, the new entry becomes F9.
            ConfigEntry<T> entry = Config.Bind(section, key, previous.Value, description + " Restart required.");
            // Removes the legacy entry so the next save does not write the key back under the old
            // section.
            Config.Remove(new ConfigDefinition(LegacyConfigSection, key));
            return entry.Value;
        }

        /// <summary>
        /// Subscribed here and removed in OnDisable, so the handler is attached only while the
        /// plugin is enabled.
        /// </summary>
        private void OnEnable()
        {
            Localization.OnLanguageChange += OnLanguageChange;
        }

        private void OnDisable()
        {
            Localization.OnLanguageChange -= OnLanguageChange;
            // Releases the services built while the plugin was enabled. If the plugin is enabled
            // again and still running, EnsureServices rebuilds them on the next frame.
            Teardown();
        }

        private void Update()
        {
            if (!m_running)
            {
                return;
            }

            try
            {
                // A failure here stops the mod for the rest of the session instead of retrying it
                // every frame.
                EnsureServices();
            }
            catch (Exception exception)
            {
                Logger.LogError($"Service setup failed: {exception}");
                m_running = false;
                return;
            }

            if (m_network != null)
            {
                try
                {
                    // A network failure is logged and the frame continues, so one failed tick does
                    // not stop the browsers or the catalogue checks.
                    m_network.Tick();
                }
                catch (Exception exception)
                {
                    Logger.LogError($"Network tick failed: {exception}");
                }
            }

            // Called every frame, but it returns early unless a catalogue exists and its
            // five-second gate has passed.
            MaybeRebuildCatalog();

            // Without the item browser neither hotkey is handled, the creature key included.
            if (m_browser == null)
            {
                return;
            }

            // Only one browser is open at a time. Opening this one first closes the creature
            // browser, which clears the input block that opening may then set again.
            if (ZInput.GetKeyDown(m_toggleKey, true))
            {
                if (m_browser.IsOpen)
                {
                    CloseBrowser();
                }
                else
                {
                    if (m_creatureBrowser != null && m_creatureBrowser.IsOpen)
                    {
                        CloseCreatureBrowser();
                    }

                    m_browser.Open();
                    // Open can leave the browser closed, so input is blocked only when the browser
                    // ends up open.
                    if (m_browser.IsOpen)
                    {
                        InputBlock.Set(true);
                    }
                }
            }

            if (m_browser.IsOpen)
            {
                // An exception during the browser's update closes it, which also clears the input
                // block.
                try
                {
                    m_browser.Update();
                }
                catch (Exception exception)
                {
                    Logger.LogError($"Browser update failed: {exception}");
                    CloseBrowser();
                }
            }

            // The creature key follows the same rule: the item browser is closed before the
            // creature browser opens.
            if (ZInput.GetKeyDown(m_creatureToggleKey, true))
            {
                if (m_creatureBrowser != null && m_creatureBrowser.IsOpen)
                {
                    CloseCreatureBrowser();
                }
                else
                {
                    if (m_browser.IsOpen)
                    {
                        CloseBrowser();
                    }

                    OpenCreatureBrowser();
                }
            }

            // Checked after the key handling, so a browser opened in this frame gets its first
            // update in the same frame.
            if (m_creatureBrowser != null && m_creatureBrowser.IsOpen)
            {
                try
                {
                    m_creatureBrowser.Update();
                }
                catch (Exception exception)
                {
                    Logger.LogError($"Creature browser update failed: {exception}");
                    CloseCreatureBrowser();
                }
            }
        }

        private void OnDestroy()
        {
            // Teardown runs first, so the browsers and the network are released before the patches
            // are removed.
            Teardown();
            if (m_patched && m_harmony != null)
            {
                // Patches are removed only when some were applied, and the flag is then cleared so
                // a later call does not unpatch again.
                m_harmony.UnpatchSelf();
                m_patched = false;
            }

            m_harmony = null;
        }

        private void CloseBrowser()
        {
            m_browser?.Close();
            // The block is cleared even when no browser exists or the browser was already closed.
            InputBlock.Set(false);
        }

        private void OpenCreatureBrowser()
        {
            // Nothing happens before a local player exists, because the creature browser is built
            // only then.
            if (m_creatureBrowser == null)
            {
                return;
            }

            m_creatureBrowser.Open();
            if (m_creatureBrowser.IsOpen)
            {
                InputBlock.Set(true);
            }
        }

        private void CloseCreatureBrowser()
        {
            m_creatureBrowser?.Close();
            InputBlock.Set(false);
        }

        // Creates the catalogue and the network once an item database exists, and creates the browsers once a local player exists. Before that it does nothing, so no snapshot is taken while the game is still starting.
        private void EnsureServices()
        {
            // When the item database is gone, everything built from it is torn down, and the next
            // frame that has a database builds it afresh.
            if (ObjectDB.instance == null)
            {
                if (m_spawnService != null || m_browser != null)
                {
                    Teardown();
                }

                return;
            }

            if (m_spawnService == null)
            {
                // m_spawnService stands for the whole service set, because CreateServices builds
                // all of the services together and Teardown clears them together.
                CreateServices();
            }

            if (m_favorites == null)
            {
                // Loaded once and kept across teardowns, so browsers rebuilt later use the same
                // store.
                m_favorites = LoadFavorites();
            }

            // Favourites saved by an earlier version are stored by display name. Every item carrying such a name is marked by its prefab id, then the old display-name entries are dropped.
            if (!m_favoritesMigrated && m_favorites != null && m_catalog != null && m_catalog.GetItems().Count > 0)
            {
                // The flag is set before any conversion, so a migration that converts nothing is
                // not retried.
                m_favoritesMigrated = true;
                bool converted = false;
                foreach (ItemEntry item in m_catalog.GetItems())
                {
                    string displayName = m_catalog.GetSharedData(item.PrefabId)?.m_name;
                    if (!string.IsNullOrEmpty(displayName) && m_favorites.IsItemFavorite(displayName))
                    {
                        m_favorites.SetItemFavorite(item.PrefabId, true);
                        converted = true;
                    }
                }

                if (converted)
                {
                    // A second pass clears the old names only after every conversion is done. It
                    // skips any name equal to its prefab id, because clearing that name would undo
                    // the mark just set. An item with prefab id Sword and display name Sword stays
                    // a favourite, while one with display name Old Sword loses only its Old Sword
                    // entry.
                    foreach (ItemEntry item in m_catalog.GetItems())
                    {
                        string displayName = m_catalog.GetSharedData(item.PrefabId)?.m_name;
                        if (!string.IsNullOrEmpty(displayName) && displayName != item.PrefabId)
                        {
                            m_favorites.SetItemFavorite(displayName, false);
                        }
                    }

                    // Saved only when something changed, so an untouched favourites file is not
                    // rewritten.
                    SaveFavorites();
                }
            }

            bool hasLocalPlayer = Player.m_localPlayer != null;
            // The browsers exist only while a local player exists and are released when the player
            // goes away. The check repeats every frame.
            if (hasLocalPlayer && m_browser == null)
            {
                m_images = new GameItemImageProvider();
                // The quantity ceiling prefers a positive value sent by the server and otherwise
                // uses the local spawn service's ceiling. A null network compares as not greater
                // than zero, so it also gives the local value.
                m_browser = new ItemBrowser(m_catalog, m_images, Spawn, CanSpawnItems)
                {
                    MaxQuantityPerRequest = m_network?.ServerMaxQuantity > 0 ? m_network.ServerMaxQuantity : m_spawnService.MaxQuantityPerRequest
                };
                // A lambda is evaluated each time the browser calls it, so the reason follows the
                // network's current state.
                m_browser.UnavailableReason = () => m_network?.ItemUnavailableReason ?? "Network services unavailable.";
                m_browser.Favorites = m_favorites;
                m_browser.FavoritesChanged += SaveFavorites;
                // The list is split on commas with empty pieces dropped but not trimmed.
                // idol,,bone gives idol and bone, while "idol, bone" keeps a leading space in the
                // second piece.
                m_browser.ExcludedIngredients = m_excludedIngredientNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                m_browser.Closed += OnBrowserClosed;
                Logger.LogInfo($"Browser ready with {m_catalog.GetItems().Count} items.");
                Logger.LogInfo(m_images.Diagnose(m_catalog.GetItems()));
            }
            else if (!hasLocalPlayer && m_browser != null)
            {
                ReleaseBrowser();
            }

            if (hasLocalPlayer && m_creatureBrowser == null)
            {
                // Creature images survive the release of the creature browser and are reused here.
                // Only Teardown disposes them.
                m_creatureImages = m_creatureImages ?? new CreatureImageProvider(m_creatureCatalog);
                // The creature browser receives both spawn callbacks, so it can send item requests
                // as well as creature requests. Its level ceiling prefers a positive server value
                // and otherwise uses the local setting.
                m_creatureBrowser = new CreatureBrowser(m_creatureCatalog, SpawnCreature, CanSpawnCreatures, Spawn, CanSpawnItems)
                {
                    MaxQuantityPerRequest = m_network?.ServerMaxQuantity > 0 ? m_network.ServerMaxQuantity : m_creatureSpawnService.MaxQuantityPerRequest,
                    TamedByDefault = m_creaturesTamedByDefault,
                    MaxCreatureLevel = m_network?.ServerMaxCreatureLevel > 0 ? m_network.ServerMaxCreatureLevel : m_maxCreatureLevel
                };
                m_creatureBrowser.UnavailableReason = () => m_network?.CreatureUnavailableReason ?? "Network services unavailable.";
                m_creatureBrowser.Images = m_creatureImages;
                m_creatureBrowser.Favorites = m_favorites;
                m_creatureBrowser.FavoritesChanged += SaveFavorites;
                m_creatureBrowser.Closed += OnBrowserClosed;
                Logger.LogInfo($"Creature browser ready with {m_creatureCatalog.GetItems().Count} creatures.");
            }
            else if (!hasLocalPlayer && m_creatureBrowser != null)
            {
                ReleaseCreatureBrowser();
            }
        }

        private void ReleaseBrowser()
        {
            if (m_browser == null)
            {
                return;
            }

            // The handlers come off before Dispose, so the old browser can no longer raise Closed
            // or FavoritesChanged into the plugin. The item images are cleared with the browser
            // because the next browser is given a new provider.
            m_browser.Closed -= OnBrowserClosed;
            m_browser.FavoritesChanged -= SaveFavorites;
            m_browser.Dispose();
            m_browser = null;
            m_images?.Clear();
            m_images = null;
            // A released browser cannot raise Closed any more, so the block is cleared here.
            InputBlock.Set(false);
        }

        private void ReleaseCreatureBrowser()
        {
            if (m_creatureBrowser == null)
            {
                return;
            }

            // Unlike the item browser's release, this one keeps the creature images so the next
            // creature browser can reuse them.
            m_creatureBrowser.Closed -= OnBrowserClosed;
            m_creatureBrowser.FavoritesChanged -= SaveFavorites;
            m_creatureBrowser.Dispose();
            m_creatureBrowser = null;
            InputBlock.Set(false);
        }

        private void ReleaseCreatureImages()
        {
            if (m_creatureImages == null)
            {
                return;
            }

            m_creatureImages.Dispose();
            m_creatureImages = null;
        }

        /// <summary>
        /// Either browser closing on its own clears the input block.
        /// </summary>
        private void OnBrowserClosed()
        {
            InputBlock.Set(false);
        }

        // Carries the settings and the favourites forward from an earlier identifier that prefixed the current one.
        private void MigrateLegacyFiles()
        {
            try
            {
                // Only a config without any settings takes the legacy copy, so a player's real settings are never replaced.
                if (Config.Count == 0 && LegacyFileMigration.CopySingle(Paths.ConfigPath, "*.visualitemspawner.cfg", Config.ConfigFilePath, replaceEmptyConfig: true))
                {
                    Config.Reload();
                    Logger.LogInfo("Existing configuration migrated to the new mod identifier.");
                }

                // Favourites are copied only when the new favourites file does not exist yet and
                // exactly one other legacy file matches.
                if (LegacyFileMigration.CopySingle(Paths.ConfigPath, "*.visualitemspawner.favorites.json", FavoritesPath()))
                {
                    Logger.LogInfo("Existing favorites migrated to the new mod identifier.");
                }
            }
            catch (Exception exception)
            {
                // A failed migration only produces a warning, and startup continues with whatever
                // files are in place.
                Logger.LogWarning("Legacy file migration failed: " + exception.Message);
            }
        }

        private static string FavoritesPath()
        {
            // One fixed name in the config folder serves loading, saving and the migration target.
            return Path.Combine(Paths.ConfigPath, "visualitemspawner.favorites.json");
        }

        // A missing or unreadable file starts empty.
        private FavoritesStore LoadFavorites()
        {
            try
            {
                string path = FavoritesPath();
                if (File.Exists(path))
                {
                    return FavoritesStore.FromJson(File.ReadAllText(path));
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Favorites could not be loaded, starting empty: " + exception.Message);
            }

            return new FavoritesStore();
        }

        private void SaveFavorites()
        {
            try
            {
                if (m_favorites != null)
                {
                    // The whole store is rewritten on each change. A failed write is logged and
                    // leaves the favourites in memory as they are.
                    File.WriteAllText(FavoritesPath(), m_favorites.ToJson());
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Favorites could not be saved: " + exception.Message);
            }
        }

        private void CreateServices()
        {
            // The catalogues are built first because both spawn services, and through them the
            // network, are built on top of them.
            m_catalog = new GameItemCatalog { IncludedItemPrefabs = m_includedItemPrefabs, ExcludedItemPrefabs = m_excludedItemPrefabs };
            m_catalog.Rebuild();
            LogNpcExclusions();

            m_creatureCatalog = new CreatureCatalog();
            // Creature exclusions are split like the ingredient list: empty pieces are dropped and
            // spaces are kept.
            m_creatureCatalog.SetExcludedNameParts(m_excludedCreatureNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            m_creatureCatalog.Rebuild();

            m_spawnService = new LocalSpawnService(m_catalog)
            {
                MaxQuantityPerRequest = m_maxQuantity,
                AllowInventory = m_allowInventory,
                AllowGround = m_allowGround,
                MarkItemsAsCheated = m_markAsCheated
            };
            m_creatureSpawnService = new CreatureSpawnService(m_creatureCatalog)
            {
                MaxQuantityPerRequest = m_maxQuantity,
                MaxCreatureLevel = m_maxCreatureLevel,
                MaxCreaturesInArea = m_maxCreaturesInArea
            };
            // The network receives both spawn services and the clamped rate limits, and its access
            // policy is filled in after construction.
            m_network = new VisNetwork(m_spawnService, m_creatureSpawnService, m_requestsPerWindow, m_rateWindowSeconds, ackTimeoutSeconds: 15.0)
            {
                ModVersion = PluginVersion,
                HandshakeRetrySeconds = m_helloRetrySeconds,
                HandshakeTimeoutSeconds = m_helloTimeoutSeconds,
                LogInfo = message => Logger.LogInfo(message),
                LogWarning = message => Logger.LogWarning(message)
            };
            // The access policy gets the non-admin limits, which Awake already clamped so they
            // cannot exceed the server limits.
            m_network.AccessPolicy.AllowNonAdminItems = m_allowNonAdminItems;
            m_network.AccessPolicy.NonAdminMaxQuantityPerRequest = m_nonAdminMaxQuantity;
            m_network.AccessPolicy.AllowNonAdminCreatures = m_allowNonAdminCreatures;
            m_network.AccessPolicy.NonAdminMaxCreatureLevel = m_nonAdminMaxCreatureLevel;
            // Teardown removes these two handlers before the network shuts down.
            m_network.OnOutcome += OnSpawnOutcome;
            m_network.OnWelcome += ApplyServerLimits;
            // These summaries are logged each time the services are built, so they repeat after
            // every teardown and rebuild.
            Logger.LogInfo($"Item database ready with {m_catalog.GetItems().Count} items ({m_catalog.LastUnlistedCount} engine data and furniture entries not listed, {m_catalog.LastExcludedCount} NPC/configured items and build pieces excluded, {m_catalog.LastDuplicateCount} duplicate names disambiguated).");
            Logger.LogInfo("prefab components: " + m_catalog.LastSignalSummary);
            Logger.LogInfo("internal entries recognised and not listed: " + m_catalog.DescribeInternals(40));
            Logger.LogInfo("duplicate names shown with their id: " + m_catalog.DescribeHiddenDuplicates());
            Logger.LogInfo("armor sets: " + m_catalog.DescribeSets(12));
            Logger.LogInfo("prefabs not named after their item: " + m_catalog.DescribeNameMismatches());
            Logger.LogInfo($"creature database ready with {m_creatureCatalog.GetItems().Count} creatures ({m_creatureCatalog.LastDisabledCount} disabled in the scene, {m_creatureCatalog.LastExcludedCount} excluded by name, {m_creatureCatalog.UntameableCount} untameable).");
            Logger.LogInfo("creature name exclusions: " + m_creatureCatalog.DescribeExclusions());
            Logger.LogInfo("spirit group members: " + m_creatureCatalog.DescribeSpirit(40));
            Logger.LogInfo("creature categories: " + m_creatureCatalog.DescribeCategories());
            Logger.LogInfo("creature factions: " + m_creatureCatalog.DescribeFactions());
            Logger.LogInfo($"creature level range: 1 to {m_maxCreatureLevel}.");
            Logger.LogInfo("non-admin item access: " + (m_allowNonAdminItems ? $"allowed up to {m_nonAdminMaxQuantity} per request" : "denied") + ".");
            Logger.LogInfo("non-admin creature access: " + (m_allowNonAdminCreatures ? $"allowed up to level {m_nonAdminMaxCreatureLevel}" : "denied") + ".");
            // The warning appears only when some prefab names are shared by more than one
            // creature.
            if (m_creatureCatalog.DuplicateIdCount > 0)
            {
                Logger.LogWarning($"[VisualItemSpawner] {m_creatureCatalog.DuplicateIdCount} prefab names are used by more than one creature, so they share a picture and a spawn target: {m_creatureCatalog.DescribeDuplicateIds(40)}");
            }

            Logger.LogInfo("untameable creatures: " + m_creatureCatalog.DescribeUntameable(40));
        }

        private void Teardown()
        {
            // Each browser is closed before it is released so its input block is cleared. The
            // creature images go last because the creature browser used them.
            CloseBrowser();
            ReleaseBrowser();
            CloseCreatureBrowser();
            ReleaseCreatureBrowser();
            ReleaseCreatureImages();
            // The handlers come off before Shutdown, so those handlers no longer reach the plugin
            // fields that are cleared below.
            if (m_network != null)
            {
                m_network.OnOutcome -= OnSpawnOutcome;
                m_network.OnWelcome -= ApplyServerLimits;
                m_network.Shutdown();
                m_network = null;
            }

            // Clearing m_spawnService makes EnsureServices call CreateServices again on a later
            // frame. The favourites and their migration flag are kept.
            m_spawnService = null;
            m_creatureSpawnService = null;
            m_catalog = null;
            m_creatureCatalog = null;
        }

        private void LogNpcExclusions()
        {
            // Does nothing before the item catalogue exists.
            if (m_catalog == null)
            {
                return;
            }

            Logger.LogInfo($"NPC/configured item exclusions: {m_catalog.LastNpcExclusions.Count}.");
            foreach (string item in m_catalog.LastNpcExclusions)
            {
                Logger.LogInfo("Item excluded: " + item);
            }
        }

        // Checks at most every five seconds and rebuilds the item catalogue, the recipe index or the creature catalogue only when they are out of date.
        private void MaybeRebuildCatalog()
        {
            // recipesStale is true whenever an item catalogue exists. With a catalogue present the
            // five-second gate is therefore always reached, and RefreshRecipesIfStale decides
            // whether the recipes change.
            bool itemsStale = m_catalog != null && !m_catalog.IsUpToDate();
            bool creaturesStale = m_creatureCatalog != null && !m_creatureCatalog.IsUpToDate();
            bool recipesStale = m_catalog != null;
            if (!itemsStale && !creaturesStale && !recipesStale)
            {
                return;
            }

            // Uses real time, which game time scaling does not affect, so the interval holds even
            // when the game is paused.
            double now = Time.realtimeSinceStartupAsDouble;
            if (now - m_lastCatalogCheck < 5.0)
            {
                return;
            }

            // The timestamp moves even when nothing turns out stale, so checks run at most once
            // every five seconds: a check at 12.0 seconds blocks every later check until 17.0.
            m_lastCatalogCheck = now;
            if (itemsStale)
            {
                m_catalog.Rebuild();
                LogNpcExclusions();
                // A rebuilt catalogue leaves the cached item images and the browser's view out of
                // date, so both are reset.
                m_images?.Clear();
                m_browser?.Invalidate();
                Logger.LogInfo("Item catalog rebuilt after an item database change.");
            }

            // The live recipe list can grow while the game loads.
            if (m_catalog != null && m_catalog.RefreshRecipesIfStale())
            {
                m_browser?.Invalidate();
                Logger.LogInfo($"Recipe index rebuilt with {m_catalog.RecipeCount} recipes.");
            }

            if (creaturesStale)
            {
                // Creature images are cleared as well, because they follow the creature catalogue.
                int rebuilt = m_creatureCatalog.Rebuild();
                m_creatureImages?.Clear();
                m_creatureBrowser?.Invalidate();
                Logger.LogInfo($"Creature catalog rebuilt with {rebuilt} creatures. Categories: {m_creatureCatalog.DescribeCategories()}");
                Logger.LogInfo("spirit group: " + m_creatureCatalog.DescribeSpirit(40));
                Logger.LogInfo("creature factions: " + m_creatureCatalog.DescribeFactions());
            }
        }

        private void OnLanguageChange()
        {
            // Runs on every language change, outside the five-second gate, so the catalogues are
            // rebuilt at once. When nothing has been built, the null checks make it do nothing.
            m_catalog?.Rebuild();
            m_images?.Clear();
            m_browser?.Invalidate();
            m_creatureCatalog?.Rebuild();
            m_creatureImages?.Clear();
            m_creatureBrowser?.Invalidate();
        }

        private void OnSpawnOutcome(SpawnOutcome outcome)
        {
            // Absent request parts are logged as ? or 0.
            Logger.LogInfo($"spawn {outcome.Request?.PrefabId ?? "?"} x{outcome.Request?.Quantity ?? 0} -> {outcome.Request?.Destination.ToString() ?? "?"}: {outcome.Result.Status} delivered {outcome.Result.DeliveredQuantity} ({outcome.Result.Message})");
            // Creature outcomes go to the creature browser. Every other outcome, including one
            // without a request, goes to the item browser.
            if (outcome.Request != null && outcome.Request.Kind == SpawnKind.Creature)
            {
                m_creatureBrowser?.ShowOutcome(outcome);
                return;
            }

            m_browser?.ShowOutcome(outcome);
        }

        // Server authority is enforced on the server. These checks remain client-side so the user knows why a request will not be sent.
        private bool CanSpawnItems()
        {
            // A standalone game owns its inventory, so spawning is allowed. A client session waits for the server to decide.
            if (m_network == null)
            {
                return false;
            }

            if (!m_network.IsClientSession)
            {
                return true;
            }

            return m_network.ServerAllowsItems;
        }

        private bool CanSpawnCreatures()
        {
            // Creatures follow the same rule as items, with the server's creature permission
            // deciding in a client session.
            if (m_network == null)
            {
                return false;
            }

            if (!m_network.IsClientSession)
            {
                return true;
            }

            return m_network.ServerAllowsCreatures;
        }

        /// <summary>
        /// The available flag is not read. Limits are taken only when the server sends positive
        /// values, and otherwise the browsers and the spawn service keep their current ones. The
        /// spawn service takes the maximum too, because approved deliveries run through it.
        /// </summary>
        private void ApplyServerLimits(bool available)
        {
            // Nothing is applied once the network has been torn down.
            if (m_network == null)
            {
                return;
            }

            m_spawnService.MaxQuantityPerRequest = m_network.ServerMaxQuantity > 0 ? m_network.ServerMaxQuantity : m_spawnService.MaxQuantityPerRequest;

            // The item browser is invalidated only when its ceiling changes, while the creature
            // browser is invalidated whenever it exists.
            if (m_browser != null && m_network.ServerMaxQuantity > 0)
            {
                m_browser.MaxQuantityPerRequest = m_network.ServerMaxQuantity;
                m_browser.Invalidate();
            }

            if (m_creatureBrowser != null)
            {
                if (m_network.ServerMaxQuantity > 0)
                {
                    m_creatureBrowser.MaxQuantityPerRequest = m_network.ServerMaxQuantity;
                }

                if (m_network.ServerMaxCreatureLevel > 0)
                {
                    m_creatureBrowser.MaxCreatureLevel = m_network.ServerMaxCreatureLevel;
                }

                m_creatureBrowser.Invalidate();
            }
        }

        private bool Spawn(SpawnDestination destination, SpawnRequest request)
        {
            // False means nothing was sent. True means only that the request was handed to the
            // network, and any result is reported later through the network's outcome event.
            if (m_network == null || !CanSpawnItems())
            {
                return false;
            }

            m_network.Send(request);
            return true;
        }

        private bool SpawnCreature(SpawnRequest request)
        {
            // Works like Spawn, but checks the creature permission.
            if (m_network == null || !CanSpawnCreatures())
            {
                return false;
            }

            m_network.Send(request);
            return true;
        }

        private static KeyCode ParseKey(string name)
        {
            return ParseKey(name, KeyCode.F6);
        }

        private static KeyCode ParseKey(string name, KeyCode fallback)
        {
            // Matching ignores case, so f8 gives F8, and an unknown name gives the fallback.
            // Enum.TryParse also accepts a number string and returns the key code with that
            // numeric value.
            return Enum.TryParse(name, true, out KeyCode parsed) ? parsed : fallback;
        }
    }
}

/*
 * Lays out a shared two-column browser on its own overlay canvas and leaves the tab rows, grid
 * cells and detail column to subclasses through BuildTabs, BuildGrid and BuildDetail. The canvas
 * is built on the first Open. After that, a state change either sets the dirty flag or calls
 * Refresh directly. Refresh empties the tab, grid and detail containers, has the subclass fill
 * them again, and moves the search row, grid and detail column down below however many tab rows
 * came out. Update runs any pending refresh and checks spawn permission every frame, swapping the
 * spawn buttons and the unavailable message as that changes. All placement uses top-left
 * coordinates measured downward.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VisualItemSpawner.Catalog;
using VisualItemSpawner.Multiplayer;
using VisualItemSpawner.Patches;
using VisualItemSpawner.Spawning;

namespace VisualItemSpawner.UI
{
    /// <summary>
    /// What the item and creature browsers share: a canvas of their own with a header and close
    /// button, the tab rows, the search field and favourites toggle, the scrolling grid, the
    /// detail column with its quantity field and spawn buttons, and the status line.
    /// </summary>
    public abstract class BrowserWindow : IItemBrowser
    {
        /// <summary>
        /// Sizes are in canvas units. Five 112 columns take 560 of the 600-wide grid column, and
        /// the detail column gets what is left: 960 - 600 - 30 = 330.
        /// </summary>
        private const float PanelWidth = 960f;
        private const float PanelHeight = 660f;
        private const float GridWidth = 600f;
        private const float CellSize = 112f;
        private const int Columns = 5;

        protected readonly FallbackSpriteFactory m_sprites = new FallbackSpriteFactory();
        private readonly string m_title;
        /// <summary>
        /// Null until a build succeeds, and null again after Dispose; IsOpen and Refresh both read
        /// null as not built.
        /// </summary>
        private GameObject m_canvas;
        private RectTransform m_tabs;
        private RectTransform m_grid;
        private RectTransform m_detail;
        private TextMeshProUGUI m_status;
        private RectTransform m_searchRow;
        private Button m_favoritesToggle;
        /// <summary>
        /// Set by AddSpawnRow and reset to null on every Refresh, so ShowAvailability does nothing
        /// while the detail column has no spawn row, for example before anything is selected.
        /// </summary>
        private GameObject m_spawnRow;
        private TextMeshProUGUI m_unavailable;
        /// <summary>
        /// The status line's text is kept apart from its label so that an outcome reported before
        /// the first build still shows up, because Build seeds the line from this field.
        /// </summary>
        private string m_statusText = "";
        /// <summary>
        /// Starts true so the first Update after building fills the window; Refresh clears it.
        /// </summary>
        private bool m_dirty = true;
        protected string m_query = "";
        protected bool m_favoritesOnly;
        /// <summary>
        /// Raw typed text, kept across refreshes and selections; only Quantity turns it into a
        /// number.
        /// </summary>
        protected string m_quantityText = "1";

        protected BrowserWindow(string title)
        {
            m_title = title;
        }

        /// <summary>
        /// Upper bound that Quantity applies on every read, so changing it takes effect at once.
        /// </summary>
        public int MaxQuantityPerRequest { get; set; } = VisProtocol.DefaultMaxQuantityPerRequest;

        /// <summary>
        /// Called for a message each frame while spawning is unavailable; when it is null or
        /// returns null, the message is empty.
        /// </summary>
        public Func<string> UnavailableReason { get; set; }

        public FavoritesStore Favorites { get; set; }

        public event Action FavoritesChanged;

        /// <summary>
        /// Raised only when a window that is open gets closed, never by Dispose.
        /// </summary>
        public event Action Closed;

        public bool IsOpen
        {
            get { return m_canvas != null && m_canvas.activeSelf; }
        }

        /// <summary>The quantity typed in the detail column, within the request limit.</summary>
        protected int Quantity
        {
            get { return NumericInput.Parse(m_quantityText, 1, MaxQuantityPerRequest, 1); }
        }

        public void Open()
        {
            // A second Open does nothing, so it does not mark the window dirty again.
            if (IsOpen)
            {
                return;
            }

            // The UI is built on the first Open; a build that fails leaves the browser closed.
            if (m_canvas == null && !TryBuild())
            {
                return;
            }

            // Marks the window dirty so the next Update rebuilds the content against anything that
            // changed while it was hidden.
            m_canvas.SetActive(true);
            m_dirty = true;
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            m_canvas.SetActive(false);
            // Text entry is released here too, because a field may still have focus when the
            // canvas is hidden.
            InputBlock.SetTextEntry(false);
            Closed?.Invoke();
        }

        public virtual void Update()
        {
            // However many times Invalidate is called between frames, Refresh runs at most once
            // per frame.
            if (m_dirty)
            {
                Refresh();
            }

            ShowAvailability();
        }

        // Permission can change while the browser is open, as the server's answer arrives.
        private void ShowAvailability()
        {
            if (m_spawnRow != null)
            {
                bool available = CanSpawn();
                m_spawnRow.SetActive(available);
                m_unavailable.gameObject.SetActive(!available);
                // The conditional operator binds more loosely than ??, so the reason is asked for
                // only while spawning is unavailable, and a null reason shows as empty text.
                m_unavailable.text = available ? "" : UnavailableReason?.Invoke() ?? "";
            }
        }

        /// <summary>The catalogue, images or limits changed: everything is rebuilt on the next Update.</summary>
        public void Invalidate()
        {
            m_dirty = true;
        }

        public void ShowOutcome(SpawnOutcome outcome)
        {
            // A success is worded by the subclass. A failure shows as the result status, a colon
            // and its message.
            m_statusText = outcome.Result.IsSuccess
                ? DescribeSuccess(outcome)
                : outcome.Result.Status + ": " + outcome.Result.Message;
            // Before the first build there is no label yet; Build creates the line with the kept
            // text.
            if (m_status != null)
            {
                m_status.text = m_statusText;
            }
        }

        public void Dispose()
        {
            if (m_canvas != null)
            {
                UnityEngine.Object.Destroy(m_canvas);
            }

            // Clearing the reference lets a later Open build the whole window again, including
            // after TryBuild disposed a failed build.
            m_canvas = null;
            m_sprites.Dispose();
        }

        protected abstract bool CanSpawn();

        protected abstract string DescribeSuccess(SpawnOutcome outcome);

        /// <summary>Adds the tab rows from the given height down and returns the height below them.</summary>
        protected abstract float BuildTabs(float y);

        protected abstract void BuildGrid();

        protected abstract void BuildDetail();

        /// <summary>Rebuilds the tabs, the grid and the detail column from the current choices.</summary>
        protected void Refresh()
        {
            // The flag is cleared first, so a refresh requested while this one runs is not lost.
            // On an unbuilt window this only clears the flag, and Open sets it again.
            m_dirty = false;
            if (m_canvas == null)
            {
                return;
            }

            Clear(m_tabs);
            // Tab buttons are placed inside m_tabs, which sits 50 below the top of the panel,
            // under the 44-high header. Adding 50 turns the tab height into panel coordinates: two
            // rows of 34 give below = 50 + 68 = 118.
            float below = 50f + BuildTabs(0f);
            Place(m_searchRow, 10f, below, GridWidth, 30f);
            // What gets placed is the grid's grandparent, the frame that holds the scrolling
            // content. Its height leaves 40 at the bottom for the status line: 660 - 118 - 76 =
            // 466 in the two-row example.
            Place((RectTransform)m_grid.parent.parent, 10f, below + 36f, GridWidth, PanelHeight - below - 76f);
            Place(m_detail, GridWidth + 20f, below, PanelWidth - GridWidth - 30f, PanelHeight - below - 40f);
            Clear(m_grid);
            BuildGrid();
            // The toggle is built once in Build and never cleared, so only its label is updated
            // here to show the bracket mark.
            SetLabel(m_favoritesToggle, Mark("Favourites", m_favoritesOnly));
            Clear(m_detail);
            // Reset before BuildDetail so that ShowAvailability never touches a row Clear has just
            // queued for destruction; AddSpawnRow sets it again.
            m_spawnRow = null;
            BuildDetail();
        }

        protected void FavoriteToggled()
        {
            // Listeners hear of the change first, then the redraw shows the new star and applies
            // the favourites filter.
            FavoritesChanged?.Invoke();
            Refresh();
        }

        protected void AddTabRow(ref float y, IEnumerable<(string Label, bool Selected, Action Click)> tabs)
        {
            // Tabs are 76 wide on a 78 stride and wrap once the next would pass 940. At x = 858
            // the tab ends at 936 and fits, at 936 it would end at 1014 and wraps, so twelve fit
            // in a row. An empty list still moves y down one row.
            float x = 0f;
            foreach ((string label, bool selected, Action click) in tabs)
            {
                if (x + 78f > PanelWidth - 20f)
                {
                    x = 0f;
                    y += 34f;
                }

                AddButton(m_tabs, Mark(label, selected), x, y, 76f, 30f, click);
                x += 78f;
            }

            y += 34f;
        }

        /// <summary>A grid cell: its picture, its name and a star when it is a favourite. Returns the picture.</summary>
        protected Image AddCell(int index, string label, Sprite picture, bool favorite, bool selected, Action click)
        {
            // Cells fill left to right, then top to bottom. Index 7 lands in column 2 of row 1, so
            // x = 224 and y = 112, inset 2 on each side.
            float x = (index % Columns) * CellSize;
            float y = (index / Columns) * CellSize;
            Button cell = AddButton(m_grid, Mark(label, selected), x + 2f, y + 2f, CellSize - 4f, CellSize - 4f, click);
            RectTransform labelRect = cell.GetComponentInChildren<TextMeshProUGUI>(true).rectTransform;
            // The name is pinned to the bottom of the cell, under the 64-square picture that is
            // pinned to the top.
            UiFactory.Anchor(labelRect, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 2f), new Vector2(CellSize - 8f, 32f));
            // A missing picture falls back to the placeholder. The Image is returned so that a
            // picture rendered later can replace its sprite.
            Image icon = UiFactory.CreatePanel("Icon", cell.transform, picture ?? m_sprites.PlaceholderIcon, Color.white);
            icon.type = Image.Type.Simple;
            // With raycasts off, clicks on the picture go through to the cell button.
            icon.raycastTarget = false;
            UiFactory.Anchor(icon.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -6f), new Vector2(64f, 64f));
            if (favorite)
            {
                Image star = UiFactory.CreatePanel("Star", cell.transform, m_sprites.Star, Color.white);
                star.raycastTarget = false;
                // The star sits in the top-right corner.
                UiFactory.Anchor(star.rectTransform, Vector2.one, Vector2.one, new Vector2(-4f, -4f), new Vector2(20f, 20f));
            }

            // The content is pinned to the top with no height of its own, so it grows row by row to scroll.
            m_grid.sizeDelta = new Vector2(0f, Mathf.Max(m_grid.sizeDelta.y, y + CellSize));
            return icon;
        }

        /// <summary>A small picture at the left of a button.</summary>
        protected void AddIcon(Button button, Sprite picture)
        {
            Image icon = UiFactory.CreatePanel("Icon", button.transform, picture ?? m_sprites.PlaceholderIcon, Color.white);
            icon.raycastTarget = false;
            UiFactory.Anchor(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(2f, 0f), new Vector2(24f, 24f));
        }

        protected TextMeshProUGUI AddDetailText(ref float y, string text, float size = 16f)
        {
            // Each line moves y down by size + 10, so a 16 line takes 26 and a 22 title takes 32.
            TextMeshProUGUI line = AddText(m_detail, text, 10f, y, 320f, size + 8f, size);
            y += size + 10f;
            return line;
        }

        protected Button AddDetailButton(float x, float y, float width, string label, Action click)
        {
            return AddButton(m_detail, label, 10f + x, y, width, 28f, click);
        }

        /// <summary>Adds one row of choices, such as qualities or variants, and returns the buttons.</summary>
        protected List<Button> AddChoiceRow(ref float y, IEnumerable<(string Label, bool Selected, Action Click)> choices)
        {
            var buttons = new List<Button>();
            float x = 0f;
            foreach ((string label, bool selected, Action click) in choices)
            {
                // Choices are 60 wide on a 62 stride and wrap at 330, so five fit in a row: at x =
                // 248 the button ends at 310 and fits, at 310 it would end at 372 and wraps.
                if (x + 62f > 330f)
                {
                    x = 0f;
                    y += 32f;
                }

                buttons.Add(AddDetailButton(x, y, 60f, Mark(label, selected), click));
                x += 62f;
            }

            y += 34f;
            return buttons;
        }

        protected void AddQuantityField(ref float y)
        {
            AddText(m_detail, "Quantity", 10f, y, 90f, 28f, 16f);
            // Each keystroke is stored raw in m_quantityText without a refresh; the rebuild when
            // editing ends creates this field again with that text.
            TMP_InputField field = AddField(m_detail, "Quantity", m_quantityText, 100f, y, 120f, 28f, NumericInput.MaxTypedLength, text => m_quantityText = text);
            // What depends on the quantity, such as the recipe's amounts, follows once the edit ends.
            field.onEndEdit.AddListener(_ => Refresh());
            y += 34f;
        }

        protected void AddFavoriteButton(ref float y, bool favorite, Action toggle)
        {
            AddDetailButton(0f, y, 160f, favorite ? "Unfavourite" : "Favourite", toggle);
            y += 34f;
        }

        /// <summary>
        /// The spawn buttons, with the reason spawning is unavailable in their place while it is;
        /// Update switches between the two.
        /// </summary>
        protected void AddSpawnRow(ref float y, params (string Label, Action Click)[] buttons)
        {
            // The row is a child of the detail column, so the next Refresh clears it along with
            // everything else.
            m_spawnRow = UiFactory.CreateRect("SpawnRow", m_detail).gameObject;
            UiFactory.Anchor((RectTransform)m_spawnRow.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, -y), new Vector2(330f, 36f));
            for (int i = 0; i < buttons.Length; i++)
            {
                // Buttons are 104 wide on a 110 stride, so three fit in the 330 row.
                AddButton((RectTransform)m_spawnRow.transform, buttons[i].Label, i * 110f, 0f, 104f, 34f, buttons[i].Click);
            }

            // The message takes the same place as the row; ShowAvailability keeps only one of the
            // two active.
            m_unavailable = AddText(m_detail, "", 10f, y, 330f, 36f, 14f);
            y += 40f;
            // Called straight away so the new row starts in the right state instead of waiting for
            // the next Update.
            ShowAvailability();
        }

        // A translation from the game where it holds one, the English name otherwise.
        protected static string Translate(string key, string fallback)
        {
            // The game's Localization is asked for "$" plus the key. A null or empty answer, or
            // one that still contains the key, counts as untranslated, and so does a missing
            // Localization instance.
            string token = "$" + key;
            string value = Localization.instance?.Localize(token);
            return string.IsNullOrEmpty(value) || value.Contains(key) ? fallback : value;
        }

        // The selected tab or choice shows in brackets.
        private static string Mark(string label, bool selected)
        {
            return selected ? "[" + label + "]" : label;
        }

        private static void SetLabel(Button button, string label)
        {
            button.GetComponentInChildren<TextMeshProUGUI>(true).text = label;
        }

        private static void Clear(RectTransform parent)
        {
            // Children are removed from last to first. The height goes back to zero and AddCell
            // grows it again; the width is left as it was.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
            }

            parent.sizeDelta = new Vector2(parent.sizeDelta.x, 0f);
        }

        private bool TryBuild()
        {
            try
            {
                // If any step throws, the error is logged with the title and the half-built window
                // is disposed, so the browser stays closed and a later Open starts the build over.
                Build();
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError("[VisualItemSpawner] " + m_title + " browser could not be built: " + exception);
                Dispose();
                return false;
            }
        }

        private void Build()
        {
            m_sprites.EnsureBuilt();
            m_canvas = new GameObject("VIS_" + m_title + "Browser", typeof(RectTransform));
            // The canvas starts inactive; Open turns it on only after the whole build has
            // succeeded.
            m_canvas.SetActive(false);
            Canvas canvas = m_canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;

            Image panel = UiFactory.CreatePanel("Panel", m_canvas.transform, m_sprites.Panel, Color.white);
            UiFactory.Anchor(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PanelWidth, PanelHeight));
            Image header = UiFactory.CreatePanel("Header", panel.transform, m_sprites.PanelHeader, Color.white);
            UiFactory.Anchor(header.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(PanelWidth, 44f));
            AddText(header.rectTransform, m_title, 14f, 6f, 400f, 32f, 22f);
            AddButton(header.rectTransform, "Close", PanelWidth - 94f, 6f, 84f, 32f, Close);

            m_tabs = UiFactory.CreateRect("Tabs", panel.transform);
            // The tab area has no height of its own; each tab button is placed by its own offset
            // from here.
            UiFactory.Anchor(m_tabs, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, -50f), new Vector2(PanelWidth - 20f, 0f));

            m_searchRow = UiFactory.CreateRect("Search", panel.transform);
            // Each keystroke in the search refreshes at once. The field lives in m_searchRow,
            // which Refresh repositions but never clears, so it keeps its text and focus.
            AddField(m_searchRow, "Search", m_query, 0f, 0f, 440f, 30f, CatalogFilter.MaxQueryLength, text =>
            {
                m_query = text;
                Refresh();
            });
            m_favoritesToggle = AddButton(m_searchRow, "Favourites", 450f, 0f, 140f, 30f, () =>
            {
                m_favoritesOnly = !m_favoritesOnly;
                Refresh();
            });

            UiFactory.CreateScrollView("Grid", panel.transform, out m_grid);
            m_detail = UiFactory.CreateRect("Detail", panel.transform);
            // The status line sits at 660 - 34 = 626, below the grid and detail column.
            m_status = AddText(panel.rectTransform, m_statusText, 10f, PanelHeight - 34f, PanelWidth - 20f, 28f, 16f);
        }


        private TMP_InputField AddField(RectTransform parent, string placeholder, string text, float x, float y, float width, float height, int limit, Action<string> changed)
        {
            Image background = UiFactory.CreatePanel(placeholder + "Field", parent, m_sprites.Slot, Color.white);
            Place(background.rectTransform, x, y, width, height);
            TMP_InputField field = background.gameObject.AddComponent<TMP_InputField>();
            field.characterLimit = limit;
            TextMeshProUGUI hint = UiFactory.CreateText("Placeholder", background.transform, 16f, new Color(1f, 1f, 1f, 0.4f), TextAlignmentOptions.Left);
            hint.text = placeholder;
            UiFactory.Stretch(hint.rectTransform, 6f, 2f);
            field.placeholder = hint;
            field.textComponent = UiFactory.CreateText("Text", background.transform, 16f, Color.white, TextAlignmentOptions.Left);
            UiFactory.Stretch(field.textComponent.rectTransform, 6f, 2f);
            // The starting text is set before the change listener is added, so it does not call
            // back into changed.
            field.text = text;
            field.onValueChanged.AddListener(value => changed(value));
            // While a field has focus, typed keys must not reach the game.
            field.onSelect.AddListener(_ => InputBlock.SetTextEntry(true));
            field.onDeselect.AddListener(_ => InputBlock.SetTextEntry(false));
            field.onEndEdit.AddListener(_ => InputBlock.SetTextEntry(false));
            return field;
        }

        private Button AddButton(RectTransform parent, string label, float x, float y, float width, float height, Action click)
        {
            Button button = UiFactory.CreateButton(label, parent, m_sprites.Button, 15f);
            Place((RectTransform)button.transform, x, y, width, height);
            SetLabel(button, label);
            button.onClick.AddListener(() => click());
            return button;
        }

        private static TextMeshProUGUI AddText(RectTransform parent, string text, float x, float y, float width, float height, float size)
        {
            TextMeshProUGUI line = UiFactory.CreateText("Text", parent, size, Color.white, TextAlignmentOptions.Left);
            line.text = text;
            Place(line.rectTransform, x, y, width, height);
            return line;
        }

        // Places a part by its top-left corner, measured down from the top-left of its parent.
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // The y offset is negated because anchored positions grow upward, so Place(r, 10, 118,
            // ...) puts the top-left corner 10 right of and 118 below its parent's top-left.
            UiFactory.Anchor(rect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(width, height));
        }
    }
}

/*
 * Builds UI pieces in code: rect transforms, sliced panels, TextMeshPro labels, buttons with
 * auto-sized labels, and a vertical scroll view with a clickable track. Every builder starts from
 * CreateRect, so each new object is parented with its local values kept and with unit scale. All
 * text shares one font found by ResolveFont and cached in a static field.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VisualItemSpawner.UI
{
    internal static class UiFactory
    {
        /// <summary>
        /// Set by the first successful ResolveFont; a null result is not stored, so the lookup is
        /// tried again later.
        /// </summary>
        private static TMP_FontAsset m_cachedFont;

        public static RectTransform CreateRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = go.GetComponent<RectTransform>();
            // Passing false keeps local position, rotation and scale instead of world values, so
            // the object sits relative to its parent.
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            return rect;
        }

        public static Image CreatePanel(string name, Transform parent, Sprite sprite, Color color)
        {
            Image image = CreateRect(name, parent).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // Sliced keeps the sprite's borders unstretched when the panel is resized.
            image.type = Image.Type.Sliced;
            image.raycastTarget = true;
            return image;
        }

        public static TextMeshProUGUI CreateText(
            string name, Transform parent, float size, Color color, TextAlignmentOptions alignment)
        {
            TextMeshProUGUI text = CreateRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            text.text = "";
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.richText = true;
            // Labels don't take pointer events, so clicks reach the controls beneath them.
            text.raycastTarget = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.font = ResolveFont();
            return text;
        }

        public static Button CreateButton(string name, Transform parent, Sprite sprite, float fontSize)
        {
            RectTransform rect = CreateRect(name, parent);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;

            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;

            // The label shrinks to fit and wraps instead of running past the button.
            TextMeshProUGUI label = CreateText("Label", rect, fontSize, Color.white, TextAlignmentOptions.Center);
            label.enableAutoSizing = true;
            // The smallest size is 60% of fontSize, at least 8 but never above fontSize; e.g. 20
            // gives 12, 10 gives 8 and 6 gives 6.
            label.fontSizeMin = Mathf.Min(fontSize, Mathf.Max(8f, fontSize * 0.6f));
            label.fontSizeMax = fontSize;
            label.textWrappingMode = TextWrappingModes.Normal;
            Stretch(label.rectTransform, 4f, 2f);
            return button;
        }

        /// <summary>
        /// Fills the parent, inset by horizontal on the left and right and by vertical on the top
        /// and bottom.
        /// </summary>
        public static void Stretch(RectTransform rect, float horizontal, float vertical)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(horizontal, vertical);
            rect.offsetMax = new Vector2(-horizontal, -vertical);
        }

        /// <summary>
        /// Pins both anchors to one point, so the size comes straight from sizeDelta.
        /// </summary>
        public static void Anchor(RectTransform rect, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        public static ScrollRect CreateScrollView(string name, Transform parent, out RectTransform content)
        {
            RectTransform container = CreateRect(name, parent);
            ScrollRect scroll = container.gameObject.AddComponent<ScrollRect>();
            // RectMask2D on the container clips rows scrolled out of view.
            container.gameObject.AddComponent<RectMask2D>();

            RectTransform viewport = CreateRect("Viewport", container);
            Stretch(viewport, 0f, 0f);
            Image viewportImage = viewport.gameObject.AddComponent<Image>();
            // An alpha of 0.01 keeps the viewport invisible while still giving it a graphic.
            viewportImage.color = new Color(0f, 0f, 0f, 0.01f);
            viewportImage.raycastTarget = true; // carries wheel scrolling

            content = CreateRect("Content", viewport);
            // Content spans the top edge and pivots there, so a taller content grows downward and
            // position zero shows the first row; callers set its height.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, 0f);

            RectTransform trackRect = CreateRect("Scrollbar", container);
            Image trackImage = trackRect.gameObject.AddComponent<Image>();
            trackImage.sprite = null;
            trackImage.color = new Color(1f, 1f, 1f, 0.08f);
            Anchor(trackRect, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-6f, 0f), new Vector2(6f, 0f));
            // These lines override part of the Anchor call: the track stretches from bottom-right
            // to top-right, 6 units wide, pivoted at its top-right corner and shifted 6 units
            // left.
            trackRect.pivot = new Vector2(1f, 1f);
            trackRect.anchorMax = new Vector2(1f, 1f);
            trackRect.sizeDelta = new Vector2(6f, 0f);

            Scrollbar scrollbar = trackRect.gameObject.AddComponent<Scrollbar>();
            RectTransform handle = CreateRect("Sliding", trackRect);
            Stretch(handle, 0f, 0f);
            Image handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(0.75f, 0.7f, 0.55f, 0.55f);
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            // BottomToTop matches ScrollbarTrack, which also measures clicks from the bottom.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;

            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the content at its ends with no elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;
            scroll.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scroll.verticalScrollbar = scrollbar;

            // Track clicks need both the bar and the scroll view, which are handed over here once
            // both exist.
            trackRect.gameObject.AddComponent<ScrollbarTrack>().Initialize(scrollbar, scroll);
            return scroll;
        }

        // Finds a font once and caches it: the TextMeshPro default if set,
        // otherwise the font of any text already in the scene.
        public static TMP_FontAsset ResolveFont()
        {
            if (m_cachedFont != null)
            {
                return m_cachedFont;
            }

            try
            {
                // Any exception here is ignored, and the scene search below is tried instead.
                if (TMP_Settings.instance != null && TMP_Settings.defaultFontAsset != null)
                {
                    m_cachedFont = TMP_Settings.defaultFontAsset;
                    return m_cachedFont;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                TextMeshProUGUI[] texts = UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(
                    FindObjectsSortMode.None);
                foreach (TextMeshProUGUI text in texts)
                {
                    TMP_FontAsset font = text?.font;
                    if (font != null)
                    {
                        m_cachedFont = font;
                        return m_cachedFont;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Nothing is cached on failure, so the next call searches again.
            return null;
        }
    }
}

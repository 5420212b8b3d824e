/*
 * Paints a set of UI sprites (rounded panels and buttons, a slot, a placeholder icon and a star)
 * into new RGBA32 textures, so the UI has images without loading any assets. EnsureBuilt fills
 * every sprite property on its first call and returns at once on later calls. Each private builder
 * writes a pixel array, uploads it, wraps it in a centre-pivoted Sprite and records both objects
 * in the two lists. Dispose destroys everything in those lists and clears the properties, after
 * which EnsureBuilt can build a fresh set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VisualItemSpawner.UI
{
    public sealed class FallbackSpriteFactory
    {
        public Sprite Panel { get; private set; }
        public Sprite Button { get; private set; }
        public Sprite ButtonHover { get; private set; }
        public Sprite ButtonActive { get; private set; }
        public Sprite PanelHeader { get; private set; }
        public Sprite Slot { get; private set; }
        public Sprite PlaceholderIcon { get; private set; }
        public Sprite Star { get; private set; }

        /// <summary>
        /// Every texture and sprite made by the builders is appended here. Unity does not unload
        /// objects flagged HideAndDontSave on its own, so Dispose destroys them from these lists.
        /// </summary>
        private readonly List<Texture2D> m_textures = new List<Texture2D>();
        private readonly List<Sprite> m_sprites = new List<Sprite>();

        public void EnsureBuilt()
        {
            // Panel is assigned first and cleared by Dispose, so a non-null Panel means the set
            // has already been built.
            if (Panel != null)
                return;

            // Arguments are width, height, corner radius, rim width in pixels, pixels per unit and
            // base colour. With a 24-pixel rim on each side of 64 pixels, the Panel keeps only a
            // 16-pixel centre in the shaded fill.
            Panel = BuildRounded(64, 64, 8, 24, 26, new Color(0.09f, 0.09f, 0.11f, 0.96f));
            PanelHeader = BuildRounded(64, 32, 6, 24, 26, new Color(0.16f, 0.14f, 0.12f, 0.98f));

            // Buttons: warmer stone, with hover/active colour states.
            Button = BuildRounded(48, 32, 6, 18, 22, new Color(0.24f, 0.22f, 0.20f, 1f));
            ButtonHover = BuildRounded(48, 32, 6, 18, 22, new Color(0.34f, 0.30f, 0.24f, 1f));
            ButtonActive = BuildRounded(48, 32, 6, 18, 22, new Color(0.46f, 0.36f, 0.18f, 1f));

            Slot = BuildRounded(48, 48, 6, 14, 22, new Color(0.13f, 0.13f, 0.15f, 0.9f));
            PlaceholderIcon = BuildIcon(48, 48, new Color(0.72f, 0.68f, 0.58f, 1f));
            Star = BuildStar(48, new Color(0.95f, 0.78f, 0.30f, 1f));
        }

        public void Dispose()
        {
            // Sprites are destroyed before the textures they were created from, and the null
            // checks skip entries that were already destroyed.
            for (int i = 0; i < m_sprites.Count; i++)
                if (m_sprites[i] != null)
                    Object.Destroy(m_sprites[i]);
            m_sprites.Clear();
            for (int i = 0; i < m_textures.Count; i++)
                if (m_textures[i] != null)
                    Object.Destroy(m_textures[i]);
            m_textures.Clear();
            // Clearing Panel re-arms the guard in EnsureBuilt.
            Panel = PanelHeader = Button = ButtonHover = ButtonActive = Slot = null;
            PlaceholderIcon = Star = null;
        }

        /// <summary>
        /// Draws a rounded rectangle with an optional darkened rim. The corner radius is given in
        /// pixels and divided by each axis, so corners stay round in pixels on non-square textures.
        /// </summary>
        private Sprite BuildRounded(int width, int height, int radius, int border, int pixelsPerUnit, Color fill)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "VIS_UI", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Coordinates are taken at pixel centres and normalised to 0..1. For example,
                    // x = 0 on a 64-wide texture gives u = 0.5 / 64.
                    float u = (x + 0.5f) / width;
                    float v = (y + 0.5f) / height;
                    float radiusX = (float)radius / width;
                    float radiusY = (float)radius / height;
                    float inside = InsideRoundedRect(u, v, radiusX, radiusY) ? 1f : 0f;
                    // The rim test remaps the point into the rectangle shrunk by the border on
                    // each side. When the border exceeds the radius, the inner radius floors at
                    // 0.001, giving that rectangle nearly square corners. For the Panel, x = 0
                    // gives innerU = (0.5 - 24) / 16, which is negative, so the pixel is rim. x =
                    // 32 gives about 0.53, so it falls through to the fill.
                    if (inside > 0f && border > 0)
                    {
                        float innerU = (u * width - border) / (width - 2f * border);
                        float innerV = (v * height - border) / (height - 2f * border);
                        float innerRadiusX = Mathf.Max(0.001f, (float)(radius - border) / width);
                        float innerRadiusY = Mathf.Max(0.001f, (float)(radius - border) / height);
                        if (!InsideRoundedRect(innerU, innerV, innerRadiusX, innerRadiusY))
                        {
                            // The rim is the fill darkened slightly more in blue than in red, and
                            // it keeps the fill alpha.
                            Color rimColor = new Color(fill.r * 0.65f, fill.g * 0.62f, fill.b * 0.58f, fill.a);
                            pixels[y * width + x] = rimColor;
                            continue;
                        }
                    }

                    // Pixels outside the outer shape stay fully transparent.
                    if (inside <= 0f)
                    {
                        pixels[y * width + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // Subtle vertical gradient.
                    float shade = 0.85f + 0.25f * v;
                    // The shade grows from about 0.85 at the bottom row to about 1.1 at the top.
                    // Unity's Color to Color32 conversion clamps channels above 1.
                    pixels[y * width + x] = new Color(fill.r * shade, fill.g * shade, fill.b * shade, fill.a);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            m_textures.Add(texture);

            // The sprite spans the whole texture with a centre pivot and a full-rect mesh, so the
            // transparent corners are drawn rather than trimmed away.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), pixelsPerUnit, 0, SpriteMeshType.FullRect);
            sprite.name = "VIS_UI";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            m_sprites.Add(sprite);
            return sprite;
        }

        /// <summary>
        /// Draws a square frame inset 22% from each edge, with a faint interior and a solid disc at
        /// the centre. For size 48, the inset is 10.56, the frame is max(2, 2.88) = 2.88 pixels
        /// thick and the disc radius is 6.24. The frame therefore spans columns and rows 11 to 37.
        /// </summary>
        private Sprite BuildIcon(int size, int pixelsPerUnit, Color fill)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "VIS_UI_ICON", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            Color32[] pixels = new Color32[size * size];
            float inset = size * 0.22f;
            float borderWidth = Mathf.Max(2f, size * 0.06f);
            float cx = (size - 1) * 0.5f;
            float cy = (size - 1) * 0.5f;
            float r = size * 0.13f;
            // The stroke is the fill at 55% brightness and 85% alpha; the glyph keeps the fill
            // colour at 30% alpha.
            Color stroke = new Color(fill.r * 0.55f, fill.g * 0.55f, fill.b * 0.55f, fill.a * 0.85f);
            Color glyph = new Color(fill.r, fill.g, fill.b, fill.a * 0.3f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool onBorderBox = (x >= inset) && (x < size - inset) && (y >= inset) && (y < size - inset);
                    if (!onBorderBox)
                    {
                        pixels[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    bool inner = (x >= inset + borderWidth) && (x < size - inset - borderWidth) && (y >= inset + borderWidth) && (y < size - inset - borderWidth);
                    if (!inner)
                    {
                        pixels[y * size + x] = stroke;
                        continue;
                    }
                    float dx = x - cx;
                    float dy = y - cy;
                    bool onGlyph = (dx * dx + dy * dy) <= r * r;
                    pixels[y * size + x] = onGlyph ? stroke : glyph;
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            m_textures.Add(texture);

            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), pixelsPerUnit, 0, SpriteMeshType.FullRect);
            sprite.name = "VIS_UI_ICON";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            m_sprites.Add(sprite);
            return sprite;
        }

        /// <summary>
        /// Draws a filled five-pointed star with a darker outline, at a fixed 22 pixels per unit.
        /// </summary>
        private Sprite BuildStar(int size, Color fill)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "VIS_UI_STAR", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            float cx = (size - 1) * 0.5f;
            float cy = (size - 1) * 0.5f;
            float outer = size * 0.48f;
            float inner = outer * 0.45f;
            Vector2[] points = new Vector2[10];
            // Ten vertices step 36 degrees from -90 degrees. Even indices sit on the outer radius
            // and odd ones on the inner, so the outline alternates tip and notch. For size 48, the
            // outer radius is 23.04 and the inner is 10.368.
            for (int i = 0; i < 10; i++)
            {
                float angle = -Mathf.PI * 0.5f + i * Mathf.PI / 5f;
                float radius = (i % 2 == 0) ? outer : inner;
                points[i] = new Vector2(cx + Mathf.Cos(angle) * radius, cy + Mathf.Sin(angle) * radius);
            }
            Color stroke = new Color(fill.r * 0.6f, fill.g * 0.55f, fill.b * 0.45f, fill.a);
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    // d is the distance from the pixel centre to the nearest edge. Inside pixels
                    // closer than 1.1 pixels to an edge form the outline.
                    float d = DistanceToPolygon(p, points);
                    if (!InsidePolygon(p, points))
                    {
                        pixels[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    // Same vertical gradient as the rounded rectangles, computed from the row
                    // index instead of the pixel centre.
                    float shade = 0.85f + 0.25f * ((float)y / size);
                    Color fillCol = new Color(fill.r * shade, fill.g * shade, fill.b * shade, fill.a);
                    pixels[y * size + x] = d < 1.1f ? stroke : fillCol;
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            m_textures.Add(texture);

            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 22f, 0, SpriteMeshType.FullRect);
            sprite.name = "VIS_UI_STAR";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            m_sprites.Add(sprite);
            return sprite;
        }

        /// <summary>
        /// Even-odd ray test: it counts the edges crossed by a ray from p toward +x, and an odd
        /// count means inside. The strict &gt; on both endpoints counts a vertex at the ray's
        /// height for only one of its two edges. The division is safe because a crossing edge
        /// always has endpoints with different y values.
        /// </summary>
        private static bool InsidePolygon(Vector2 p, Vector2[] points)
        {
            bool inside = false;
            int count = points.Length;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                bool crosses = (points[i].y > p.y) != (points[j].y > p.y);
                if (!crosses)
                    continue;
                float t = (p.y - points[i].y) / (points[j].y - points[i].y);
                float atX = points[i].x + t * (points[j].x - points[i].x);
                if (p.x < atX)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Projects p onto each segment, clamps the projection to the segment's ends and keeps the
        /// smallest distance. The 1e-4 floor avoids dividing by zero on an edge of zero length. An
        /// empty array returns float.MaxValue.
        /// </summary>
        private static float DistanceToPolygon(Vector2 p, Vector2[] points)
        {
            float best = float.MaxValue;
            int count = points.Length;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                Vector2 a = points[j];
                Vector2 ab = points[i] - a;
                float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
                float d = (a + ab * u - p).magnitude;
                best = Mathf.Min(best, d);
            }
            return best;
        }

        /// <summary>
        /// Clamping the point into the rectangle shrunk by the radius gives the nearest
        /// corner-ellipse centre, so points away from the corners get dx = dy = 0. For a radius of
        /// 0.125 and u = v = 0.01, dx = dy = -0.92. The sum of squares, about 1.69, exceeds 1, so
        /// that corner pixel is outside.
        /// </summary>
        private static bool InsideRoundedRect(float u, float v, float radiusX, float radiusY)
        {
            float cx = Mathf.Clamp(u, radiusX, 1f - radiusX);
            float cy = Mathf.Clamp(v, radiusY, 1f - radiusY);
            float dx = (u - cx) / Mathf.Max(1e-4f, radiusX);
            float dy = (v - cy) / Mathf.Max(1e-4f, radiusY);
            return dx * dx + dy * dy <= 1f;
        }
    }
}

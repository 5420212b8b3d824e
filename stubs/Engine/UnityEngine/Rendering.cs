// Stand-in for the Unity engine's textures, sprites, cameras and renderers. Nothing is drawn:
// a camera fills its target with its background colour, and textures keep the pixels they get.
namespace UnityEngine
{
    /// <summary>
    /// Pixels are kept as Color32 arrays on Texture, row by row, so pixel (x, y) sits at y * width
    /// + x. A Texture2D allocates its array when constructed, while a RenderTexture allocates only
    /// in Create and Release sets the array to null again.
    /// </summary>
    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int width { get; protected set; }
        public int height { get; protected set; }
        internal Color32[] m_pixels;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] pixels)
        {
            m_pixels = (Color32[])pixels.Clone();
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which uploads the texture's pixels to the
        /// graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Copies from the active render texture, which is what the engine reads from.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    m_pixels[(destY + y) * width + destX + x] = from.m_pixels[((int)source.y + y) * from.width + (int)source.x + x];
                }
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public bool Create()
        {
            m_pixels = new Color32[width * height];
            return true;
        }

        public void Release()
        {
            m_pixels = null;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// Ignores pivot and pixelsPerUnit, unlike Unity, which keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return Create(texture, rect, pivot, pixelsPerUnit);
        }
    }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        public void Render()
        {
            Color32 fill = backgroundColor;
            for (int i = 0; i < targetTexture.m_pixels.Length; i++)
            {
                targetTexture.m_pixels[i] = fill;
            }
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public float intensity { get; set; }
    }

    /// <summary>Something drawn, with the world bounds it covers.</summary>
    public class Renderer : Component
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum LightType
    {
        Spot,
        Directional
    }
}

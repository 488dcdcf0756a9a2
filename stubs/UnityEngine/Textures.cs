// Stand-in for the Unity engine: just the members the plugin calls, so it runs here. Textures hold real pixels (row 0 at the bottom); there is no screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Texture : Object
    {
        internal Color32[] m_Pixels = new Color32[0];
        internal int m_Width, m_Height;

        public virtual int width => m_Width;
        public virtual int height => m_Height;

        internal void Allocate(int w, int h)
        {
            m_Width = w;
            m_Height = h;
            m_Pixels = new Color32[w * h];
        }

        // The pixel nearest to the uv point, clamped to the edges.
        internal Color32 Sample(float u, float v)
        {
            int x = Mathf.Clamp(Mathf.FloorToInt(u * m_Width), 0, m_Width - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt(v * m_Height), 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format is only reported and pixels are always stored as Color32; mipChain is
        /// ignored, so no mip levels exist, unlike Unity, which builds them when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        void CheckReadable()
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])m_Pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        // Copies the source rectangle of the active render texture to (destX, destY); pixels outside either texture are skipped.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture src = RenderTexture.active;
            if (src == null) { Debug.LogError("ReadPixels: no active render texture (there is no screen here)."); return; }
            int sx0 = (int)source.x, sy0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = sx0 + x, sy = sy0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= src.width || sy >= src.height || dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    m_Pixels[dy * m_Width + dx] = src.m_Pixels[sy * src.width + sx];
                }
        }

        // The pixels are used as they are; making them no longer readable is what Apply changes here.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_Free = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }

        /// <summary>
        /// readWrite is ignored here, so two requests that differ only in colour space can get the
        /// same pooled texture, unlike Unity, which uses it to choose the colour conversion.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            int i = s_Free.FindIndex(r => r.width == width && r.height == height && r.depth == depthBuffer && r.format == format && !r.m_destroyed);
            if (i < 0) return new RenderTexture(width, height, depthBuffer, format);
            RenderTexture rt = s_Free[i];
            s_Free.RemoveAt(i);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_Free.Contains(temp)) s_Free.Add(temp);
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // Each destination pixel takes the source pixel at its centre's uv * scale + offset; dest becomes the active target.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_Pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width * scale.x + offset.x, (y + 0.5f) / dest.height * scale.y + offset.y);
            RenderTexture.active = dest;
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        // pivot is given normalised to the rect and reported in pixels, as the engine does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite: the rect is outside the texture.");
                return null;
            }
            // extrude and meshType are ignored here and no sprite mesh is built, whereas Unity
            // uses them to shape the sprite's mesh.
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }
}

// Stand-in for Unity's textures (UnityEngine): Texture, Texture2D, RenderTexture and Sprite keep their pixels in memory.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        // Row by row from the bottom, as Unity orders them.
        public Color[] pixels = new Color[0];

        protected void Allocate(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        // The pixel nearest to texture coordinates (u, v), clamped to the edge or repeated by wrapMode.
        public Color Sample(float u, float v)
        {
            if (width == 0 || height == 0) return new Color(0f, 0f, 0f, 0f);
            int x = Mathf.FloorToInt(u * width), y = Mathf.FloorToInt(v * height);
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            return pixels[y * width + x];
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;

        public TextureFormat format;
        public bool mipmaps;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
            format = textureFormat;
            mipmaps = mipChain;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new System.ArgumentException("SetPixels needs " + pixels.Length + " colours");
            System.Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        // Reads the given rectangle of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // Without an active RenderTexture nothing is read here, while Unity then reads from
            // the screen.
            if (from == null) return;
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height) continue;
                    SetPixel(destX + x, destY + y, from.pixels[fy * from.width + fx]);
                }
        }

        // Uploading does nothing here; the pixels are kept as set.
        public void Apply() { }

        public void Apply(bool updateMipmaps) { }

        /// <summary>
        /// Pixels stay readable here whatever makeNoLongerReadable says, while Unity frees the CPU
        /// copy and makes the texture unreadable when it is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public static RenderTexture active;

        public int depth;
        public RenderTextureFormat format;
        public bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }

        public bool Create()
        {
            created = true;
            return true;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // readWrite is ignored when matching pooled textures, and a pooled texture stays in
            // the pool until it is reused, so its old pixels are handed back.
            RenderTexture found = pool.Find(t => t.width == width && t.height == height
                && t.depth == depthBuffer && t.format == format);
            if (found != null)
            {
                pool.Remove(found);
                return found;
            }
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp)) pool.Add(temp);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Rect textureRect;
        public Vector2 pivot;
        public float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                textureRect = rect,
                pivot = pivot,
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    // Copies between textures on the CPU; nothing is drawn on screen.
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) =>
            Blit(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f));

        // Fills dest from source's UV rectangle at offset with size scale (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null dest does nothing here, while Unity then blits to the screen;
            // RenderTexture.active is also left as it was, while Unity makes dest the active
            // target after Blit.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = offset.x + (x + 0.5f) / dest.width * scale.x;
                    float v = offset.y + (y + 0.5f) / dest.height * scale.y;
                    dest.pixels[y * dest.width + x] = source.Sample(u, v);
                }
        }
    }

    // Immediate-mode drawing: accepted and dropped, there is no screen.
    public static class GL
    {
        public const int QUADS = 7;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}

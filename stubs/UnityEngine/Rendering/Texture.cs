// Stand-in for the Unity engine (UnityEngine): rendering data - Texture and Texture2D keeping their pixels.
using System;

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        R8 = 63, RG16 = 62
    }

    public class Texture : Object
    {
        protected int m_Width, m_Height;
        public virtual int width => m_Width;
        public virtual int height => m_Height;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
    }

    /// <summary>
    /// Keeps its pixels as 8-bit RGBA whatever the format. Stand-in choice: after Apply(.., true) isReadable is
    /// false and writing pixels throws, but GetPixels32/GetPixels/GetPixel still answer so hosts and tests can look.
    /// </summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] m_Pixels;
        private bool m_Readable = true, m_Mips;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            m_Width = width; m_Height = height; format = textureFormat; m_Mips = mipChain;
            m_Pixels = new Color32[width * height];
            name = "";
        }

        public TextureFormat format { get; }
        public override bool isReadable => m_Readable;
        public override int mipmapCount => m_Mips ? 1 + (int)Math.Floor(Math.Log2(Math.Max(m_Width, m_Height))) : 1;

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
        public Color[] GetPixels() => Array.ConvertAll(m_Pixels, c => (Color)c);

        public void SetPixels32(Color32[] colors)
        {
            CheckWrite(colors?.Length ?? 0);
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public void SetPixels(Color[] colors)
        {
            CheckWrite(colors?.Length ?? 0);
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckWrite(m_Pixels.Length);
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color;
        }

        /// <summary>The pixel at (x, y), outside coordinates wrapped or clamped by wrapMode.</summary>
        public Color GetPixel(int x, int y) => m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)];

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * m_Width - 0.5f, y = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) m_Readable = false;
        }

        private int Wrap(int i, int n)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat: return ((i % n) + n) % n;
                case TextureWrapMode.Mirror:
                    int p = ((i % (2 * n)) + 2 * n) % (2 * n);
                    return p < n ? p : 2 * n - 1 - p;
                default: return Math.Clamp(i, 0, n - 1);
            }
        }

        private void CheckWrite(int length)
        {
            if (!m_Readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            if (length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
        }
    }
}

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
    }

    /// <summary>
    /// Keeps its pixels as 8-bit RGBA whatever the format. Stand-in choice: after Apply(.., true) writing pixels
    /// throws, but GetPixels32 still answers so hosts and tests can look.
    /// </summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] m_Pixels;
        private bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and only one level of pixels is kept, whereas Unity allocates a mip
        /// chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            m_Width = width; m_Height = height; format = textureFormat;
            m_Pixels = new Color32[width * height];
            name = "";
        }

        public TextureFormat format { get; }

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            CheckWrite(colors?.Length ?? 0);
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Nothing is uploaded and updateMipmaps is ignored; only the readable flag can change,
            // whereas Unity copies the pixels to the GPU here.
            if (makeNoLongerReadable) m_Readable = false;
        }

        private void CheckWrite(int length)
        {
            if (!m_Readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            if (length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
        }
    }
}

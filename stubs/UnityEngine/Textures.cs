// Stand-in for the engine's textures (UnityEngine): Texture2D keeps its pixels (stored at the
// precision of its format) and answers them back; RenderTexture keeps its size, format and whether
// it was created. Only the members the plug-in calls.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, DefaultHDR = 9, RHalf = 15, RGHalf = 13 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color[] px;
        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isReadable { get; private set; } = true;
        // Stand-in only: whether the texels are linear (not sRGB), and how many times Apply ran.
        public bool Linear { get; }
        public int Applies { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive");
            base.width = width; base.height = height;
            format = textureFormat; Linear = linear;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            px = new Color[width * height];
            for (int i = 0; i < px.Length; i++) px[i] = Stored(new Color(0.804f, 0.804f, 0.804f, 1f));   // a fresh texture's grey
        }

        public override int width { get => base.width; set => throw new InvalidOperationException("Texture2D.width is fixed"); }
        public override int height { get => base.height; set => throw new InvalidOperationException("Texture2D.height is fixed"); }

        static Texture2D black;
        public static Texture2D blackTexture
        {
            get
            {
                if (black == null)
                {
                    black = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityBlack" };
                    black.SetPixels(new Color[16]);
                    black.Apply();
                }
                return black;
            }
        }

        // A colour as this format holds it: 8 bits per channel, half floats or floats.
        Color Stored(Color c)
        {
            switch (format)
            {
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                    return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
                case TextureFormat.RGBAHalf:
                    return new Color((float)(Half)c.r, (float)(Half)c.g, (float)(Half)c.b, (float)(Half)c.a);
                default: return c;
            }
        }
        static float Q(float v) => (float)Math.Round(Mathf.Clamp01(v) * 255f) / 255f;

        public void SetPixel(int x, int y, Color color) => px[Index(x, wrapModeU, width) + Index(y, wrapModeV, height) * width] = Stored(color);
        public Color GetPixel(int x, int y) => px[Index(x, wrapModeU, width) + Index(y, wrapModeV, height) * width];

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != px.Length) throw new ArgumentException("SetPixels: needs " + px.Length + " colours");
            for (int i = 0; i < px.Length; i++) px[i] = Stored(colors[i]);
        }
        public Color[] GetPixels() => (Color[])px.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != px.Length) throw new ArgumentException("SetPixels32: needs " + px.Length + " colours");
            for (int i = 0; i < px.Length; i++) px[i] = Stored(colors[i]);
        }
        public Color32[] GetPixels32()
        {
            var o = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) o[i] = px[i];
            return o;
        }

        // Raw texel bytes in the format's layout (RGBA32: r, g, b, a bytes per texel, rows bottom up).
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            // Unity's SetPixelData writes any mip level below mipmapCount and takes raw data in
            // every texture format, but this stub keeps only level 0 and reads only 8-bit RGBA or
            // ARGB; it throws NotSupportedException for anything else.
            if (mipLevel != 0) throw new NotSupportedException("SetPixelData: only mip level 0 is kept");
            ReadOnlySpan<byte> b = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            if (format != TextureFormat.RGBA32 && format != TextureFormat.ARGB32)
                throw new NotSupportedException("SetPixelData: only 8-bit RGBA is read by the stand-in");
            if (b.Length < px.Length * 4) throw new ArgumentException("SetPixelData: too little data");
            bool argb = format == TextureFormat.ARGB32;
            for (int i = 0; i < px.Length; i++)
            {
                int o = i * 4;
                px[i] = argb ? new Color32(b[o + 1], b[o + 2], b[o + 3], b[o]) : new Color32(b[o], b[o + 1], b[o + 2], b[o + 3]);
            }
        }

        // Bilinear between texel centres, wrapped or clamped as the texture's wrap modes say.
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }

        static int Index(int i, TextureWrapMode mode, int n)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat: return ((i % n) + n) % n;
                case TextureWrapMode.Mirror:
                    int m = ((i % (2 * n)) + 2 * n) % (2 * n);
                    return m < n ? m : 2 * n - 1 - m;
                case TextureWrapMode.MirrorOnce: return Math.Min(Math.Abs(i < 0 ? i + 1 : i), n - 1);
                default: return Math.Max(0, Math.Min(n - 1, i));
            }
        }

        // Uploads to the graphics card. The stand-in keeps its pixels readable either way; it notes
        // that the engine would have dropped them.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Applies++;
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits;
        public RenderTextureFormat colorFormat;
        public bool useMipMap, autoGenerateMips, sRGB;

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            useMipMap = false; autoGenerateMips = true; sRGB = false;
        }

        public override string ToString() => width + "x" + height + " " + colorFormat;
    }

    public sealed class RenderTexture : Texture
    {
        bool created;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool sRGB { get; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB
                || (readWrite == RenderTextureReadWrite.Default && QualitySettings.activeColorSpace == ColorSpace.Linear);
        }

        /// <summary>
        /// Create here only sets a flag and always reports success, unlike Unity, which allocates
        /// the texture on the graphics card and can return false.
        /// </summary>
        public bool Create() { created = true; return true; }
        public void Release() => created = false;
        public bool IsCreated() => created && !dead;
    }
}

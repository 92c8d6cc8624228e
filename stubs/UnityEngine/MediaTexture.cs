// Stand-in for Unity's engine: textures, render textures and sprites as plain pixel arrays in
// memory (row 0 at the bottom, as in Unity). PNG/JPG decode with StbImageSharp, PNG encode with
// StbImageWriteSharp. Nothing is drawn.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAFloat = 20, ETC2_RGBA8 = 47 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get { return w; } set { w = value; } }
        public virtual int height { get { return h; } set { h = value; } }
        public TextureWrapMode wrapMode { get; set; }
        // Pixels of this texture, bottom row first; shared by Texture2D and RenderTexture.
        internal Color[] px = new Color[0];

        protected internal override Object CloneObject() { var t = (Texture)base.CloneObject(); t.px = (Color[])px.Clone(); return t; }

        internal void Alloc(int width, int height)
        {
            w = Math.Max(0, width); h = Math.Max(0, height);
            px = new Color[w * h];
        }

        // Nearest-neighbour copy of another texture's pixels scaled to this size.
        internal void CopyScaled(Texture src)
        {
            if (src == null || src.w == 0 || src.h == 0) return;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = src.px[(y * src.h / h) * src.w + x * src.w / w];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain (and linear, in the overload below) is ignored, so there are no mip levels;
        /// Unity builds a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Alloc(width, height);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public Color GetPixel(int x, int y)
        {
            if (w == 0 || h == 0) return Color.clear;
            x = wrapMode == TextureWrapMode.Repeat ? ((x % w) + w) % w : Math.Clamp(x, 0, w - 1);
            y = wrapMode == TextureWrapMode.Repeat ? ((y % h) + h) % h : Math.Clamp(y, 0, h - 1);
            return px[y * w + x];
        }
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color;
        }

        public Color[] GetPixels() { return (Color[])px.Clone(); }
        public void SetPixels(Color[] colors) { SetPixels(0, 0, w, h, colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Texture2D.SetPixels: array size does not match the block size");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        // Uploading to the GPU: nothing to do here.
        public void Apply() { }

        public bool Resize(int width, int height) { Alloc(width, height); return true; }

        // Reads from RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            // Nothing is read without an active render texture; Unity reads from the screen in
            // that case.
            if (rt == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height) SetPixel(destX + i, destY + j, rt.px[sy * rt.width + sx]);
                }
        }

        public bool LoadImage(byte[] data) { return LoadImage(data, false); }
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            // Always RGBA32 here; Unity loads JPG as RGB24 and PNG as ARGB32. markNonReadable is
            // ignored.
            format = TextureFormat.RGBA32;
            Alloc(img.Width, img.Height);
            var d = img.Data;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color(d[s] / 255f, d[s + 1] / 255f, d[s + 2] / 255f, d[s + 3] / 255f);
                }
            return true;
        }

        public byte[] EncodeToPNG()
        {
            var d = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = ToColor32(px[y * w + x]);
                    int t = ((h - 1 - y) * w + x) * 4;
                    d[t] = c.r; d[t + 1] = c.g; d[t + 2] = c.b; d[t + 3] = c.a;
                }
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WritePng(d, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }

        static Color32 ToColor32(Color c)
        {
            return new Color32((byte)Math.Round(Math.Clamp(c.r, 0f, 1f) * 255), (byte)Math.Round(Math.Clamp(c.g, 0f, 1f) * 255),
                (byte)Math.Round(Math.Clamp(c.b, 0f, 1f) * 255), (byte)Math.Round(Math.Clamp(c.a, 0f, 1f) * 255));
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth) { Alloc(width, height); this.depth = depth; }
        /// <summary>
        /// A new texture on every call, and ReleaseTemporary does nothing; Unity pools temporary
        /// render textures and reuses released ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) { return new RenderTexture(width, height, depthBuffer); }
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
        }
    }
}

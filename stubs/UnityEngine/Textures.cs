// Part of the engine stand-in: textures, sprites and image decoding (pixel data kept in memory).
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Texture pixels are kept as a Color array in memory, bottom row first. There is no GPU copy,
    /// so uploads and blits do nothing.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4, RFloat = 18 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; } = 1;
        public virtual bool isReadable => true;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;
        private bool mipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The linear argument is ignored, and the pixels start cleared to zero.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            this.mipChain = mipChain;
            pixels = new Color[Math.Max(0, width * height)];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    var p = new Color[16];
                    Array.Fill(p, Color.white);
                    white.SetPixels(p);
                }
                return white;
            }
        }

        public TextureFormat format { get; private set; }

        public GraphicsFormat graphicsFormat => format == TextureFormat.RFloat ? GraphicsFormat.R32_SFloat : GraphicsFormat.R8G8B8A8_UNorm;

        public int mipmapCount
        {
            get
            {
                if (!mipChain) return 1;
                var count = 1;
                for (var s = Math.Max(width, height); s > 1; s >>= 1) count++;
                return count;
            }
        }

        // Rows from the bottom row up.
        public Color[] GetPixels() => (Color[])pixels.Clone();

        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (var i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, colors.Length);
        }

        /// <summary>
        /// This does nothing, unlike Unity, which uploads the pixels to the GPU; here reads see
        /// SetPixels at once.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Nothing is rendered: a read-back gives the render texture's flat colour.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (var y = 0; y < (int)source.height && destY + y < height; y++)
                for (var x = 0; x < (int)source.width && destX + x < width; x++)
                    pixels[(destY + y) * width + destX + x] = Color.black;
        }

        internal void Replace(int newWidth, int newHeight, TextureFormat newFormat, Color[] newPixels)
        {
            width = newWidth;
            height = newHeight;
            format = newFormat;
            pixels = newPixels;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// dest is left untouched, unlike Unity, which copies source into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Every argument is ignored and a blank sprite is returned, unlike Unity, which builds the
        /// sprite from the texture and rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite();
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm = 8, R32_SFloat = 49 }
}

// Stand-in for the Unity engine's textures, cameras, lights and asset bundles. There is no
// renderer: a camera only clears its target to its background colour. PNG reading and writing
// hand on to StbImageSharp and StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }

    /// <summary>Pixels in rows from the bottom row up, as the engine keeps them.</summary>
    public class Texture : Object
    {
        internal Color32[] pixels;
        public TextureWrapMode wrapMode;
        public int width { get; private set; }
        public int height { get; private set; }
        internal void Resize(int newWidth, int newHeight) { width = newWidth; height = newHeight; pixels = new Color32[newWidth * newHeight]; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Pixel count does not match the texture size.");
            pixels = (Color32[])colors.Clone();
        }
        /// <summary>Pixels live in memory only here, so there is nothing to upload.</summary>
        public void Apply() { }
        /// <summary>Copies a block of the active render texture to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            if (active == null) throw new InvalidOperationException("ReadPixels needs an active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = active.pixels[((int)source.y + y) * active.width + (int)source.x + x];
        }
        public byte[] EncodeToPNG()
        {
            var data = new byte[pixels.Length * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[(height - 1 - y) * width + x];
                    int at = (y * width + x) * 4;
                    data[at] = c.r; data[at + 1] = c.g; data[at + 2] = c.b; data[at + 3] = c.a;
                }
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into the texture, resizing it; false when the bytes are no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int at = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.pixels[y * image.Width + x] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]);
                }
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Resize(width, height); }
        /// <summary>Frees the pixels; the texture is blank if used again.</summary>
        public void Release() { Resize(width, height); }
    }

    public sealed class Camera : Behaviour
    {
        public bool orthographic, useOcclusionCulling = true;
        public float orthographicSize = 5f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        /// <summary>Clears the target texture to the background colour; nothing is drawn.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            Color32 background = backgroundColor;
            for (int i = 0; i < targetTexture.pixels.Length; i++) targetTexture.pixels[i] = background;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public Color color = Color.white;
        public int cullingMask = -1;
    }

    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>Bundles are in the engine's own format, which the stand-in can't read: null, as for any unreadable file.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) Debug.LogError("Unable to open archive file: " + path);
            return null;
        }
        public T LoadAsset<T>(string name) where T : Object { Object asset; return assets.TryGetValue(name, out asset) ? asset as T : null; }
    }
}

// Plain stand-in for the Unity engine's textures (Texture, Texture2D, ImageConversion): pixels are kept in memory
// as 8-bit channels (row 0 at the bottom, as in Unity) and EncodeToPNG writes a real PNG (zlib IDAT, CRC32), top row first.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        private readonly TextureFormat _format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored and no mip levels are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive");
            this.width = width;
            this.height = height;
            _format = textureFormat;
            _pixels = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            _pixels[y * width + x] = Quantize(color);
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture");
            for (int i = 0; i < colors.Length; i++) _pixels[i] = Quantize(colors[i]);
        }

        /// <summary>
        /// Does nothing here because the setters write straight into the stored pixels; in Unity
        /// this uploads them to the GPU, so leaving it out changes nothing in this stub.
        /// </summary>
        public void Apply()
        {
        }

        // The stored value is what the texture format can hold (8 bits per channel, no alpha in RGB24).
        private Color32 Quantize(Color c)
        {
            Color32 q = c;
            if (_format == TextureFormat.RGB24) q.a = 255;
            return q;
        }

        public byte[] EncodeToPNG()
        {
            bool alpha = _format != TextureFormat.RGB24;
            int bpp = alpha ? 4 : 3;
            int stride = width * bpp + 1;
            byte[] raw = new byte[stride * height];
            for (int row = 0; row < height; row++)
            {
                int y = height - 1 - row;
                int o = row * stride;
                raw[o++] = 0; // filter: none
                for (int x = 0; x < width; x++)
                {
                    Color32 c = _pixels[y * width + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            byte[] idat;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                idat = ms.ToArray();
            }
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            byte[] ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)width);
            WriteBE(ihdr, 4, (uint)height);
            ihdr[8] = 8;                        // bit depth
            ihdr[9] = (byte)(alpha ? 6 : 2);    // colour type: RGBA or RGB
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", idat);
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteBE(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24);
            b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8);
            b[o + 3] = (byte)v;
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            WriteBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc32(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc32(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            byte[] tail = new byte[4];
            WriteBE(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        private static readonly uint[] CrcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        private static uint Crc32(byte[] buf, int off, int len, uint crc)
        {
            for (int i = off; i < off + len; i++) crc = CrcTable[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
    }
}

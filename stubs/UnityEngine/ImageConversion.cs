// Part of the engine stand-in: PNG decoding into a texture (8 bits per channel, rows bottom-up).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Returns false, without throwing, for empty or undecodable data (JPEG is not decoded by the stand-in).
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < Signature.Length) return false;
            for (var i = 0; i < Signature.Length; i++)
                if (data[i] != Signature[i]) return false;
            try
            {
                var pixels = DecodePng(data, out var width, out var height);
                if (pixels == null) return false;
                tex.Replace(width, height, TextureFormat.RGBA32, pixels);
                return true;
            }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException || e is EndOfStreamException)
            {
                return false;
            }
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        private static Color[] DecodePng(byte[] data, out int width, out int height)
        {
            width = height = 0;
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            var idat = new MemoryStream();
            var pos = 8;
            while (pos + 8 <= data.Length)
            {
                var length = ReadInt(data, pos);
                var type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                var start = pos + 8;
                if (length < 0 || start + length > data.Length) return null;
                switch (type)
                {
                    case "IHDR":
                        width = ReadInt(data, start);
                        height = ReadInt(data, start + 4);
                        bitDepth = data[start + 8];
                        colorType = data[start + 9];
                        interlace = data[start + 12];
                        break;
                    case "PLTE":
                        palette = data.AsSpan(start, length).ToArray();
                        break;
                    case "tRNS":
                        paletteAlpha = data.AsSpan(start, length).ToArray();
                        break;
                    case "IDAT":
                        idat.Write(data, start, length);
                        break;
                }
                if (type == "IEND") break;
                pos = start + length + 4;
            }
            if (width <= 0 || height <= 0 || interlace != 0) return null;

            var channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return null;
            var bitsPerPixel = channels * bitDepth;
            var stride = (width * bitsPerPixel + 7) / 8;
            var bpp = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[(stride + 1) * height];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                var read = 0;
                while (read < raw.Length)
                {
                    var n = z.Read(raw, read, raw.Length - read);
                    if (n == 0) return null;
                    read += n;
                }
            }

            var previous = new byte[stride];
            var line = new byte[stride];
            var result = new Color[width * height];
            for (var y = 0; y < height; y++)
            {
                var filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, line, 0, stride);
                for (var i = 0; i < stride; i++)
                {
                    var a = i >= bpp ? line[i - bpp] : 0;
                    var b = previous[i];
                    var c = i >= bpp ? previous[i - bpp] : 0;
                    line[i] = (byte)(line[i] + filter switch
                    {
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => 0,
                    });
                }
                // PNG rows are top-down; the texture keeps rows bottom-up.
                var row = height - 1 - y;
                for (var x = 0; x < width; x++)
                {
                    float Sample(int channel)
                    {
                        if (bitDepth == 16) return line[(x * channels + channel) * 2] / 255f;
                        if (bitDepth == 8) return line[x * channels + channel] / 255f;
                        var bitIndex = (x * channels + channel) * bitDepth;
                        var value = (line[bitIndex / 8] >> (8 - bitDepth - bitIndex % 8)) & ((1 << bitDepth) - 1);
                        return colorType == 3 ? value : (float)Math.Round(value * 255f / ((1 << bitDepth) - 1)) / 255f;
                    }

                    Color color;
                    switch (colorType)
                    {
                        case 0: { var g = Sample(0); color = new Color(g, g, g, 1f); break; }
                        case 2: color = new Color(Sample(0), Sample(1), Sample(2), 1f); break;
                        case 3:
                        {
                            var index = bitDepth == 8 ? line[x] : (int)Sample(0);
                            var alpha = paletteAlpha != null && index < paletteAlpha.Length ? paletteAlpha[index] / 255f : 1f;
                            color = new Color(palette[index * 3] / 255f, palette[index * 3 + 1] / 255f, palette[index * 3 + 2] / 255f, alpha);
                            break;
                        }
                        case 4: { var g = Sample(0); color = new Color(g, g, g, Sample(1)); break; }
                        default: color = new Color(Sample(0), Sample(1), Sample(2), Sample(3)); break;
                    }
                    result[row * width + x] = color;
                }
                (previous, line) = (line, previous);
            }
            return result;
        }

        private static int ReadInt(byte[] data, int offset) =>
            (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];

        private static int Paeth(int a, int b, int c)
        {
            var p = a + b - c;
            var pa = Math.Abs(p - a);
            var pb = Math.Abs(p - b);
            var pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}

// Part of the engine stand-in: PNG decoding into a texture (rows bottom-up). Only the form the server
// stand-in writes is decoded: 8-bit greyscale, unfiltered rows, no interlace.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Returns false, without throwing, for empty or undecodable data (JPEG and other PNG forms are not decoded by the stand-in).
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < Signature.Length) return false;
            for (var i = 0; i < Signature.Length; i++)
                if (data[i] != Signature[i]) return false;
            try
            {
                var pixels = DecodePng(data, out var width, out var height);
                if (pixels == null) return false;
                // markNonReadable is ignored, so the texture stays readable, while Unity drops the
                // CPU copy of the pixels when it is true.
                tex.Replace(width, height, TextureFormat.RGBA32, pixels);
                return true;
            }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException || e is EndOfStreamException)
            {
                return false;
            }
        }

        private static Color[] DecodePng(byte[] data, out int width, out int height)
        {
            width = height = 0;
            int bitDepth = 0, colorType = 0, interlace = 0;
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
                    case "IDAT":
                        idat.Write(data, start, length);
                        break;
                }
                if (type == "IEND") break;
                pos = start + length + 4;
            }
            if (width <= 0 || height <= 0 || interlace != 0 || bitDepth != 8 || colorType != 0) return null;

            var raw = new byte[(width + 1) * height];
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

            var result = new Color[width * height];
            for (var y = 0; y < height; y++)
            {
                var start = y * (width + 1);
                if (raw[start] != 0) return null;
                // PNG rows are top-down; the texture keeps rows bottom-up.
                var row = height - 1 - y;
                for (var x = 0; x < width; x++)
                {
                    var g = raw[start + 1 + x] / 255f;
                    result[row * width + x] = new Color(g, g, g, 1f);
                }
            }
            return result;
        }

        private static int ReadInt(byte[] data, int offset) =>
            (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}

// Stand-in for Unity's ImageConversion: LoadImage decodes a PNG (8-bit grey, grey+alpha, RGB, RGBA
// or palette, not interlaced) into the texture's pixels and size; other data is refused.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || !TryDecodePng(data, out int width, out int height, out Color[] pixels))
            {
                return false;
            }

            // Resizes the texture but keeps its format in this stub; Unity changes the format to
            // one chosen from the loaded image.
            tex.Resize(width, height);
            tex.SetPixels(pixels);
            tex.Apply(false, markNonReadable);
            return true;
        }

        private static bool TryDecodePng(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data.Length < Signature.Length)
            {
                return false;
            }

            for (int i = 0; i < Signature.Length; i++)
            {
                if (data[i] != Signature[i])
                {
                    return false;
                }
            }

            int bitDepth = 0;
            int colorType = 0;
            int interlace = 0;
            byte[] palette = null;
            byte[] alphaTable = null;
            var compressed = new MemoryStream();
            int pos = Signature.Length;
            while (pos + 8 <= data.Length)
            {
                int length = ReadInt(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (length < 0 || start + length > data.Length)
                {
                    return false;
                }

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
                        palette = new byte[length];
                        Array.Copy(data, start, palette, 0, length);
                        break;
                    case "tRNS":
                        alphaTable = new byte[length];
                        Array.Copy(data, start, alphaTable, 0, length);
                        break;
                    case "IDAT":
                        compressed.Write(data, start, length);
                        break;
                }

                if (type == "IEND")
                {
                    break;
                }

                pos = start + length + 4;
            }

            int channels = colorType switch
            {
                0 => 1,
                2 => 3,
                3 => 1,
                4 => 2,
                6 => 4,
                _ => 0,
            };
            if (width <= 0 || height <= 0 || bitDepth != 8 || interlace != 0 || channels == 0 || (colorType == 3 && palette == null) || compressed.Length < 2)
            {
                return false;
            }

            int stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            try
            {
                // Skip the two-byte zlib header; the rest is a raw deflate stream.
                compressed.Position = 2;
                using var inflater = new DeflateStream(compressed, CompressionMode.Decompress);
                int read = 0;
                while (read < raw.Length)
                {
                    int n = inflater.Read(raw, read, raw.Length - read);
                    if (n <= 0)
                    {
                        return false;
                    }

                    read += n;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }

            var rows = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                for (int x = 0; x < stride; x++)
                {
                    int value = raw[y * (stride + 1) + 1 + x];
                    int a = x >= channels ? rows[y * stride + x - channels] : 0;
                    int b = y > 0 ? rows[(y - 1) * stride + x] : 0;
                    int c = x >= channels && y > 0 ? rows[(y - 1) * stride + x - channels] : 0;
                    value += filter switch
                    {
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => 0,
                    };
                    rows[y * stride + x] = (byte)value;
                }
            }

            // PNG rows run top to bottom; Unity's pixels start at the bottom left.
            pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * stride + x * channels;
                    Color32 c = colorType switch
                    {
                        0 => new Color32(rows[i], rows[i], rows[i], 255),
                        2 => new Color32(rows[i], rows[i + 1], rows[i + 2], 255),
                        3 => PaletteColor(palette, alphaTable, rows[i]),
                        4 => new Color32(rows[i], rows[i], rows[i], rows[i + 1]),
                        _ => new Color32(rows[i], rows[i + 1], rows[i + 2], rows[i + 3]),
                    };
                    pixels[(height - 1 - y) * width + x] = c;
                }
            }

            return true;
        }

        private static Color32 PaletteColor(byte[] palette, byte[] alphaTable, int index)
        {
            if (index * 3 + 2 >= palette.Length)
            {
                return new Color32(0, 0, 0, 255);
            }

            byte alpha = alphaTable != null && index < alphaTable.Length ? alphaTable[index] : (byte)255;
            return new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], alpha);
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static int ReadInt(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }
}

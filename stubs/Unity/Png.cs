// Stand-in for the Unity engine's image loading: reads a PNG's size and, for non-interlaced 8-bit
// RGBA or RGB images, its pixels (rows bottom-up, as Unity stores them).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class Png
    {
        internal static (int w, int h, Color32[] pixels)? Decode(byte[] data)
        {
            if (data == null || data.Length < 33 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return null;
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            byte depth = data[24], colorType = data[25], interlace = data[28];
            var pixels = new Color32[w * h];
            int channels = colorType == 6 ? 4 : colorType == 2 ? 3 : 0;
            // For any other bit depth or colour type, or an interlaced image, the size is still
            // returned but every pixel stays (0, 0, 0, 0). Unity's image loading decodes these PNG
            // forms fully.
            if (depth != 8 || channels == 0 || interlace != 0) return (w, h, pixels);

            var idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= data.Length;)
            {
                int len = BigEndian(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                if (type == "IDAT") idat.Write(data, pos + 8, len);
                pos += 12 + len;
            }
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var bytes = raw.ToArray();

            int stride = w * channels;
            var prev = new byte[stride];
            var cur = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int rowStart = y * (stride + 1);
                byte filter = bytes[rowStart];
                for (int x = 0; x < stride; x++)
                {
                    byte a = x >= channels ? cur[x - channels] : (byte)0, b = prev[x], c = x >= channels ? prev[x - channels] : (byte)0;
                    byte v = bytes[rowStart + 1 + x];
                    cur[x] = filter switch
                    {
                        1 => (byte)(v + a),
                        2 => (byte)(v + b),
                        3 => (byte)(v + (a + b) / 2),
                        4 => (byte)(v + Paeth(a, b, c)),
                        _ => v,
                    };
                }
                for (int x = 0; x < w; x++)
                    pixels[(h - 1 - y) * w + x] = new Color32(cur[x * channels], cur[x * channels + 1], cur[x * channels + 2], channels == 4 ? cur[x * channels + 3] : (byte)255);
                (prev, cur) = (cur, prev);
            }
            return (w, h, pixels);
        }

        static int BigEndian(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        static byte Paeth(byte a, byte b, byte c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}

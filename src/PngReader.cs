/*
 * Decodes PNG bytes into a Color32 array for a texture, or returns null when the file is outside
 * what it handles. Parse walks the chunks into an Info with the header fields, palette,
 * transparency and joined image data. Decode checks the limits and inflates the data into one
 * buffer of filtered rows. Rows then undoes each row's filter in place with Predict, and Pixel
 * turns each pixel's samples into a colour.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace PetCompanion
{
    // A small PNG decoder for the textures of imported models: every colour type, 8- or
    // 16-bit samples (8-bit for palettes), no interlacing. Rows come out bottom-up.
    internal static class PngReader
    {
        /// <summary>
        /// Reads a big-endian 32-bit integer, the byte order of PNG lengths and header fields; a
        /// first byte of 0x80 or more gives a negative int.
        /// </summary>
        private static int Be(byte[] d, int p) { return (d[p]<<24)|(d[p+1]<<16)|(d[p+2]<<8)|d[p+3]; }

        private static byte[] Slice(byte[] d, int p, int n)
        {
            byte[] r = new byte[n];
            Buffer.BlockCopy(d, p, r, 0, n);
            return r;
        }

        // Samples per pixel for each colour type; 0 for an unknown type.
        private static int Channels(int type)
        {
            switch (type)
            {
                case 0: case 3: return 1;   // greyscale / palette index
                case 2: return 3;           // RGB
                case 4: return 2;           // grey+alpha
                case 6: return 4;           // RGBA
                default: return 0;
            }
        }

        /// <summary>
        /// w and h are set from the header whenever Parse found one, even if null is then returned;
        /// they are 0 when the data is not a PNG.
        /// </summary>
        internal static Color32[] Decode(byte[] d, out int w, out int h)
        {
            Info info = Parse(d);
            w = info != null ? info.W : 0;
            h = info != null ? info.H : 0;
            int channels = info != null ? Channels(info.Type) : 0;
            // Limits: a known colour type, each side from 1 to 8192, 8- or 16-bit samples with
            // palettes 8-bit only, and more IDAT bytes than the 2-byte zlib header.
            if (channels == 0 || w <= 0 || h <= 0 || w > 8192 || h > 8192
                || (info.Depth != 8 && info.Depth != 16) || (info.Type == 3 && info.Depth != 8)
                || info.Idat.Length < 3)
            {
                return null;
            }
            // Bytes per pixel and per row: 8-bit RGBA at width 4 gives 4 and 16, and each inflated
            // row takes 17 bytes because a filter-type byte leads it.
            int bytes = channels * info.Depth / 8;
            int stride = w * bytes;
            byte[] raw = new byte[(stride + 1) * h];
            byte[] z = info.Idat.ToArray();
            // The stream starts 2 bytes in, past the zlib header, because DeflateStream reads raw
            // deflate data; reading stops once raw is full.
            using (DeflateStream s = new DeflateStream(new MemoryStream(z, 2, z.Length - 2), CompressionMode.Decompress))
            {
                for (int at = 0; at < raw.Length;)
                {
                    int got = s.Read(raw, at, raw.Length - at);
                    // Data that ends before every row is filled gives null, not a partial image.
                    if (got <= 0)
                    {
                        return null;
                    }
                    at += got;
                }
            }
            return Rows(raw, w, h, bytes, stride, info);
        }

        // The predictor of each PNG filter type, from the left, upper and upper-left bytes.
        private static int Predict(int f, int a, int b, int c)
        {
            switch (f)
            {
                case 1: return a;
                case 2: return b;
                // Integer division floors, so a=5 and b=8 predict 6.
                case 3: return (a + b) / 2;
                case 4:
                    int p = a + b - c;
                    int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    // The neighbour closest to a+b-c, ties going to a, then b: for a=10, b=20,
                    // c=15, p is 15, pa 5, pb 5, pc 0, so c is chosen.
                    return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
                default: return 0;
            }
        }

        private sealed class Info
        {
            /// <summary>
            /// Type starts at -1, so without an IHDR chunk Channels gives 0 and Decode returns
            /// null.
            /// </summary>
            internal int W, H, Depth, Type = -1;
            internal byte[] Pal, Trns;
            internal MemoryStream Idat = new MemoryStream();
        }

        private static Info Parse(byte[] d)
        {
            if (d == null || d.Length < 33 || d[1] != 80 || d[2] != 78 || d[3] != 71)  // "PNG"
            {
                return null;
            }
            Info info = new Info();
            // After the 8-byte signature each chunk is a 4-byte length, a 4-byte type, the data
            // and a 4-byte CRC, hence the step of 12 plus the length; a length running past the
            // end stops the walk.
            for (int at = 8; at + 12 <= d.Length;)
            {
                int len = Be(d, at);
                string t = System.Text.Encoding.ASCII.GetString(d, at + 4, 4);
                if (len < 0 || at + 12 + len > d.Length)
                {
                    break;
                }
                if (t == "IHDR")
                {
                    info.W = Be(d, at + 8);
                    info.H = Be(d, at + 12);
                    info.Depth = d[at + 16];
                    info.Type = d[at + 17];
                    // The interlace byte; only 0, no interlacing, is accepted.
                    if (d[at + 20] != 0)
                    {
                        return null;
                    }
                }
                else if (t == "PLTE")
                {
                    info.Pal = Slice(d, at + 8, len);
                }
                else if (t == "tRNS")
                {
                    info.Trns = Slice(d, at + 8, len);
                }
                else if (t == "IDAT")
                {
                    // IDAT chunks are joined in file order into one zlib stream.
                    info.Idat.Write(d, at + 8, len);
                }
                at += 12 + len;
            }
            return info;
        }

        /// <summary>
        /// s is the byte width of one sample, so 16-bit samples are read from their first, most
        /// significant byte; tRNS applies to palette images only.
        /// </summary>
        private static Color32 Pixel(byte[] r, int o, int s, Info info)
        {
            int type = info.Type;
            if (type == 0)  // greyscale
            {
                return new Color32(r[o], r[o], r[o], 255);
            }
            if (type == 2)  // RGB
            {
                return new Color32(r[o], r[o + s], r[o + 2 * s], 255);
            }
            if (type == 3)  // palette, with alpha from tRNS
            {
                int idx = r[o];
                byte a = info.Trns != null && idx < info.Trns.Length ? info.Trns[idx] : (byte)255;
                byte[] pal = info.Pal;
                return pal == null || idx * 3 + 2 >= pal.Length
                    ? new Color32(0, 0, 0, a)
                    : new Color32(pal[idx * 3], pal[idx * 3 + 1], pal[idx * 3 + 2], a);
            }
            if (type == 4)  // grey with alpha
            {
                return new Color32(r[o], r[o], r[o], r[o + s]);
            }
            return new Color32(r[o], r[o + s], r[o + 2 * s], r[o + 3 * s]);
        }

        private static Color32[] Rows(byte[] raw, int w, int h, int bpp, int stride, Info info)
        {
            Color32[] px = new Color32[w * h];
            int cs = info.Depth / 8;  // 1 or 2 bytes per channel (8 or 16 bits)
            for (int y = 0; y < h; y++)
            {
                // The row's pixel bytes start after its filter byte; the row above is already
                // unfiltered in place, as the filters need.
                int rowAt = y * (stride + 1) + 1;
                int prevAt = y > 0 ? rowAt - stride - 1 : -1;
                int f = raw[rowAt - 1];
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= bpp ? raw[rowAt + x - bpp] : 0;
                    int b = prevAt >= 0 ? raw[prevAt + x] : 0;
                    int c = x >= bpp && prevAt >= 0 ? raw[prevAt + x - bpp] : 0;
                    raw[rowAt + x] = (byte)(raw[rowAt + x] + Predict(f, a, b, c));
                }
                for (int x = 0; x < w; x++)
                {
                    px[(h - 1 - y) * w + x] = Pixel(raw, rowAt + x * bpp, cs, info);
                }
            }
            return px;
        }
    }
}

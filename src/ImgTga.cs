/*
 * Decodes a TGA in two passes: Decode reads the header and any colour map through Palette, then
 * unpacks raw or run-length packets into one packed 0xAARRGGBB int per pixel via Pixel; Order then
 * undoes the stored row and column direction and writes R, G, B, A bytes bottom row first.
 */
using System;
using System.IO;

namespace PetCompanion
{
    // TGA to RGBA, rows bottom first as the engine's textures take them.
    // 8-bit grey, 15/16/24/32-bit colour, palettes, RLE.
    internal static class ImgTga
    {
        /// <summary>
        /// Returns w*h*4 bytes, bottom row first, using the same byte order as ImgBmp.
        /// </summary>
        internal static byte[] Decode(byte[] d, out int w, out int h)
        {
            if (d.Length < 18)
                throw new InvalidDataException("not a TGA file");
            // The low three bits give 1 palette, 2 true colour or 3 grey; kinds 9 to 11 are their
            // run-length forms.
            int type = d[2] & 7, kind = d[2];
            bool rle = kind >= 9;
            w = d[12] | d[13] << 8;
            h = d[14] | d[15] << 8;
            int bpp = d[16], desc = d[17];
            if ((type != 1 && type != 2 && type != 3) || kind > 11
                || w <= 0 || h <= 0 || ((long)w * h) > 64000000L
                || bpp != 8 && bpp != 15 && bpp != 16 && bpp != 24 && bpp != 32)
                throw new NotSupportedException("this kind of TGA (type " + d[2]
                    + ", " + bpp + " bits)");
            int p = 18 + d[0];                        // skip the image ID field
            // Palette moves p past the colour map, so p then points at the first pixel packet.
            int[] pal = Palette(d, ref p);
            int size = (bpp + 7) / 8;
            var argb = new int[w * h];
            for (int i = 0; i < argb.Length; )
            {
                int n = 1;
                bool rep = false;
                if (rle)
                {
                    Need(d, p, 1);
                    n = (d[p] & 127) + 1;             // run or raw packet, 1 to 128 pixels
                    // A set top bit makes a run: 0x83 is one pixel repeated 4 times, and 0x03 is 4
                    // separate pixels.
                    rep = d[p++] >= 128;
                }
                // A run needs one pixel's bytes; a raw packet needs only the pixels still left in
                // the image.
                Need(d, p, rep ? size : size * Math.Min(n, argb.Length - i));
                int px = Pixel(d, p, bpp, type, pal);
                // A packet reaching past the image's last pixel is cut off there.
                for (int k = 0; k < n && i < argb.Length; k++)
                    argb[i++] = rep ? px : Pixel(d, p + k * size, bpp, type, pal);
                p += rep ? size : size * n;
            }
            return Order(argb, w, h, desc, bpp);
        }

        private static void Need(byte[] d, int at, int n)
        {
            if (at < 0 || n < 0 || at + n > d.Length)
                throw new InvalidDataException("the TGA is cut short");
        }

        private static int[] Palette(byte[] d, ref int at)
        {
            // Only colour map type 1 gives a palette; entries fill from index first, and those
            // below it stay 0.
            if (d[1] != 1) return null;
            int first = d[3] | d[4] << 8, count = d[5] | d[6] << 8;
            int size = (d[7] + 7) / 8;
            Need(d, at, count * size);
            var pal = new int[first + count];
            for (int i = 0; i < count; i++)
                pal[first + i] = Pixel(d, at + i * size, d[7], 2, null);
            at += count * size;
            return pal;
        }

        private static int Pixel(byte[] d, int o, int bpp, int type, int[] pal)
        {
            switch (bpp)
            {
                case 8:
                    int v = d[o];
                    if (type != 1) return unchecked((int)0xFF000000) | v << 16 | v << 8 | v;
                    // An index past the table is clamped to its last entry.
                    return pal[Math.Min(v, pal.Length - 1)];
                case 15: case 16:
                    v = d[o] | d[o + 1] << 8;
                    return unchecked((int)0xFF000000) | (v >> 10 & 31) * 255 / 31 << 16
                        | (v >> 5 & 31) * 255 / 31 << 8 | (v & 31) * 255 / 31;
                default:
                    int a = bpp == 32 ? d[o + 3] : 255;
                    v = type == 1 ? d[o] : 0;
                    if (type != 1) return a << 24 | d[o + 2] << 16 | d[o + 1] << 8 | d[o];
                    return pal[Math.Min(v, pal.Length - 1)];
            }
        }

        private static byte[] Order(int[] argb, int w, int h, int desc, int bpp)
        {
            bool alpha = false;
            // If every alpha is 0, the image is written fully opaque.
            foreach (int c in argb) alpha |= ((c >> 24) & 255) != 0;
            var px = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                // Descriptor bit 5 (32) marks rows stored top first, and bit 4 (16) marks columns
                // stored right to left.
                int src = (desc & 32) != 0 ? h - 1 - y : y;
                for (int x = 0; x < w; x++)
                {
                    int s = (desc & 16) != 0 ? w - 1 - x : x;
                    int c = argb[src * w + s], o = (y * w + x) * 4;
                    px[o] = (byte)(c >> 16); px[o + 1] = (byte)(c >> 8); px[o + 2] = (byte)c;
                    px[o + 3] = alpha ? (byte)(c >> 24) : (byte)255;
                }
            }
            return px;
        }
    }
}

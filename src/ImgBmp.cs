/*
 * Decodes a BMP held in memory: Decode checks the headers, reads any colour table through Palette,
 * then calls Pixel for each pixel to get a packed 0xAARRGGBB value, which it splits into R, G, B,
 * A bytes bottom row first.
 */
using System;
using System.IO;

namespace PetCompanion
{
    // Windows BMP to RGBA, rows bottom first as the engine's textures take them.
    // 1-, 4-, 8-, 16-, 24- and 32-bit, uncompressed or BI_BITFIELDS (where a
    // 5-6-5 green mask is recognised for 16-bit). RLE is not supported.
    internal static class ImgBmp
    {
        /// <summary>
        /// Returns w*h*4 bytes, bottom row first. Throws InvalidDataException for a broken file and
        /// NotSupportedException for kinds it cannot read.
        /// </summary>
        internal static byte[] Decode(byte[] d, out int w, out int h)
        {
            // Needs the 14-byte file header, the "BM" signature and an info header of at least 40
            // bytes.
            if (d.Length < 54 || d[0] != 0x42 || d[1] != 0x4D
                || BitConverter.ToInt32(d, 14) < 40)
                throw new InvalidDataException("not a Windows BMP");
            // at is where pixel data starts and dib is the info header size, so the colour table
            // begins at 14 + dib.
            int at = BitConverter.ToInt32(d, 10), dib = BitConverter.ToInt32(d, 14);
            w = BitConverter.ToInt32(d, 18);
            int signedH = BitConverter.ToInt32(d, 22);
            int bpp = BitConverter.ToInt16(d, 28);
            int comp = BitConverter.ToInt32(d, 30);
            int used = BitConverter.ToInt32(d, 46);
            h = Math.Abs(signedH);
            // Only compression 0 (none) and 3 (bitfields) pass; the long product keeps the
            // 64-million-pixel cap from overflowing.
            if (comp != 0 && comp != 3 || w <= 0 || h <= 0 || ((long)w * h) > 64000000L)
                throw new NotSupportedException("this kind of BMP (compression " + comp
                    + ", " + w + "x" + h + ")");
            // the green mask right after a 40-byte header says 5-6-5
            bool green6 = comp == 3 && d.Length >= 66 &&
                BitConverter.ToInt32(d, 58) == 0x07E0;
            int[] pal = Palette(d, 14 + dib, bpp, used);
            // Rows are padded to 4-byte multiples: 3 pixels at 24 bits take 9 bytes, and (72 + 31)
            // / 32 * 4 gives 12.
            int stride = (w * bpp + 31) / 32 * 4;
            if (at < 0 || at + (long)stride * h > d.Length)
                throw new InvalidDataException("the BMP is cut short");
            var px = new byte[w * h * 4];
            bool alpha = false;
            for (int y = 0; y < h; y++)
            {
                // A negative height means rows are stored top first, so output row 0 then reads
                // the last stored row.
                int row = at + (signedH < 0 ? h - 1 - y : y) * stride;
                for (int x = 0; x < w; x++)
                {
                    int c = Pixel(d, row, x, bpp, pal, green6);
                    int o = (y * w + x) * 4;
                    px[o] = (byte)(c >> 16); px[o + 1] = (byte)(c >> 8); px[o + 2] = (byte)c;
                    px[o + 3] = (byte)(c >> 24);
                    // Only 32-bit images count, and one nonzero alpha byte anywhere keeps the
                    // file's alpha.
                    alpha |= ((c >> 24) & 255) != 0 && bpp == 32;
                }
            }
            if (bpp == 32 && !alpha)                  // the old 32-bit kind ignores the alpha byte
                for (int i = 3; i < px.Length; i += 4)
                    px[i] = 255;
            return px;
        }

        private static int[] Palette(byte[] d, int at, int bpp, int colors)
        {
            if (bpp > 8) return null;
            // A colours-used count of 0 or above 2^bpp means a full table; the array is 2^bpp long
            // and unread entries stay 0.
            int n = colors > 0 && colors <= (1 << bpp) ? colors : 1 << bpp;
            var p = new int[1 << bpp];
            for (int i = 0; i < n && at + i * 4 + 3 < d.Length; i++)   // BGRA
                p[i] = unchecked((int)0xFF000000) | d[at + i * 4 + 2] << 16 | d[at + i * 4 + 1] << 8 | d[at + i * 4];
            return p;
        }

        private static int Pixel(byte[] d, int row, int x, int bpp, int[] pal, bool green6)
        {
            switch (bpp)
            {
                case 1: return pal[d[row + x / 8] >> (7 - x % 8) & 1];
                case 4: int half = d[row + x / 2];
                        return pal[x % 2 == 0 ? half >> 4 : half & 15];
                case 8: return pal[d[row + x]];
                case 16: int p = row + x * 2, v = d[p] | d[p + 1] << 8;
                        // Without the 5-6-5 mask, 5-5-5 is used; channels scale to 0-255, so a
                        // 6-bit green of 32 gives 32 * 255 / 63 = 129.
                        int red = green6 ? (v >> 11 & 31) * 255 / 31 : (v >> 10 & 31) * 255 / 31;
                        int green = green6 ? (v >> 5 & 63) * 255 / 63 : (v >> 5 & 31) * 255 / 31;
                        return unchecked((int)0xFF000000) | red << 16 | green << 8 | (v & 31) * 255 / 31;
                case 24: int q = row + x * 3;
                        return unchecked((int)0xFF000000) | d[q + 2] << 16 | d[q + 1] << 8 | d[q];
                case 32: int r = row + x * 4;
                        return d[r + 3] << 24 | d[r + 2] << 16 | d[r + 1] << 8 | d[r];
                default: throw new NotSupportedException("BMP with " + bpp + " bits");
            }
        }
    }
}

/*
 * Validates PNG files and decodes them into 8-bit RGBA pixels with a mip chain for textures.
 * ReadHeader checks only the first 33 bytes to accept or reject a file and report its size.
 * DecodeWithMips later decodes the full bytes through DecodeRgba, confirms the size matches, flips
 * rows bottom-up and appends each halved level, with offsets sized by MipCount and ChainBytes.
 * DecodeRgba walks the chunks, inflates the joined IDAT data, reverses each scanline's filter and
 * expands every supported color type and bit depth to four bytes per pixel. The size cap and the
 * Supported table are shared by both entry points, so they accept the same files.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Tripod_invasion
{
    // Decodes PNG files into RGBA8 pixels. Interlaced (Adam7) images are unsupported and make
    // DecodeRgba return null.
    internal static class PngDecoder
    {
        /// <summary>
        /// The fixed 8-byte PNG signature that every file must start with.
        /// </summary>
        private static readonly byte[] Sig = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Header-only validation: signature, IHDR present, no interlace, and a color/depth combination the
        // filter decoder below can unpack.
        public static bool ReadHeader(string path, out int w, out int h)
        {
            // Zeroed first so failures before the size is parsed leave both at 0.
            w = h = 0;
            try
            {
                // Reading fixed offsets relies on IHDR being the first chunk, as the PNG format
                // requires.
                var head = new byte[33]; // 8 signature + 8 + 13 IHDR data + 4 crc
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int got = 0;
                    // FileStream.Read may return fewer bytes than asked, so this loops until all
                    // 33 arrive; hitting end of file first rejects the file.
                    while (got < head.Length)
                    {
                        int read = fs.Read(head, got, head.Length - got);
                        if (read <= 0) return false;
                        got += read;
                    }
                }
                for (int i = 0; i < 8; i++) if (head[i] != Sig[i]) return false;
                // Bytes 8 to 11 are the chunk length and 12 to 15 its type.
                if (head[12] != 'I' || head[13] != 'H' || head[14] != 'D' || head[15] != 'R') return false;
                w = BE32(head, 16); h = BE32(head, 20);
                // Within IHDR data, offset 8 is bit depth, 9 color type and 12 interlace;
                // DecodeRgba separately rejects nonzero compression or filter methods at offsets
                // 10 and 11.
                int bitDepth = head[24], colorType = head[25], interlace = head[28];
                // The 16384 cap matches DecodeRgba and keeps w * h * 4 within int range.
                return w > 0 && h > 0 && w <= 16384 && h <= 16384 && interlace == 0 && Supported(colorType, bitDepth);
            }
            catch { return false; }
        }

        /// <summary>
        /// Color types are 0 gray, 2 RGB, 3 indexed, 4 gray-alpha and 6 RGBA, with the bit depths
        /// the PNG standard allows for each; Sample and To8 handle exactly these depths.
        /// </summary>
        private static bool Supported(int ct, int bd)
        {
            switch (ct)
            {
                case 0: return bd == 1 || bd == 2 || bd == 4 || bd == 8 || bd == 16; // gray
                case 3: return bd == 1 || bd == 2 || bd == 4 || bd == 8;             // indexed, via PLTE
                case 2: case 4: case 6: return bd == 8 || bd == 16;                  // rgb / gray-alpha / rgba
                default: return false;
            }
        }

        private static int BE32(byte[] b, int o)
        {
            // Big-endian read; a top byte of 128 or more gives a negative int, which callers
            // reject.
            return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
        }

        public static int MipCount(int w, int h)
        {
            // Counts halvings of the longer side down to 1, plus the base level: 256x128 gives 9.
            int l = Math.Max(w, h), n = 1;
            while (l > 1) { l >>= 1; n++; }
            return n;
        }

        public static int ChainBytes(int w, int h)
        {
            int total = 0;
            // Each level is max(1, w >> i) by max(1, h >> i) pixels at 4 bytes: 4x2 gives 32 + 8 +
            // 4 = 44 bytes.
            for (int m = MipCount(w, h), i = 0; i < m; i++)
                total += Math.Max(1, w >> i) * Math.Max(1, h >> i) * 4;
            return total;
        }

        // Decodes the image, stores it bottom-up and appends a full 2x2 box-filtered mip chain.
        // Returns null if decoding fails or the size differs from the expected one.
        public static byte[] DecodeWithMips(byte[] file, int expectW, int expectH)
        {
            int w, h;
            // Returns top-down rows, so the first row is the top of the image.
            byte[] pix = DecodeRgba(file, out w, out h); // internal top-down, mip 0 only
            if (pix == null || w != expectW || h != expectH) return null;

            byte[] chain = new byte[ChainBytes(w, h)];
            int rowBytes = w * 4;
            // Unity textures are stored bottom-up while `pix` is top-down: write the source rows
            // flipped.
            for (int row = 0; row < h; row++)
                Buffer.BlockCopy(pix, (h - 1 - row) * rowBytes, chain, row * rowBytes, rowBytes);

            // off is where the next level is written and prevOff where the level being reduced
            // starts; level 0 occupies the first w * h * 4 bytes.
            int prevOff = 0, mw = w, mh = h, off = w * h * 4;
            int mips = MipCount(w, h);
            for (int m = 1; m < mips; m++)
            {
                int nw = Math.Max(1, mw >> 1), nh = Math.Max(1, mh >> 1);
                for (int y = 0; y < nh; y++)
                {
                    // Clamping covers odd and 1-pixel sizes: with mh = 1 both rows are 0, and in a
                    // 3-wide level x = 1 gives col0 = 2 with col1 clamped to 2.
                    int row0 = Math.Min(mh - 1, y * 2), row1 = Math.Min(mh - 1, y * 2 + 1);
                    for (int x = 0; x < nw; x++)
                    {
                        int col0 = Math.Min(mw - 1, x * 2), col1 = Math.Min(mw - 1, x * 2 + 1);
                        int a = prevOff + (row0 * mw + col0) * 4;
                        int b = prevOff + (row0 * mw + col1) * 4;
                        int c = prevOff + (row1 * mw + col0) * 4;
                        int d = prevOff + (row1 * mw + col1) * 4;
                        int o = off + (y * nw + x) * 4;
                        for (int k = 0; k < 4; k++)
                            chain[o + k] = (byte)((chain[a + k] + chain[b + k] + chain[c + k] + chain[d + k] + 2) >> 2);
                    }
                }
                // Each level is built from the one just written, so all levels inherit the
                // bottom-up row order and sit back to back in the chain.
                prevOff = off;
                off += nw * nh * 4;
                mw = nw; mh = nh;
            }
            return chain;
        }

        public static byte[] DecodeRgba(byte[] f, out int w, out int h)
        {
            w = h = 0;
            // 33 bytes is the minimum for the signature plus a full IHDR chunk.
            if (f == null || f.Length < 33) return null;
            for (int i = 0; i < 8; i++) if (f[i] != Sig[i]) return null;

            int bitDepth = 0, colorType = -1, interlace = -1;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            // pos always points at a chunk's 4-byte length field.
            int pos = 8;
            // Every chunk must fit the buffer; a short or lying IHDR/chunk length returns null.
            while (pos + 8 <= f.Length)
            {
                int len = BE32(f, pos);
                // A length with its high bit set reads as negative; the 12 extra bytes are the
                // length, type and CRC fields.
                if (len < 0 || pos + 12 + len > f.Length) return null;
                int type = pos + 4, data = pos + 8;
                // Builds the chunk type from its four ASCII bytes for comparison.
                string name = "" + (char)f[type] + (char)f[type + 1] + (char)f[type + 2] + (char)f[type + 3];
                if (name == "IHDR")
                {
                    w = BE32(f, data); h = BE32(f, data + 4);
                    bitDepth = f[data + 8]; colorType = f[data + 9];
                    // PNG defines only method 0 for both compression and filtering.
                    if (f[data + 10] != 0 || f[data + 11] != 0) return null; // compression/filter methods
                    interlace = f[data + 12];
                }
                else if (name == "PLTE") { palette = new byte[len]; Buffer.BlockCopy(f, data, palette, 0, len); }
                else if (name == "tRNS") { trns = new byte[len]; Buffer.BlockCopy(f, data, trns, 0, len); }
                else if (name == "IDAT") idat.Write(f, data, len);
                else if (name == "IEND") break;
                // Steps over the data and the 4-byte CRC to the next chunk.
                pos += 12 + len;
            }
            // A file without IHDR leaves w at 0 and is rejected here.
            if (w <= 0 || h <= 0 || w > 16384 || h > 16384 || interlace != 0 || !Supported(colorType, bitDepth)) return null;
            if (colorType == 3 && palette == null) return null;

            // Maps color type to samples per pixel; only 6 remains for the final 4 once Supported
            // has passed.
            int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 3 ? 1 : colorType == 4 ? 2 : 4;
            int bpp = channels * bitDepth;                        // bits per pixel
            // Bytes per scanline rounded up: 1-bit gray 10 wide gives (10 + 7) / 8 = 2 bytes,
            // RGBA8 10 wide gives 40.
            int stride = (w * bpp + 7) / 8;                       // bytes per scanline
            // The filters' left neighbor is one whole pixel back, but at least one byte for
            // sub-byte depths: RGBA8 gives 4, 16-bit RGB 6, 1-bit gray 1.
            int bpx = Math.Max(1, bpp / 8);                       // filter distance in bytes
            // Multiplies in long so a large stride times height cannot overflow; each scanline
            // carries one extra leading filter-type byte.
            if ((long)(stride + 1) * h > Array.MaxLength) return null;

            // Inflate exactly the expected filtered-scanline size; a short stream returns null.
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            // ZLibStream handles the zlib header and checksum around the deflate data; inflated
            // bytes beyond raw.Length are not read.
            using (var inf = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read, got = 0;
                while (got < raw.Length && (read = inf.Read(raw, got, raw.Length - got)) > 0) got += read;
                if (got < raw.Length) return null;
            }

            // prev starts as zeros, which is how the filters treat the row above the first
            // scanline.
            var prev = new byte[stride];
            var cur = new byte[stride];
            var filtered = new byte[stride * h];
            for (int y = 0; y < h; y++)
            {
                int rowOff = y * (stride + 1);
                int ft = raw[rowOff];
                Buffer.BlockCopy(raw, rowOff + 1, cur, 0, stride);
                switch (ft)
                {
                    case 0: break;
                    case 1:
                        // Sub filter: the first bpx bytes have no left neighbor and stay as
                        // stored; byte casts make all filter sums wrap modulo 256.
                        for (int x = bpx; x < stride; x++) cur[x] = (byte)(cur[x] + cur[x - bpx]);
                        break;
                    case 2:
                        // Up filter adds the byte directly above.
                        for (int x = 0; x < stride; x++) cur[x] = (byte)(cur[x] + prev[x]);
                        break;
                    case 3:
                        for (int x = 0; x < stride; x++)
                        {
                            int left = x >= bpx ? cur[x - bpx] : 0, up = prev[x];
                            // Average filter adds the floor of the left and up mean, summed in int
                            // so 255 + 255 does not wrap first.
                            cur[x] = (byte)(cur[x] + ((left + up) >> 1));
                        }
                        break;
                    case 4:
                        for (int x = 0; x < stride; x++)
                        {
                            int a = x >= bpx ? cur[x - bpx] : 0, b = prev[x], c = x >= bpx ? prev[x - bpx] : 0;
                            // Paeth predictor: picks whichever of left, up or upper-left is
                            // closest to left + up - upper-left, with ties going to left, then up.
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            int pr = (pa <= pb && pa <= pc) ? a : (pb <= pc ? b : c);
                            cur[x] = (byte)(cur[x] + pr);
                        }
                        break;
                    // An unknown filter type rejects the image.
                    default: return null;
                }
                Buffer.BlockCopy(cur, 0, filtered, y * stride, stride);
                // After the swap prev holds the row just decoded, ready to serve as the row above
                // the next one.
                var tmp = prev; prev = cur; cur = tmp; // recycle the two scanline buffers
            }

            // Unpack to 8-bit RGBA.
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                int rowOff = y * stride;
                for (int x = 0; x < w; x++)
                {
                    int o = (y * w + x) * 4;
                    byte r, g, b, a = 255;
                    switch (colorType)
                    {
                        case 0:
                            int gray = Sample(filtered, rowOff, x, bitDepth);
                            r = g = b = (byte)To8(gray, bitDepth);
                            // For gray, tRNS holds one 16-bit key compared with the unscaled
                            // sample, so it works at every bit depth; a match makes the pixel
                            // fully transparent.
                            if (trns != null && trns.Length >= 2 && gray == ((trns[0] << 8) | trns[1])) a = 0;
                            break;
                        case 2:
                            int sr = Sample(filtered, rowOff, x * 3, bitDepth);
                            int sg = Sample(filtered, rowOff, x * 3 + 1, bitDepth);
                            int sb = Sample(filtered, rowOff, x * 3 + 2, bitDepth);
                            r = (byte)To8(sr, bitDepth); g = (byte)To8(sg, bitDepth); b = (byte)To8(sb, bitDepth);
                            // For RGB, all three samples must equal the three 16-bit keys for the
                            // pixel to become transparent.
                            if (trns != null && trns.Length >= 6 && sr == ((trns[0] << 8) | trns[1])
                                && sg == ((trns[2] << 8) | trns[3]) && sb == ((trns[4] << 8) | trns[5])) a = 0;
                            break;
                        case 3:
                            int idx = Sample(filtered, rowOff, x, bitDepth);
                            // An index beyond the palette gives black instead of reading outside
                            // the array.
                            if (idx * 3 + 2 < palette.Length) { r = palette[idx * 3]; g = palette[idx * 3 + 1]; b = palette[idx * 3 + 2]; }
                            else { r = g = b = 0; }
                            // tRNS here is a per-index alpha table; indices past its end stay
                            // opaque.
                            if (trns != null && idx < trns.Length) a = trns[idx];
                            break;
                        case 4:
                            r = g = b = (byte)To8(Sample(filtered, rowOff, x * 2, bitDepth), bitDepth);
                            a = (byte)To8(Sample(filtered, rowOff, x * 2 + 1, bitDepth), bitDepth);
                            break;
                        // Reached only for color type 6 (RGBA), since Supported admits no other
                        // remaining type.
                        default:
                            r = (byte)To8(Sample(filtered, rowOff, x * 4, bitDepth), bitDepth);
                            g = (byte)To8(Sample(filtered, rowOff, x * 4 + 1, bitDepth), bitDepth);
                            b = (byte)To8(Sample(filtered, rowOff, x * 4 + 2, bitDepth), bitDepth);
                            a = (byte)To8(Sample(filtered, rowOff, x * 4 + 3, bitDepth), bitDepth);
                            break;
                    }
                    rgba[o] = r; rgba[o + 1] = g; rgba[o + 2] = b; rgba[o + 3] = a;
                }
            }
            return rgba;
        }

        /// <summary>
        /// Returns sample number index from a row. Sub-byte samples are packed most significant bit
        /// first: at 2 bits, index 5 is bit 10, so it reads byte 1, shifts by 8 - 2 - 2 = 4 and
        /// masks with 3.
        /// </summary>
        private static int Sample(byte[] img, int rowOff, int index, int bitDepth)
        {
            switch (bitDepth)
            {
                case 8: return img[rowOff + index];
                case 16: return (img[rowOff + index * 2] << 8) | img[rowOff + index * 2 + 1];
                default:
                    int bit = index * bitDepth;
                    byte b = img[rowOff + (bit >> 3)];
                    int shift = 8 - bitDepth - (bit & 7);
                    return (b >> shift) & ((1 << bitDepth) - 1);
            }
        }

        /// <summary>
        /// Scales to 0..255 so the maximum maps to 255: 4-bit 15 times 17 and 2-bit 3 times 85 both
        /// give 255, and 16-bit keeps only the high byte.
        /// </summary>
        private static int To8(int v, int bitDepth)
        {
            switch (bitDepth)
            {
                case 8: return v;
                case 16: return v >> 8;
                case 4: return v * 17;
                case 2: return v * 85;
                case 1: return v * 255;
                default: return v;
            }
        }
    }
}

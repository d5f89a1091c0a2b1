/*
 * Decodes and encodes the limited PNG form the cards use, working on a flat RGBA byte array of
 * Width×Height×4. Decode walks the chunks after the signature, checking each CRC with Crc32,
 * reading the header, gathering all IDAT data into one stream and stopping at IEND. It then
 * inflates that data and undoes the per-row filters, filling alpha with 255 for RGB sources.
 * EncodeRgb does the reverse for RGB only: it filters each row with whichever of the five filters
 * sums smallest, compresses the rows and writes IHDR, one IDAT and IEND. Both sides share Predict,
 * so they agree on every filter.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Personnel.Cards
{
    /// <summary>
    /// The small PNG codec cards need: reads 8-bit RGB and RGBA (non-interlaced, every
    /// filter) and writes 8-bit RGB. Anything else throws.
    /// </summary>
    public static class CardPng
    {
        /// <summary>
        /// The fixed eight-byte PNG signature; IsPng compares the start of the data with it, and
        /// Decode starts reading chunks right after it.
        /// </summary>
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Rgba holds Width*Height pixels, four bytes each in R, G, B, A order, rows top to bottom.
        /// </summary>
        public sealed class Image { public int Width, Height; public byte[] Rgba; }

        public static bool IsPng(byte[] data)
        {
            if (data == null || data.Length < Signature.Length) return false;
            for (int i = 0; i < Signature.Length; i++)
                if (data[i] != Signature[i]) return false;
            return true;
        }

        public static Image Decode(byte[] png)
        {
            if (!IsPng(png)) throw new InvalidDataException("not a PNG");
            int width = 0, height = 0, channels = 0;
            var idat = new MemoryStream();
            for (int pos = Signature.Length; ;)
            {
                // Every chunk needs 12 bytes around its data: a 4-byte length, a 4-byte type and a
                // 4-byte CRC.
                if (png.Length - pos < 12) throw new InvalidDataException("the PNG is truncated");
                uint length = ReadUInt(png, pos);
                // The uint length is compared as a long, so a huge length is rejected here and
                // cannot wrap into a negative size.
                if (length > png.Length - pos - 12) throw new InvalidDataException("the PNG is truncated");
                int size = (int)length, data = pos + 8;
                var body = new byte[size + 4];
                Buffer.BlockCopy(png, pos + 4, body, 0, body.Length);
                // The CRC covers the type and the data but not the length, which is why body
                // starts at pos + 4.
                if (Crc32.Compute(body) != ReadUInt(png, data + size))
                    throw new InvalidDataException("bad chunk CRC");
                string type = Encoding.ASCII.GetString(png, pos + 4, 4);
                // pos moves past the CRC before the type is handled, so the branches below read
                // from data; chunks of any other type are passed over once their CRC checks out.
                pos = data + size + 4;
                if (type == "IHDR")
                {
                    // A second IHDR, seen as channels already being set, or one that is not 13
                    // bytes long is rejected.
                    if (channels != 0 || size != 13) throw new InvalidDataException("bad IHDR");
                    width = (int)ReadUInt(png, data);
                    height = (int)ReadUInt(png, data + 4);
                    byte depth = png[data + 8], colour = png[data + 9];
                    // Bytes 10 to 12 (compression, filter method and interlace) must all be 0.
                    // Widths above int.MaxValue have turned negative in the cast and fail the size
                    // check below.
                    if (depth != 8 || (colour != 2 && colour != 6) || png[data + 10] != 0 || png[data + 11] != 0 || png[data + 12] != 0)
                        throw new NotSupportedException($"only 8-bit RGB/RGBA non-interlaced PNGs are read (depth {depth}, colour type {colour}, interlace {png[data + 12]})");
                    if (width <= 0 || height <= 0)
                        throw new InvalidDataException($"bad image size {width}x{height}");
                    // Colour type 6 is RGBA at 4 bytes a pixel; type 2 is RGB at 3.
                    channels = colour == 6 ? 4 : 3;
                }
                else if (type == "IDAT")
                {
                    if (channels == 0) throw new InvalidDataException("IDAT before IHDR");
                    // IDAT data is joined in order, since one zlib stream may span several chunks.
                    idat.Write(png, data, size);
                }
                else if (type == "IEND") break;
            }
            // The loop above ends only at IEND or by throwing, so a file with no header or image
            // data fails here.
            if (channels == 0 || idat.Length == 0) throw new InvalidDataException("missing IHDR or IDAT");

            int stride = width * channels;
            // Each row is one filter byte plus stride bytes; a 10-pixel RGB image has 31 bytes per
            // row.
            var raw = new byte[(long)(stride + 1) * height];
            idat.Position = 0;
            // ReadExactly throws if the inflated data is shorter than the rows need; any extra
            // data is ignored.
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.ReadExactly(raw);

            var rgba = new byte[(long)width * height * 4];
            // prev starts as zeros, which stands for the row above the first row, as PNG filtering
            // requires.
            byte[] prev = new byte[stride], cur = new byte[stride];
            for (int y = 0, o = 0; y < height; y++, o += stride + 1)
            {
                int filter = raw[o];
                if (filter > 4) throw new InvalidDataException("bad filter type " + filter);
                for (int i = 0; i < stride; i++)
                {
                    // a is the same channel one pixel left in the row already rebuilt, b the byte
                    // above and c the byte above-left; a and c are 0 for the first pixel.
                    int a = i >= channels ? cur[i - channels] : 0, c = i >= channels ? prev[i - channels] : 0;
                    // Adding as a byte wraps modulo 256: a stored 250 with a prediction of 10
                    // gives 4.
                    cur[i] = (byte)(raw[o + 1 + i] + Predict(filter, a, prev[i], c));
                }
                for (int x = 0, q = y * width * 4; x < width; x++, q += 4)
                {
                    Buffer.BlockCopy(cur, x * channels, rgba, q, 3);
                    // RGB sources get alpha 255; RGBA sources keep their own alpha.
                    rgba[q + 3] = channels == 4 ? cur[x * 4 + 3] : (byte)255;
                }
                (prev, cur) = (cur, prev);
            }
            return new Image { Width = width, Height = height, Rgba = rgba };
        }

        /// <summary>An 8-bit RGB PNG of the pixels (alpha dropped), each row with the filter that sums smallest.</summary>
        public static byte[] EncodeRgb(int width, int height, byte[] rgba)
        {
            // The length is checked as a long so a large width*height cannot overflow into a
            // matching size.
            if (width <= 0 || height <= 0 || rgba == null || rgba.Length != (long)width * height * 4)
                throw new ArgumentException("pixel buffer does not match the size");
            int stride = width * 3;
            var raw = new byte[(long)(stride + 1) * height];
            byte[] prev = new byte[stride], cur = new byte[stride], trial = new byte[stride];
            for (int y = 0, o = 0; y < height; y++, o += stride + 1)
            {
                // Copying 3 of every 4 bytes drops alpha.
                for (int x = 0, q = y * width * 4; x < width; x++, q += 4)
                    Buffer.BlockCopy(rgba, q, cur, x * 3, 3);
                long best = long.MaxValue;
                for (int filter = 0; filter <= 4; filter++)
                {
                    long sum = 0;
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= 3 ? cur[i - 3] : 0, c = i >= 3 ? prev[i - 3] : 0;
                        trial[i] = (byte)(cur[i] - Predict(filter, a, prev[i], c));
                        // Residuals are summed as signed bytes, so 255 counts as 1 (it is -1);
                        // this favours filters that leave values near zero.
                        sum += Math.Abs((int)(sbyte)trial[i]);
                    }
                    // With best starting at long.MaxValue, filter 0 is always stored first; the
                    // strict test keeps the lower-numbered filter on a tie.
                    if (sum >= best) continue;
                    best = sum;
                    raw[o] = (byte)filter;
                    Buffer.BlockCopy(trial, 0, raw, o + 1, stride);
                }
                (prev, cur) = (cur, prev);
            }

            var ihdr = new byte[13];
            WriteUInt(ihdr, 0, (uint)width);
            WriteUInt(ihdr, 4, (uint)height);
            // Bytes 10 to 12 stay 0: standard compression, standard filtering, no interlace.
            ihdr[8] = 8; // bit depth; colour type 2 (RGB) follows
            ihdr[9] = 2;
            var packed = new MemoryStream();
            // leaveOpen keeps packed usable after disposing the zlib stream, which writes the
            // compressed tail; ToArray is read only after the using ends.
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw);
            var png = new MemoryStream();
            png.Write(Signature);
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", packed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>
        /// Filter 0 predicts 0, 1 predicts left, 2 predicts above, 3 the floored average and 4
        /// Paeth. Example for 4: a=10, b=20, c=15 gives p=15, pa=5, pb=5, pc=0, so c is chosen.
        /// </summary>
        private static int Predict(int filter, int a, int b, int c)
        {
            switch (filter)
            {
                case 1: return a;
                case 2: return b;
                case 3: return (a + b) >> 1;
                case 4:
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                default: return 0;
            }
        }

        /// <summary>
        /// The length field counts the data only, while the CRC is taken over the type plus the
        /// data, matching what Decode checks.
        /// </summary>
        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var body = new byte[data.Length + 4];
            Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            var word = new byte[4];
            WriteUInt(word, 0, (uint)data.Length);
            s.Write(word);
            s.Write(body);
            WriteUInt(word, 0, Crc32.Compute(body));
            s.Write(word);
        }

        /// <summary>
        /// Both helpers use big-endian order, as PNG stores every multi-byte integer.
        /// </summary>
        private static void WriteUInt(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
        private static uint ReadUInt(byte[] d, int o) => ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3];
    }
}

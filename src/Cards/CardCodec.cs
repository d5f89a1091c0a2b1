using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Personnel.Cards
{
    /// <summary>
    /// The plain-data result of reading a card image. No known-cards check is
    /// made here, this code does not know it.
    /// </summary>
    public sealed class CardReadResult
    {
        /// <summary>
        /// On failure only Error and Message are set, so Contents and ContentHash stay null and
        /// Version and BitsPerChannel stay zero. A successful result leaves Message null.
        /// </summary>
        public CardReadError Error;
        public string Message;
        public CardContents Contents;
        public string ContentHash;
        public int Version;
        public int BitsPerChannel;

        public bool Ok => Error == CardReadError.None;
    }

    /// <summary>
    /// The reader and the writer of the card format. Kept free of Unity and of
    /// the game so the whole codec can be exercised from a plain console.
    /// </summary>
    public static class CardCodec
    {
        public const int FormatVersion = 1;
        public const int Width = 900;
        public const int Height = 1260;
        private const int HeaderBytes = 14;
        /// <summary>
        /// The header always uses one bit per channel, which is 112 channels. A reader can
        /// therefore find it before it knows the bit depth of the data.
        /// </summary>
        private const int HeaderChannels = HeaderBytes * 8;

        // A level that decompresses far beyond this is not worth taking in,
        // however small the file is. A real card is about a hundred kilobytes.
        public const long MaxUnpackedBytes = 8L * 1024 * 1024;

        public const string NpcEntry = "npc.json";
        public const string MetaEntry = "meta.json";
        public const string PortraitEntry = "portrait.png";
        public const string LayersPrefix = "layers/";

        private static readonly byte[] Magic = { 0x4E, 0x50, 0x43, 0x56 }; // NPCV

        /// <summary>
        /// The most card data one image can hold at a bit depth. Three color
        /// channels per pixel, less the header that carries the magic.
        /// </summary>
        public static int Capacity(int width, int height, int bitsPerChannel)
        {
            // At 900 by 1260 this is 3,402,000 channels less 112. That holds 425,236 bytes at one
            // bit per channel and 850,472 at two.
            long channels = (long)width * height * 3 - HeaderChannels;
            if (channels <= 0) return 0;
            return (int)Math.Min(int.MaxValue, channels * bitsPerChannel / 8);
        }

        /// <summary>
        /// Writes the card into an RGBA pixel buffer, changing only the lowest
        /// color bits. The alpha channel carries no data and is made opaque.
        /// Returns the bit depth that was used.
        /// </summary>
        public static int Embed(byte[] rgba, int width, int height, CardContents contents)
        {
            if (rgba == null || rgba.Length != width * height * 4)
                throw new ArgumentException("pixel buffer does not match the size");

            byte[] data = Pack(contents);
            // One bit is tried first so the fewest colour bits change. Two bits are used only when
            // the data does not fit, and anything larger throws.
            int bits = data.Length <= Capacity(width, height, 1) ? 1
                     : data.Length <= Capacity(width, height, 2) ? 2 : 0;
            if (bits == 0)
                throw new InvalidOperationException(
                    $"card data is {data.Length / 1024} KB, the image holds {Capacity(width, height, 2) / 1024} KB");

            byte[] header = new byte[HeaderBytes];
            Buffer.BlockCopy(Magic, 0, header, 0, 4);
            header[4] = FormatVersion;
            header[5] = (byte)bits;
            // The magic takes bytes 0 to 3, then come the version and the bit depth. The data
            // length and its CRC-32 follow, each as four big-endian bytes.
            WriteUInt(header, 6, (uint)data.Length);
            WriteUInt(header, 10, Crc32.Compute(data));

            var cursor = new ChannelCursor(rgba);
            for (int i = 0; i < HeaderBytes; i++)
                for (int bit = 7; bit >= 0; bit--)
                    cursor.Write((header[i] >> bit) & 1, 1);

            int mask = (1 << bits) - 1;
            // Each byte goes out high bits first, in chunks of the chosen depth. At two bits a
            // byte takes four channels, at shifts 6, 4, 2 and 0.
            for (int i = 0; i < data.Length; i++)
                for (int shift = 8 - bits; shift >= 0; shift -= bits)
                    cursor.Write((data[i] >> shift) & mask, bits);

            // Every pixel is opaque. A viewer that composites against a
            // checkerboard would otherwise shift the low bits whenever it
            // blends a pixel against the background.
            for (int i = 3; i < rgba.Length; i += 4)
                rgba[i] = 255;
            return bits;
        }

        /// <summary>Writes the card into a copy of the pixels and encodes it as PNG.</summary>
        public static byte[] Write(byte[] rgba, int width, int height, CardContents contents)
        {
            // The caller's buffer is left unchanged. The bit depth that Embed returns is not
            // passed on.
            byte[] pixels = (byte[])rgba.Clone();
            Embed(pixels, width, height, contents);
            return CardPng.EncodeRgb(width, height, pixels);
        }

        public static CardReadResult Read(byte[] png)
        {
            if (!CardPng.IsPng(png))
                return Fail(CardReadError.NotPng, "This file is not a PNG image.");
            CardPng.Image image;
            // A decode failure is reported as NotPng as well.
            try { image = CardPng.Decode(png); }
            catch (Exception ex) { return Fail(CardReadError.NotPng, "The PNG could not be decoded: " + ex.Message); }
            return Read(image.Rgba, image.Width, image.Height);
        }

        public static CardReadResult Read(byte[] rgba, int width, int height)
        {
            // The product is taken as long so large sizes cannot overflow before the comparison.
            if ((long)width * height * 3 < HeaderChannels)
                return Fail(CardReadError.NotACard, "This image is too small to be a card.");

            var cursor = new ChannelCursor(rgba);
            byte[] header = new byte[HeaderBytes];
            for (int i = 0; i < HeaderBytes; i++) header[i] = ReadByte(cursor, 1);
            for (int i = 0; i < 4; i++)
                if (header[i] != Magic[i])
                    return Fail(CardReadError.NotACard, "This image has no NPC card data.");

            int version = header[4];
            int bits = header[5];
            // The version is checked before the bit depth, so a newer card with a different header
            // reports TooNew rather than Damaged.
            if (version > FormatVersion) return Fail(CardReadError.TooNew,
                $"This card uses format {version}; update Personnel to read it.");
            if (version < 1 || (bits != 1 && bits != 2)) return Fail(CardReadError.Damaged, "The card header is damaged.");

            uint length = ReadUInt(header, 6);
            uint crc = ReadUInt(header, 10);
            // The length is bounded by what the image can carry before the array is allocated, so
            // a garbled header cannot request more. Zero is refused because a card always carries
            // npc.json.
            if (length == 0 || length > Capacity(width, height, bits))
                return Fail(CardReadError.Damaged, "The card header is damaged.");

            byte[] data = new byte[length];
            for (int i = 0; i < data.Length; i++) data[i] = ReadByte(cursor, bits);
            // Any changed low bit, as after lossy re-encoding, fails this check.
            if (Crc32.Compute(data) != crc)
                return Fail(CardReadError.Damaged,
                    "This image lost its card data. It was probably compressed or converted; use the original PNG.");

            CardContents contents;
            // Archive, size and missing-entry errors all end up here as Invalid.
            try { contents = Unpack(data); }
            catch (Exception ex)
            {
                return Fail(CardReadError.Invalid, "The card data is not valid: " + ex.Message);
            }
            // The hash is taken from the unpacked contents, not the archive bytes, so compression
            // does not change it.
            return new CardReadResult { Contents = contents, ContentHash = ContentHash(contents), Version = version, BitsPerChannel = bits };
        }

        /// <summary>
        /// Hashes every entry except the meta block, in name order, so the
        /// same card content gives the same hash whatever its meta says.
        /// </summary>
        public static string ContentHash(CardContents contents)
        {
            // Each entry goes in as its UTF-8 name, a zero byte, its length as eight big-endian
            // bytes, then its data. The length keeps one entry's bytes from reading as part of the
            // next. The result is 64 lowercase hex characters. Like Pack, this throws on a blank
            // npc.json or a refused layer name.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = new MemoryStream())
            {
                foreach (var entry in Ordered(contents))
                {
                    if (entry.Key == MetaEntry) continue;
                    byte[] name = Encoding.UTF8.GetBytes(entry.Key);
                    stream.Write(name, 0, name.Length);
                    stream.WriteByte(0);
                    byte[] size = new byte[8];
                    ulong value = (ulong)entry.Value.Length;
                    for (int i = 7; i >= 0; i--) { size[i] = (byte)value; value >>= 8; }
                    stream.Write(size, 0, 8);
                    stream.Write(entry.Value, 0, entry.Value.Length);
                }
                var hash = sha.ComputeHash(stream.ToArray());
                var sb = new StringBuilder();
                foreach (var octet in hash) sb.Append(octet.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// A layer name becomes part of a path in the extracted card, so only
        /// plain PNG names are accepted. Anything else is rejected when a
        /// card is written and skipped when one is read.
        /// </summary>
        public static bool IsSafeLayerName(string name)
        {
            // Only letters, digits, underscore, hyphen and dot pass, so no slash or backslash can
            // reach the path. char.IsLetterOrDigit also accepts non-ASCII letters.
            if (string.IsNullOrEmpty(name) || name.Length > 96) return false;
            if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return false;
            if (name[0] == '.') return false;
            foreach (char c in name)
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')) return false;
            return true;
        }

        /// <summary>
        /// This is a lazy iterator, so its exceptions surface only when the sequence is enumerated,
        /// which Ordered does at once.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, byte[]>> Entries(CardContents c)
        {
            if (string.IsNullOrWhiteSpace(c.NpcJson))
                throw new InvalidOperationException("card has no npc.json");
            yield return new KeyValuePair<string, byte[]>(NpcEntry, Encoding.UTF8.GetBytes(c.NpcJson));
            if (c.MetaJson != null)
                yield return new KeyValuePair<string, byte[]>(MetaEntry, Encoding.UTF8.GetBytes(c.MetaJson));
            if (c.Portrait != null)
                yield return new KeyValuePair<string, byte[]>(PortraitEntry, c.Portrait);
            foreach (var layer in c.Layers)
            {
                if (!IsSafeLayerName(layer.Key))
                    throw new InvalidOperationException("layer file name '" + layer.Key + "' is not allowed");
                yield return new KeyValuePair<string, byte[]>(LayersPrefix + layer.Key, layer.Value);
            }
        }

        private static byte[] Pack(CardContents contents)
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed.
                // Disposing is what writes the central directory, so ToArray must come after it.
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var e in Ordered(contents))
                    {
                        // PNG data is already compressed and is stored as it is. This suffix test
                        // is case-sensitive, unlike the one in IsSafeLayerName.
                        var entry = archive.CreateEntry(e.Key, e.Key.EndsWith(".png", StringComparison.Ordinal)
                            ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                        // A fixed timestamp and the sorted order make packing the same contents
                        // independent of when it runs.
                        entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                        using (var s = entry.Open()) s.Write(e.Value, 0, e.Value.Length);
                    }
                }
                return memory.ToArray();
            }
        }

        private static CardContents Unpack(byte[] body)
        {
            var c = new CardContents();
            long unpacked = 0;
            using (var archive = new ZipArchive(new MemoryStream(body), ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Directory entries carry no data and are skipped.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                    // Declared sizes are summed before each entry is read, so an archive claiming
                    // more than MaxUnpackedBytes is refused early.
                    unpacked += entry.Length;
                    if (entry.Length < 0 || unpacked > MaxUnpackedBytes)
                        throw new InvalidDataException("card data is too large");
                    byte[] data = ReadAll(entry);
                    // Data of another size than declared is rejected, which keeps the running
                    // total accurate.
                    if (data.Length != entry.Length)
                        throw new InvalidDataException("entry " + entry.FullName + " has the wrong size");

                    string name = entry.FullName;
                    // A repeated name overwrites the earlier value. Any other name throws,
                    // including a layer that IsSafeLayerName refuses, and the whole card is then
                    // Invalid.
                    if (name == NpcEntry) c.NpcJson = Encoding.UTF8.GetString(data);
                    else if (name == MetaEntry) c.MetaJson = Encoding.UTF8.GetString(data);
                    else if (name == PortraitEntry) c.Portrait = data;
                    else if (name.StartsWith(LayersPrefix, StringComparison.Ordinal)
                             && IsSafeLayerName(name.Substring(LayersPrefix.Length)))
                        c.Layers[name.Substring(LayersPrefix.Length)] = data;
                    else throw new InvalidDataException("unexpected file '" + name + "'");
                }
            }
            if (string.IsNullOrWhiteSpace(c.NpcJson))
                throw new InvalidDataException("npc.json is missing");
            return c;
        }

        private static byte[] ReadAll(ZipArchiveEntry entry)
        {
            using (var s = entry.Open())
            using (var m = new MemoryStream())
            {
                var buffer = new byte[81920];
                int n;
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    m.Write(buffer, 0, n);
                    // This is checked while inflating, because the declared length comes from the
                    // archive itself.
                    if (m.Length > MaxUnpackedBytes)
                        throw new InvalidDataException("card data is too large");
                }
                return m.ToArray();
            }
        }

        private static CardReadResult Fail(CardReadError e, string message) =>
            new CardReadResult { Error = e, Message = message };

        /// <summary>
        /// Big-endian, matching ReadUInt below.
        /// </summary>
        private static void WriteUInt(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
        private static uint ReadUInt(byte[] d, int o) => ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3];

        /// <summary>
        /// Hands out the color channels in the same order every time, stepping
        /// over the alpha channel. Reading and writing have to walk these in
        /// lockstep, so this does not exist in two copies.
        /// </summary>
        private sealed class ChannelCursor
        {
            private readonly byte[] _rgba;
            private int _index;

            public ChannelCursor(byte[] rgba) { _rgba = rgba; }

            private int Next()
            {
                // Indexes 3, 7, 11 and so on hold alpha in RGBA order and are stepped over, giving
                // 0, 1, 2, 4, 5, 6, 8.
                if ((_index & 3) == 3) _index++;
                if (_index >= _rgba.Length)
                    throw new InvalidOperationException("ran past the end of the image");
                return _index++;
            }

            public void Write(int value, int bits)
            {
                int at = Next();
                int mask = (1 << bits) - 1;
                // Only the bits under the mask change, and the rest of the colour value is kept.
                _rgba[at] = (byte)((_rgba[at] & ~mask) | (value & mask));
            }

            public int Read(int bits)
            {
                return _rgba[Next()] & ((1 << bits) - 1);
            }
        }

        private static byte ReadByte(ChannelCursor c, int bits)
        {
            int v = 0;
            // This inverts the writing loop in Embed. It reads 8 / bits chunks and shifts them in
            // high first.
            for (int shift = 8 - bits; shift >= 0; shift -= bits) v = (v << bits) | c.Read(bits);
            return (byte)v;
        }

        private static IEnumerable<KeyValuePair<string, byte[]>> Ordered(CardContents c)
        {
            var arr = new List<KeyValuePair<string, byte[]>>(Entries(c));
            // Ordinal order gives layers/, meta.json, npc.json, portrait.png, whatever order the
            // dictionary enumerates in. Pack and ContentHash both rely on it.
            arr.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            return arr;
        }
    }
}

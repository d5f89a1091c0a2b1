/*
 * Checks that a card written into a 40×40 image reads back with the same JSON, portrait, layer and
 * content hash, and that each kind of bad input gives its own CardReadError. The refusal cases
 * edit decoded pixels directly, setting low bits in the channel order these tests assume the codec
 * uses, then re-encode them as a PNG before reading.
 */
using System.Text;
using Personnel.Cards;

namespace Personnel.Tests
{
    public class CardCodecTests
    {
        private const int Size = 40;

        private static byte[] Pixels(int width, int height)
        {
            var rgba = new byte[width * height * 4];
            for (int i = 0; i < rgba.Length; i++) rgba[i] = (byte)(i * 7 + i / 97);
            return rgba;
        }

        private static CardContents Contents()
        {
            var contents = new CardContents
            {
                NpcJson = "{\"id\":\"card_test\",\"name\":\"Card Test\"}",
                MetaJson = "{\"creator\":\"tester\"}",
                Portrait = CardPng.EncodeRgb(4, 4, Pixels(4, 4)),
            };
            contents.Layers["face.png"] = CardPng.EncodeRgb(2, 2, Pixels(2, 2));
            return contents;
        }

        // Writes bytes one bit per colour channel, MSB first, from colour channel `channel` on.
        private static void WriteBits(byte[] rgba, int channel, byte[] bytes)
        {
            foreach (byte b in bytes)
                for (int bit = 7; bit >= 0; bit--, channel++)
                {
                    // Colour channel n is byte n + n / 3, which skips every fourth byte: channels
                    // 0, 1 and 2 map to bytes 0, 1 and 2, channel 3 to byte 4 and channel 5 to
                    // byte 6, so alpha is never touched.
                    int at = channel + channel / 3;
                    // Clears the low bit and sets it to bit `bit` of b, leaving the other seven
                    // bits as they were.
                    rgba[at] = (byte)((rgba[at] & ~1) | ((b >> bit) & 1));
                }
        }

        private static CardReadError Reread(CardPng.Image image) =>
            CardCodec.Read(CardPng.EncodeRgb(image.Width, image.Height, image.Rgba)).Error;

        [Fact]
        public void WrittenCardReadsBack()
        {
            var contents = Contents();
            var result = CardCodec.Read(CardCodec.Write(Pixels(Size, Size), Size, Size, contents));

            Assert.True(result.Ok, result.Message);
            Assert.Equal(contents.NpcJson, result.Contents.NpcJson);
            Assert.Equal(contents.MetaJson, result.Contents.MetaJson);
            Assert.Equal(contents.Portrait, result.Contents.Portrait);
            Assert.Equal(contents.Layers["face.png"], Assert.Single(result.Contents.Layers).Value);
            Assert.Equal(CardCodec.ContentHash(contents), result.ContentHash);
        }

        [Fact]
        public void BadFilesAreRefused()
        {
            byte[] card = CardCodec.Write(Pixels(Size, Size), Size, Size, Contents());
            Assert.Equal(CardReadError.NotPng, CardCodec.Read(Encoding.UTF8.GetBytes("not an image")).Error);
            Assert.Equal(CardReadError.NotACard, CardCodec.Read(CardPng.EncodeRgb(Size, Size, Pixels(Size, Size))).Error);

            var damaged = CardPng.Decode(card);
            // Flips the low bit of colour channel 400 (byte 400 + 133 = 533), and the read must
            // report Damaged.
            damaged.Rgba[400 + 400 / 3] ^= 1;
            Assert.Equal(CardReadError.Damaged, Reread(damaged));

            var newer = CardPng.Decode(card);
            // Overwrites embedded byte 4 (channels 32 to 39) with 2 and leaves everything else
            // intact.
            WriteBits(newer.Rgba, 4 * 8, new byte[] { 2 });
            Assert.Equal(CardReadError.TooNew, Reread(newer));

            byte[] data = Encoding.UTF8.GetBytes("this is not a zip archive");
            uint crc = Crc32.Compute(data);
            var broken = CardPng.Decode(CardPng.EncodeRgb(Size, Size, Pixels(Size, Size)));
            // Builds a 14-byte header over a plain image: four fixed bytes, two ones, the length
            // as a big-endian 32-bit value (0, 0, 0, 25 here) and the payload's CRC-32 big-endian,
            // so only the payload itself can be at fault.
            WriteBits(broken.Rgba, 0, new byte[] { 0x4E, 0x50, 0x43, 0x56, 1, 1, 0, 0, 0, (byte)data.Length,
                (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
            WriteBits(broken.Rgba, 14 * 8, data);
            Assert.Equal(CardReadError.Invalid, Reread(broken));
        }
    }
}

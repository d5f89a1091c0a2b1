using System.Collections.Generic;

namespace Personnel.Cards
{
    /// <summary>
    /// What a card carries inside the image. All of it is packed together
    /// into one archive.
    /// </summary>
    public sealed class CardContents
    {
        public string NpcJson;
        public string MetaJson;
        public byte[] Portrait;
        /// <summary>
        /// Keys are bare file names without "layers/". Ordinal keys keep names that differ only in
        /// case apart.
        /// </summary>
        public Dictionary<string, byte[]> Layers = new Dictionary<string, byte[]>(System.StringComparer.Ordinal);
    }
}

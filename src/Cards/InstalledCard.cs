using System;

namespace Personnel.Cards
{
    /// <summary>
    /// A card that has been taken in, as it is remembered afterwards.
    /// </summary>
    public sealed class InstalledCard
    {
        public string Code;
        public string Name;
        public string Role;
        public string Creator;
        /// <summary>
        /// When filled from CardCodec.ContentHash, this is 64 lowercase hex characters and ignores
        /// meta.json.
        /// </summary>
        public string ContentHash;
        public string NpcId;
        public DateTime ImportedAt;
        public string BasedOn;
        public string Source;
        public string Replaces;
    }
}

namespace Personnel.Cards
{
    /// <summary>
    /// The plain-data result of taking a card into the installed set.
    /// </summary>
    public sealed class CardImportResult
    {
        /// <summary>
        /// Ok is set on its own here, not derived from Error as in CardReadResult.
        /// </summary>
        public bool Ok;
        public bool AlreadyInstalled;
        public bool Replaced;
        public string Code;
        public string Name;
        public string NpcId;
        public CardReadError Error;
        public string Message;
    }
}

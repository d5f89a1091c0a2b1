namespace Personnel.Cards
{
    /// <summary>Why a card could not be read; None on success.</summary>
    public enum CardReadError
    {
        None = 0,
        NotPng,
        NotACard,
        TooNew,
        Damaged,
        Invalid,
    }
}

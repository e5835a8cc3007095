namespace CalradiaRoundtable.Models
{
    /// <summary>
    /// Why a council was called.
    /// </summary>
    public enum RoundtableReason
    {
        WarOpened,
        TargetLost,
        Peacetime,
        GreatExpeditionExpired,
        Manual,
        Reload
    }
}

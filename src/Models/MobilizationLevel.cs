namespace CalradiaRoundtable.Models
{
    /// <summary>
    /// Council resolution levels. Saves keep the int, and (int)level &gt;= 2 counts as offensive.
    /// </summary>
    public enum MobilizationLevel
    {
        Build = 0,
        Defend = 1,
        Harass = 2,
        Raid = 3,
        Expedition = 4,
        GreatExpedition = 5
    }
}

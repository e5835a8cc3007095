namespace CalradiaRoundtable.Models
{
    /// <summary>
    /// A clan's private action against the realm's resolution.
    /// </summary>
    public enum PrivateActionType
    {
        Plunder,
        Siege,
        PrivatePact
    }
}

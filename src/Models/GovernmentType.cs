namespace CalradiaRoundtable.Models
{
    /// <summary>
    /// Forms of government, in the order of GovernmentTypes.All. Saves keep the int, -1 for none.
    /// </summary>
    public enum GovernmentType
    {
        Autocracy = 0,
        Oligarchy = 1,
        Senate = 2,
        Federation = 3
    }
}

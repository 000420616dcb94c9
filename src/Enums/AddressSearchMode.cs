namespace DalvaNex.Client.Enums
{
    /// <summary>
    /// What a map keyword search matches: the asset key or the address column.
    /// </summary>
    public enum AddressSearchMode
    {
        AssetKey = 0,
        Address = 1
    }
}

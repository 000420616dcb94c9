namespace DalvaNex.Client.Enums
{
    /// <summary>
    /// Which server API a version check or base address is for.
    /// </summary>
    public enum ApiType
    {
        None = 0,
        Auth = 1,
        Client = 2,
        Content = 3
    }
}

namespace DalvaNex.Client.Enums
{
    /// <summary>
    /// Kind of entry in the alerts list.
    /// </summary>
    public enum AlertType
    {
        Invalid = 0,
        Message = 1,
        Alert = 2
    }
}

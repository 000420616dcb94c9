namespace DalvaNex.Client.Enums
{
    /// <summary>
    /// Job type access, as the server's AccessTypeId; a Read query (&lt;= 2) also takes Write rows.
    /// </summary>
    public enum AccessType
    {
        Write = 1,
        Read = 2
    }
}

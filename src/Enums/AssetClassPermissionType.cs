namespace DalvaNex.Client.Enums
{
    /// <summary>
    /// Permission on an asset class, as the server's PermissionId; a missing id counts as Full (4).
    /// </summary>
    public enum AssetClassPermissionType
    {
        None = 1,
        NoAccess = None,
        ReadOnly = 2,
        NonFinancial = 3,
        Full = 4,
        ReadWrite = Full
    }
}

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// Which page the shared map serves. None comes first so the first hook counts as a change.
    /// </summary>
    public enum MapBaseMode
    {
        None,
        JobList,
        JobEdit
    }
}

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// What the next sketched geometry on the map is for.
    /// </summary>
    public enum MapBaseGeometryEditingMode
    {
        None,
        AddDefect
    }
}

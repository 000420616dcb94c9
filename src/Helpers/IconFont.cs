namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// Material Design Icons glyphs named in XAML through x:Static.
    /// </summary>
    public static class IconFont
    {
        public const string Search = "\uDB80\uDF49";
        public const string ClearSearch = "\uDB80\uDD56";
        public const string Check = "\uDB80\uDD2C";
    }
}

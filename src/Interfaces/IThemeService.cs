namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Switches the Themed* resources between the dark and light entries.
    /// </summary>
    public interface IThemeService
    {
        /// <summary>
        /// The saved choice.
        /// </summary>
        bool IsDarkTheme { get; }

        /// <summary>
        /// Applies and saves the theme.
        /// </summary>
        void SetTheme(bool isDarkTheme);

        /// <summary>
        /// Applies the saved theme.
        /// </summary>
        void SetSavedTheme();
    }
}

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Looks up texts in the app resources in the current language.
    /// </summary>
    public interface ITranslator
    {
        /// <summary>
        /// The text for the key in the current language.
        /// </summary>
        string Translate(string key);

        /// <summary>
        /// Switches the language by culture code, e.g. "fr".
        /// </summary>
        void ChangeLanguage(string languageCode);
    }
}

/*
 * Looks up localised strings in the AppResources resource set for the current thread's UI culture.
 * ChangeLanguage sets that culture and AppResources.Culture together, so lookups here and through
 * AppResources use the same language.
 */
using System.Resources;
using System.Reflection;
using System.Globalization;
using System.Threading;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Resources;

namespace DalvaNex.Client.Services
{
    public class TranslatorService : ITranslator
    {
        const string ResourceId = "DalvaNex.Client.Resources.AppResources";

        /// <summary>
        /// Lazy builds the ResourceManager on the first Translate call and shares it across all
        /// instances.
        /// </summary>
        static readonly System.Lazy<ResourceManager> Resmgr = new System.Lazy<ResourceManager>(() => new ResourceManager(ResourceId, typeof(StringHelper).GetTypeInfo().Assembly));

        public string Translate(string key)
        {
            string translation;

            var ci = Thread.CurrentThread.CurrentUICulture;
            translation = Resmgr.Value.GetString(key, ci);

            // A missing key comes back in brackets, so "Save" becomes "[Save]". Untranslated text
            // then shows on screen instead of a null.
            if (translation == null)
            {
                translation = "[" + key + "]";
            }

            return translation;
        }

        public void ChangeLanguage(string languageCode)
        {
            // An unknown code makes CultureInfo throw CultureNotFoundException before either
            // culture is changed.
            var ci = new CultureInfo(languageCode);
            Thread.CurrentThread.CurrentUICulture = ci;
            AppResources.Culture = ci;
        }
    }
}

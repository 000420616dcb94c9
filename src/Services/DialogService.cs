/*
 * Shows modal alerts on the current Xamarin.Forms main page. Title, message and captions are
 * treated as translation keys unless the untranslated variant is used, and the four-argument form
 * returns the user's choice.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Services
{
    public class DialogService : IDialogService
    {
        private readonly ITranslator _translator;

        public DialogService(ITranslator translator)
        {
            _translator = translator;
        }

        public async Task DisplayAlert(string title, string message, string buttonCaption)
        {
            // Callers such as the registration service pass keys like
            // CloudDeviceRegistrationFailureTitle, which become display text here.
            string translatedTitle = _translator.Translate(title);
            string translatedMessage = _translator.Translate(message);
            string translatedButtonCaption = _translator.Translate(buttonCaption);

            // Application.Current.MainPage is read at call time, so a main page must already be
            // set when an alert is raised.
            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(translatedTitle, translatedMessage, translatedButtonCaption);
        }

        /// <summary>
        /// Shows the strings exactly as given, for text that is already in its final display form.
        /// </summary>
        public async Task DisplayUntranslatedAlert(string title, string message, string buttonCaption)
        {
            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(title, message, buttonCaption);
        }

        public async Task<bool> DisplayAlert(string title, string message, string acceptButtonCaption, string cancelButtonCaption)
        {
            string translatedTitle = _translator.Translate(title);
            string translatedMessage = _translator.Translate(message);
            string translatedAcceptButtonCaption = _translator.Translate(acceptButtonCaption);
            string translatedCancelButtonCaption = _translator.Translate(cancelButtonCaption);

            // Xamarin.Forms yields true when the accept button is tapped and false for cancel.
            return await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(translatedTitle, translatedMessage, translatedAcceptButtonCaption, translatedCancelButtonCaption);
        }
    }
}

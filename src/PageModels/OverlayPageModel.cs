/*
 * Base model for popup overlay pages. It resolves the translator from the FreshTinyIoC container
 * itself and closes by popping the top page off Rg.Plugins.Popup's navigation stack. The public
 * NotifyAppearing and NotifyDisappearing methods forward to protected virtual hooks that
 * subclasses override.
 */
using System;
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;
using FreshMvvm;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class OverlayPageModel
    {
        protected ITranslator _translator;

        public OverlayPageModel()
        {
            var container = FreshTinyIoC.FreshTinyIoCContainer.Current;
            _translator = container.Resolve<ITranslator>();
        }

        public string PageTitle { get; set; }

        public string CloseText => _translator.Translate("Close");

        public string CloseIcon => "\U000f0156";

        Command _closeCommand;
        /// <summary>
        /// Created once and cached; subclasses change the closing behaviour by overriding
        /// CloseAction.
        /// </summary>
        public virtual Command CloseCommand => _closeCommand ?? (_closeCommand = new Command(async () => await CloseAction()));

        protected virtual async Task CloseAction()
        {
            await PopupNavigation.Instance.PopAsync(true);
        }

        public void NotifyAppearing(object sender)
        {
            ViewIsAppearing(sender);
        }

        public void NotifyDisappearing(object sender)
        {
            ViewIsDisappearing(sender);
        }

        protected virtual void ViewIsAppearing(object sender) { }

        protected virtual void ViewIsDisappearing(object sender) { }
    }
}

/*
 * Forwards this popup page's appearing and disappearing events to an OverlayPageModel held as its
 * binding context, passing the page itself along; back-button and background-click handling stay
 * with the base popup page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;

namespace DalvaNex.Client.Pages
{
    public class OverlayPage : PopupPage
    {
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The as-cast yields null when the binding context is missing or of another type, so
            // the model is notified only when it is an OverlayPageModel.
            var model = this.BindingContext as PageModels.OverlayPageModel;
            if (model != null)
            {
                model.NotifyAppearing(this);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            var model = this.BindingContext as PageModels.OverlayPageModel;
            if (model != null)
            {
                model.NotifyDisappearing(this);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        protected override bool OnBackgroundClicked()
        {
            return base.OnBackgroundClicked();
        }
    }
}

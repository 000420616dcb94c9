// Stand-in for FreshMvvm (not served here): CoreMethods push and pop page models on the real
// Xamarin.Forms navigation of the app's main page and show alerts through the model's page.
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FreshMvvm
{
    /// <summary>Navigation and alerts for a page model.</summary>
    public interface IPageModelCoreMethods
    {
        /// <summary>Builds T's page with data and pushes it, on the modal stack if modal.</summary>
        Task PushPageModel<T>(object data = null, bool modal = false, bool animate = true) where T : FreshBasePageModel;

        /// <summary>Pops the page on top and passes data to the pushing model's ReverseInit.</summary>
        Task PopPageModel(object data, bool modal = false, bool animate = true);

        /// <summary>Shows an alert through the model's page.</summary>
        Task DisplayAlert(string title, string message, string cancel);
    }

    /// <summary>CoreMethods of one page model.</summary>
    public class PageModelCoreMethods : IPageModelCoreMethods
    {
        private readonly Page _currentPage;
        private readonly FreshBasePageModel _currentPageModel;

        /// <summary>Creates the methods for a page and its model.</summary>
        public PageModelCoreMethods(Page currentPage, FreshBasePageModel pageModel)
        {
            _currentPage = currentPage;
            _currentPageModel = pageModel;
        }

        /// <inheritdoc/>
        public async Task PushPageModel<T>(object data = null, bool modal = false, bool animate = true) where T : FreshBasePageModel
        {
            var page = FreshPageModelResolver.ResolvePageModel<T>(data);
            ((FreshBasePageModel)page.BindingContext).PreviousPageModel = _currentPageModel;
            if (modal)
            {
                await Root().Navigation.PushModalAsync(new NavigationPage(page), animate);
            }
            else
            {
                await TopStack().PushAsync(page, animate);
            }
        }

        /// <inheritdoc/>
        public async Task PopPageModel(object data, bool modal = false, bool animate = true)
        {
            // Pops whatever is on top: the app pops pages that it pushed non-modal with modal: true.
            var modalStack = Root().Navigation.ModalStack;
            var top = TopStack();
            if (top.NavigationStack.Count > 1)
            {
                await top.PopAsync(animate);
            }
            else if (modalStack.Count > 0)
            {
                await Root().Navigation.PopModalAsync(animate);
            }
            _currentPageModel.PreviousPageModel?.ReverseInit(data);
        }

        /// <inheritdoc/>
        public Task DisplayAlert(string title, string message, string cancel)
        {
            return _currentPage.DisplayAlert(title, message, cancel);
        }

        private static Page Root()
        {
            return Application.Current.MainPage;
        }

        // The navigation of the page stack on top: the top modal page's, else the detail's.
        private static INavigation TopStack()
        {
            var page = Root().Navigation.ModalStack.LastOrDefault() ?? Root();
            if (page is FlyoutPage flyout)
            {
                // MasterDetailPage is a FlyoutPage too.
                page = flyout.Detail;
            }
            return page.Navigation;
        }
    }
}

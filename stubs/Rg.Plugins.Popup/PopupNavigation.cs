// Stand-in for Rg.Plugins.Popup (not served here): a popup stack above the app's pages; the host
// shows PopupStack's last page on top.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Contracts
{
    /// <summary>Pushes and pops popup pages.</summary>
    public interface IPopupNavigation
    {
        /// <summary>The popups shown, the top one last.</summary>
        IReadOnlyList<PopupPage> PopupStack { get; }

        /// <summary>Shows page on top.</summary>
        Task PushAsync(PopupPage page, bool animate = true);

        /// <summary>Hides the top popup.</summary>
        Task PopAsync(bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    /// <summary>The app's popup navigation.</summary>
    public static class PopupNavigation
    {
        /// <summary>The one popup stack.</summary>
        public static IPopupNavigation Instance { get; } = new PopupStackNavigation();

        private sealed class PopupStackNavigation : IPopupNavigation
        {
            private readonly List<PopupPage> _stack = new List<PopupPage>();

            public IReadOnlyList<PopupPage> PopupStack
            {
                get
                {
                    lock (_stack)
                    {
                        return _stack.ToArray();
                    }
                }
            }

            public Task PushAsync(PopupPage page, bool animate = true)
            {
                lock (_stack)
                {
                    _stack.Add(page);
                }
                // Parented to the application so DynamicResource and StaticResource lookups reach App.xaml.
                page.Parent = Application.Current;
                page.SendAppearing();
                return Task.CompletedTask;
            }

            public Task PopAsync(bool animate = true)
            {
                PopupPage page;
                lock (_stack)
                {
                    page = _stack.LastOrDefault() ?? throw new InvalidOperationException("No page in PopupStack");
                    _stack.RemoveAt(_stack.Count - 1);
                }
                page.SendDisappearing();
                page.Parent = null;
                return Task.CompletedTask;
            }
        }
    }
}

/*
 * Binds to a SidePanel set as BindingContext. The toggle's tap runs the panel's
 * ShowHidePanelCommand, the shortcut column shows one SidePanelItemControl per FilteredItems
 * entry, and the whole view's visibility follows the panel's IsVisible. When the binding context
 * becomes a SidePanel, the view registers itself as the panel's handler, so the panel opens and
 * closes the column through ShowPanel and HidePanel.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// The wizard's side panel: a toggle button and, while open, a column of page shortcuts. It
    /// shows while its SidePanel is visible and becomes that panel's handler.
    /// </summary>
    public class SidePanelView : StackLayout, ISidePanelHandler
    {
        /// <summary>
        /// Starts hidden, so only the toggle shows until ShowPanel is called.
        /// </summary>
        private readonly StackLayout _items = new StackLayout { IsVisible = false, Spacing = 0 };

        public SidePanelView()
        {
            HorizontalOptions = LayoutOptions.End;
            VerticalOptions = LayoutOptions.Start;
            var toggle = new Label { Text = "\uDB80\uDF5C", HorizontalTextAlignment = TextAlignment.Center, Margin = new Thickness(10) };
            toggle.SetDynamicResource(StyleProperty, "IconLabelAccentLarge");
            var tap = new TapGestureRecognizer();
            // The path resolves against the SidePanel bound to this view, not against the label.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(SidePanel.ShowHidePanelCommand));
            toggle.GestureRecognizers.Add(tap);
            BindableLayout.SetItemTemplate(_items, new DataTemplate(typeof(SidePanelItemControl)));
            _items.SetBinding(BindableLayout.ItemsSourceProperty, nameof(SidePanel.FilteredItems));
            this.SetBinding(IsVisibleProperty, nameof(SidePanel.IsVisible));
            Children.Add(toggle);
            Children.Add(_items);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Any other binding context leaves the handler unset.
            if (BindingContext is SidePanel panel)
            {
                panel.SidePanelHandler = this;
            }
        }

        /// <summary>Shows the shortcuts.</summary>
        public Task ShowPanel()
        {
            _items.IsVisible = true;
            // The change takes effect at once, so a completed task is returned.
            return Task.CompletedTask;
        }

        /// <summary>Hides the shortcuts.</summary>
        public Task HidePanel()
        {
            _items.IsVisible = false;
            return Task.CompletedTask;
        }
    }
}

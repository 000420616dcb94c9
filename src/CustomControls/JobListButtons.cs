/*
 * Builds one horizontal bar of six MenuButtons, each with a glyph and a localized caption. The
 * commands and caption visibility bind by path to the inherited BindingContext, so the page model
 * must expose these commands and IsTablet. Visibility of the last two buttons binds instead to
 * this control's own properties.
 */
using DalvaNex.Client.Resources;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// Bottom bar of the job list. Its buttons bind to the page model's Show*Command through the
    /// inherited BindingContext; bulk change and routing show only while enabled.
    /// </summary>
    public class JobListButtons : ContentView
    {
        public static readonly BindableProperty BulkChangeEnabledProperty = BindableProperty.Create(
            nameof(BulkChangeEnabled), typeof(bool), typeof(JobListButtons), false);

        public static readonly BindableProperty RoutingEnabledProperty = BindableProperty.Create(
            nameof(RoutingEnabled), typeof(bool), typeof(JobListButtons), false);

        private readonly StackLayout _bar = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };

        public JobListButtons()
        {
            // The colour is set on the inner bar, not on this view, as a dynamic resource so it
            // follows theme changes.
            _bar.SetDynamicResource(BackgroundColorProperty, "MenuBackgroundColor");
            AddButton("\U000F0279", AppResources.Jobs, "ShowListCommand", null);
            AddButton("\U000F034D", AppResources.Map, "ShowMapCommand", null);
            AddButton("\U000F0232", AppResources.FilterJobs, "ShowFilterCommand", null);
            AddButton("\U000F0415", AppResources.AddJob, "ShowAddCommand", null);
            AddButton("\U000F0139", AppResources.BulkChange, "ShowBulkChangeCommand", nameof(BulkChangeEnabled));
            AddButton("\U000F046A", AppResources.Reroute, "ShowRouteCommand", nameof(RoutingEnabled));
            Content = _bar;
        }

        /// <summary>Shows the bulk change button.</summary>
        public bool BulkChangeEnabled
        {
            get => (bool)GetValue(BulkChangeEnabledProperty);
            set => SetValue(BulkChangeEnabledProperty, value);
        }

        /// <summary>Shows the routing button.</summary>
        public bool RoutingEnabled
        {
            get => (bool)GetValue(RoutingEnabledProperty);
            set => SetValue(RoutingEnabledProperty, value);
        }

        private void AddButton(string icon, string label, string command, string visibleWhen)
        {
            var button = new MenuButton { IconText = icon, LabelText = label, HorizontalOptions = LayoutOptions.FillAndExpand };
            button.SetBinding(MenuButton.TapCommandProperty, command);
            // IsLabelVisible follows the context's IsTablet.
            button.SetBinding(MenuButton.IsLabelVisibleProperty, "IsTablet");
            if (visibleWhen != null)
            {
                // source: this makes the binding read this control rather than the page model, so
                // BulkChangeEnabled and RoutingEnabled must be set on the control itself. Both
                // default to false, which hides these buttons.
                button.SetBinding(IsVisibleProperty, new Binding(visibleWhen, source: this));
            }
            _bar.Children.Add(button);
        }
    }
}

/*
 * Builds the settings page's view tree in code: a scrolling grid whose rows alternate caption
 * labels with option grids of tappable icon buttons, followed by a URL editor and a delete button.
 * Each option button shows its selected state through a binding and, when tapped, runs a command
 * with a fixed parameter. Static resources are read from the page dictionary first and then from
 * the application's.
 */
using System.Resources;
using DalvaNex.Client.Behaviors;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    public partial class SettingsPage : ContentPage
    {
        private const string ThemeIcon = "\uDB80\uDCDF";
        private const string LanguageIcon = "\uDB81\uDDCA";
        private const string IndicatorIcon = "\uDB80\uDCE3";
        private const string NoIcon = "\uDB80\uDD56";
        private const string YesIcon = "\uDB80\uDD2C";

        /// <summary>
        /// The thirteen row heights pair each Auto caption row with a 40-high option row for rows 0
        /// to 9; rows 10 to 12 hold the URL caption, editor and delete button, and the row indices
        /// given to the helpers must stay in step with this array.
        /// </summary>
        private void InitializeComponent()
        {
            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            ControlTemplate = (ControlTemplate)GetStaticResource("ActivityIndicatorTemplate");
            this.SetBinding(TitleProperty, "PageTitle");

            var reverseBoolConverter = (IValueConverter)GetStaticResource("ReverseBoolConverter");
            var languageSelectionConverter = (IValueConverter)GetStaticResource("LanguageSelectionConverter");
            var trueValue = GetStaticResource("True");
            var falseValue = GetStaticResource("False");

            var layoutGrid = new Grid
            {
                RowSpacing = 0,
                Margin = new Thickness(10)
            };
            var rowHeights = new[]
            {
                GridLength.Auto, new GridLength(40),
                GridLength.Auto, new GridLength(40),
                GridLength.Auto, new GridLength(40),
                GridLength.Auto, new GridLength(40),
                GridLength.Auto, new GridLength(40),
                GridLength.Auto, GridLength.Auto,
                GridLength.Star
            };
            foreach (var height in rowHeights)
            {
                layoutGrid.RowDefinitions.Add(new RowDefinition { Height = height });
            }

            // Theme
            layoutGrid.Children.Add(CreateCaptionLabel("ThemeCaption", 0));
            var themeGrid = CreateOptionGrid(1, 2);
            themeGrid.Children.Add(CreateOptionButton(0, ThemeIcon, "DarkCaption",
                new Binding("IsDarkTheme"), "ChangeThemeCommand", trueValue));
            themeGrid.Children.Add(CreateOptionButton(1, ThemeIcon, "LightCaption",
                new Binding("IsDarkTheme", converter: reverseBoolConverter), "ChangeThemeCommand", falseValue));
            layoutGrid.Children.Add(themeGrid);

            // Language
            layoutGrid.Children.Add(CreateCaptionLabel("LanguageCaption", 2));
            var languageGrid = CreateOptionGrid(3, 3);
            languageGrid.Children.Add(CreateOptionButton(0, LanguageIcon, "EnglishCaption",
                new Binding("LanguageCode", converter: languageSelectionConverter, converterParameter: "en"), "ChangeLanguageCommand", "en"));
            languageGrid.Children.Add(CreateOptionButton(1, LanguageIcon, "FrenchCaption",
                new Binding("LanguageCode", converter: languageSelectionConverter, converterParameter: "fr"), "ChangeLanguageCommand", "fr"));
            languageGrid.Children.Add(CreateOptionButton(2, LanguageIcon, "SpanishCaption",
                new Binding("LanguageCode", converter: languageSelectionConverter, converterParameter: "es"), "ChangeLanguageCommand", "es"));
            layoutGrid.Children.Add(languageGrid);

            // Indicator colour
            layoutGrid.Children.Add(CreateCaptionLabel("IndicatorColourFieldCaption", 4));
            var indicatorGrid = CreateOptionGrid(5, 2);
            indicatorGrid.Children.Add(CreateOptionButton(0, IndicatorIcon, "StatusCaption",
                new Binding("IsStatusIndicator"), "ChangeIndicatorCommand", trueValue));
            indicatorGrid.Children.Add(CreateOptionButton(1, IndicatorIcon, "PriorityCaption",
                new Binding("IsStatusIndicator", converter: reverseBoolConverter), "ChangeIndicatorCommand", falseValue));
            layoutGrid.Children.Add(indicatorGrid);

            // Sync only on WiFi
            layoutGrid.Children.Add(CreateCaptionLabel("SyncOnlyOnWifiCaption", 6));
            var syncGrid = CreateOptionGrid(7, 2);
            syncGrid.Children.Add(CreateOptionButton(0, NoIcon, "NoCaption",
                new Binding("CanSyncOnlyOnWifi", converter: reverseBoolConverter), "SyncOnlyOnWiFiCommand", falseValue));
            syncGrid.Children.Add(CreateOptionButton(1, YesIcon, "YesCaption",
                new Binding("CanSyncOnlyOnWifi"), "SyncOnlyOnWiFiCommand", trueValue));
            layoutGrid.Children.Add(syncGrid);

            // Save photos to gallery
            layoutGrid.Children.Add(CreateCaptionLabel("SavePhotosToGalleryCaption", 8));
            var photosGrid = CreateOptionGrid(9, 2);
            photosGrid.Children.Add(CreateOptionButton(0, NoIcon, "NoCaption",
                new Binding("CanSavePhotosToGallery", converter: reverseBoolConverter), "SavePhotosToGalleryCommand", falseValue));
            photosGrid.Children.Add(CreateOptionButton(1, YesIcon, "YesCaption",
                new Binding("CanSavePhotosToGallery"), "SavePhotosToGalleryCommand", trueValue));
            layoutGrid.Children.Add(photosGrid);

            // Service URL
            var serviceUrlLabel = new Label();
            serviceUrlLabel.SetBinding(Label.TextProperty, "ServiceUrlCaption");
            serviceUrlLabel.SetDynamicResource(VisualElement.StyleProperty, "ControlLabel");
            serviceUrlLabel.SetBinding(VisualElement.IsVisibleProperty, "CanAddBaseUrl");
            serviceUrlLabel.Margin = new Thickness(0, 20, 0, 0);
            Grid.SetRow(serviceUrlLabel, 10);
            layoutGrid.Children.Add(serviceUrlLabel);

            var baseUrlEditor = new Editor
            {
                Style = (Style)GetStaticResource("EditorStyle"),
                Keyboard = Keyboard.Url,
                IsTextPredictionEnabled = false,
                IsSpellCheckEnabled = false,
                AutoSize = EditorAutoSizeOption.TextChanges
            };
            baseUrlEditor.SetBinding(Editor.TextProperty, "BaseUrl", BindingMode.TwoWay);
            baseUrlEditor.SetBinding(VisualElement.IsVisibleProperty, "CanAddBaseUrl");
            baseUrlEditor.SetBinding(Editor.PlaceholderProperty, "ServiceUrlCaption");
            Grid.SetRow(baseUrlEditor, 11);

            var completedBehavior = new EventToCommandBehavior();
            completedBehavior.SetValue(EventToCommandBehavior.EventNameProperty, "Completed");
            completedBehavior.SetBinding(EventToCommandBehavior.CommandProperty, "SaveBaseUrlCommand");
            baseUrlEditor.Behaviors.Add(completedBehavior);
            layoutGrid.Children.Add(baseUrlEditor);

            // Delete offline data
            var deleteButton = new Button { Margin = new Thickness(0, 20, 0, 0), VerticalOptions = LayoutOptions.Start };
            deleteButton.SetBinding(Button.TextProperty, "DeleteOfflineDataCaption");
            deleteButton.SetBinding(Button.CommandProperty, "DeleteOfflineDataCommand");
            Grid.SetRow(deleteButton, 12);
            layoutGrid.Children.Add(deleteButton);

            Content = new ScrollView
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Default,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                IsTabStop = true,
                Content = layoutGrid
            };
        }

        private object GetStaticResource(string key)
        {
            // A null page dictionary or a missing key falls through to the application resources.
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            return Application.Current.Resources[key];
        }

        private static Label CreateCaptionLabel(string captionPath, int row)
        {
            var label = new Label { Margin = new Thickness(0, 10, 0, 2) };
            label.SetBinding(Label.TextProperty, captionPath);
            label.SetDynamicResource(VisualElement.StyleProperty, "ControlLabel");
            Grid.SetRow(label, row);
            return label;
        }

        /// <summary>
        /// Adds a trailing star column after the fixed ones, so fixedColumns 3 gives widths 150,
        /// 150, 150 and the rest.
        /// </summary>
        private static Grid CreateOptionGrid(int row, int fixedColumns)
        {
            var grid = new Grid();
            Grid.SetRow(grid, row);
            for (var i = 0; i < fixedColumns; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            return grid;
        }

        /// <summary>
        /// Two buttons bound to one property, one through the reverse converter, show only one as
        /// selected at a time.
        /// </summary>
        private static IconLabelButton CreateOptionButton(int column, string icon, string captionPath,
            BindingBase isSelectedBinding, string commandPath, object commandParameter)
        {
            var button = new IconLabelButton();
            Grid.SetColumn(button, column);
            button.SetValue(IconLabelButton.IconTextProperty, icon);
            button.SetBinding(IconLabelButton.LabelTextProperty, captionPath);
            // Every option button follows the theme setting, whatever row it is in.
            button.SetBinding(IconLabelButton.IsDarkThemeProperty, "IsDarkTheme");
            button.SetBinding(IconLabelButton.IsSelectedProperty, isSelectedBinding);

            var tapGesture = new TapGestureRecognizer();
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            tapGesture.CommandParameter = commandParameter;
            button.GestureRecognizers.Add(tapGesture);
            return button;
        }
    }
}

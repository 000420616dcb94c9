/*
 * Builds a routing row at runtime from the job list configuration. The row has an indicator strip,
 * configured label and value pairs, and a badge showing the job's SortOrder on the right, all on
 * an accent background. OnBuildContent awaits the configuration before laying out the grid and
 * assigning Content.
 */
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Interfaces;
using Xamarin.Forms;

namespace DalvaNex.Client.ItemViews
{
    public class RoutingView : BaseView
    {
        private readonly ISettingsService _settingsService;
        private readonly IJobListConfigService _jobListConfigService;
        public RoutingView()
        {
            _settingsService = FreshTinyIoC.FreshTinyIoCContainer.Current.Resolve<ISettingsService>();
            _jobListConfigService = FreshTinyIoC.FreshTinyIoCContainer.Current.Resolve<IJobListConfigService>();
        }

        public override async void OnBuildContent(object sender)
        {
            var jobListCfgView = await _jobListConfigService.GetJobListConfig();
            var dateConverter = (IValueConverter)Application.Current.Resources["ReadableDateConverter"];
            var itemChildGrid = new Grid { Style = (Style)Application.Current.Resources["JobListItemGrid"] };
            itemChildGrid.BackgroundColor = (Color) Application.Current.Resources["AccentColor"];

            // Starting at -1 means the top spacer brings the count to 0, so the first field row is
            // row 1.
            var rowCount = -1;
            itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });

            itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

            // Only a NumColumns of 2 adds a second label/value pair, and any other value leaves
            // one pair.
            if (jobListCfgView.NumColumns == 2)
            {
                itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            }
            itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // On iOS a further 35-unit column is appended after the trailing star column, and the
            // badge does not use it.
            if (Device.RuntimePlatform.Equals("iOS"))
                itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });

            // This is the index of the trailing star column that holds the badge. NumColumns 1
            // gives columns 0 to 3 and numCols 3, while NumColumns 2 gives columns 0 to 5 and
            // numCols 5.
            var numCols = jobListCfgView.NumColumns * 2 + 1;

            itemChildGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            rowCount += 1;

            foreach (var jobListConfigField in jobListCfgView.JobListConfigFields)
            {
                // A column-0 field opens a new auto row, and fields in later columns join it.
                if (jobListConfigField.JobListConfigColumn == 0)
                {
                    itemChildGrid.RowDefinitions.Add(AutoRow());
                    rowCount += 1;
                }

                var labelCol = jobListConfigField.JobListConfigColumn * 2 + 1;

                if (jobListConfigField.ShowLabel)
                {
                    var fieldLabel = new Label { Text = jobListConfigField.Label };
                    fieldLabel.Style = GetHeaderStyle(jobListConfigField.HeadingLevel);
                    itemChildGrid.Children.Add(fieldLabel, labelCol, rowCount);
                }

                var valueLabel = new Label();

                valueLabel.Style = GetBodyStyle(jobListConfigField.HeadingLevel);

                valueLabel.SetBinding(Label.TextProperty,
                    jobListConfigField.FieldName,
                    converter: dateConverter);

                if (jobListConfigField.ShowLabel)
                    itemChildGrid.Children.Add(valueLabel, labelCol + 1, rowCount);
                else
                {
                    itemChildGrid.Children.Add(valueLabel, labelCol, rowCount);
                    // A value without a heading spans every label/value pair, for example columns
                    // 1 to 4 when NumColumns is 2.
                    Grid.SetColumnSpan(valueLabel, jobListCfgView.NumColumns * 2);
                }
            }

            itemChildGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            rowCount += 1;

            var indicatorStackLayout = new StackLayout();

            // The strip shows the status or the priority colour, chosen from the setting at build
            // time.
            indicatorStackLayout.SetBinding(BackgroundColorProperty,
                _settingsService.IsStatusIndicator ? "JobStatusColourHex" : "JobPriorityColourHex",
                converter: (IValueConverter)Application.Current.Resources["JobIndicatorColorConverter"]);

            itemChildGrid.Children.Add(
                indicatorStackLayout,
                0, 0);

            Grid.SetRowSpan(indicatorStackLayout, rowCount + 2);

            var badgeView = new Badge
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 10, 0),
                BackgroundColor = Color.Black,
                BadgeTextColor = Color.White,
                BadgeFontSize = 24
            };
            
            badgeView.SetBinding(Badge.BadgeTextProperty,
                "SortOrder",
                converter: null);

            itemChildGrid.Children.Add(badgeView, numCols, 0);

            // The badge starts at row 0 and spans rowCount+1 rows. With two field rows, rowCount
            // ends at 3, so the badge covers rows 0 to 3, the whole grid.
            Grid.SetRowSpan(badgeView, rowCount + 1);

            Content = itemChildGrid;
        }
    }
}

/*
 * Builds one job list row at runtime from the job list configuration. The row has a coloured
 * indicator strip at the left, configured label and value pairs in the middle, and a badge button
 * beside them. An icon column with a favourite toggle sits at the right. Labels, icons and
 * visibility bind to the row's own binding context, while the two buttons take their commands from
 * a parent context mirrored from the sender's BindingContext. OnBuildContent creates both buttons
 * first and then calls PrepareButtonBindings itself.
 */
using System.Linq;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.ExtendedControls;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.ItemViews
{
    public class JobListView : BaseView
    {
        private readonly ISettingsService _settingsService;
        private readonly IJobListConfigService _jobListConfigService;
        /// <summary>
        /// OnBuildContent binds this two-way to the sender's BindingContext, which gives the row
        /// the surrounding context that owns the button commands.
        /// </summary>
        public static readonly BindableProperty ParentBindingContextProperty = BindableProperty.Create(
            nameof(ParentBindingContext), typeof(object), typeof(JobListView), "", BindingMode.TwoWay);

        /// <summary>
        /// Null until OnBuildContent creates it, which is why PrepareButtonBindings uses
        /// null-conditional calls.
        /// </summary>
        private Button _favouriteButton;

        private Button _parentButton;

        /// <summary>
        /// Both services are resolved from the FreshTinyIoC container at construction, so they must
        /// be registered before any row is created.
        /// </summary>
        public JobListView()
        {
            _settingsService = FreshTinyIoC.FreshTinyIoCContainer.Current.Resolve<ISettingsService>();
            _jobListConfigService = FreshTinyIoC.FreshTinyIoCContainer.Current.Resolve<IJobListConfigService>();
        }

        public object ParentBindingContext
        {
            get => GetValue(ParentBindingContextProperty);
            set
            {
                // Skips the store and the change notification when the value is unchanged.
                if (Equals(ParentBindingContext, value))
                    return;
                SetValue(ParentBindingContextProperty, value);
                OnPropertyChanged(nameof(ParentBindingContext));
            }
        }

        /// <summary>
        /// Each button's Command binds to a command on the parent context, while its
        /// CommandParameter stays bound to the row's own context, so the command receives this
        /// row's job.
        /// </summary>
        private void PrepareButtonBindings()
        {
            // The source is read once here, so a later change of ParentBindingContext does not
            // move these command bindings.
            var bindingContext = ParentBindingContext;

            _parentButton?.SetBinding(Button.CommandProperty, new Binding("ShowChildrenCommand", source: bindingContext));
            _favouriteButton?.SetBinding(Button.CommandProperty,
                new Binding("ToggleIsFavouriteCommand", source: bindingContext));
        }

        /// <summary>
        /// Callers cannot await this async void method, and Content is assigned only after the
        /// configuration arrives and the whole grid is built.
        /// </summary>
        public override async void OnBuildContent(object sender)
        {
            this.SetBinding(ParentBindingContextProperty, new Binding("BindingContext", BindingMode.TwoWay, source: sender));

            var jobListCfgView = await _jobListConfigService.GetJobListConfig();
            var dateConverter = (IValueConverter) Application.Current.Resources["ReadableDateConverter"];
            var itemChildGrid = new Grid {Style = (Style) Application.Current.Resources["JobListItemGrid"]};

            itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(5)});

            // Column count comes from the highest configured column index; with indexes 0 and 1
            // this gives 2, adding four columns. An empty field list gives 1.
            var numColumns = jobListCfgView.JobListConfigFields.Select(
                (jobListConfigField) => jobListConfigField.JobListConfigColumn + 1).DefaultIfEmpty(1).Max();

            // Each configured column adds a star-sized label column and an auto-sized value
            // column, so field column c uses grid columns 2c+1 and 2c+2.
            for (var i = 0; i < numColumns; i++)
            {
                itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
                itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)});
            }

            // With two configured columns the grid has columns 0 to 6: the 5-unit strip, four
            // label/value columns, this star column and a 35-unit icon column, which gives
            // parentButtonNumCol 5 and indicatorCol 6.
            itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            itemChildGrid.ColumnDefinitions.Add(new ColumnDefinition
                {Width = new GridLength(35)});

            var parentButtonNumCol =
                itemChildGrid.ColumnDefinitions.Count - 2; // Second from last column for the Parent button
            var indicatorCol =
                itemChildGrid.ColumnDefinitions.Count - 1;

            itemChildGrid.RowDefinitions.Add(FixedRow(5));
            var rowCount = 0;

            foreach (var jobListConfigField in jobListCfgView.JobListConfigFields)
            {
                // A field in configured column 0 opens a new auto-height row below the 5-unit
                // spacer in row 0, and fields in later columns join the current row, so the fields
                // must come row by row with column 0 first.
                if (jobListConfigField.JobListConfigColumn == 0)
                {
                    itemChildGrid.RowDefinitions.Add(AutoRow());
                    rowCount += 1;
                }

                var labelCol = jobListConfigField.JobListConfigColumn * 2 + 1;

                if (jobListConfigField.ShowLabel)
                {
                    var fieldLabel = new Label {Text = jobListConfigField.Label};
                    fieldLabel.Style = GetHeaderStyle(jobListConfigField.HeadingLevel);
                    itemChildGrid.Children.Add(fieldLabel, labelCol, rowCount);
                }

                var valueLabel = new Label();

                valueLabel.Style = GetBodyStyle(jobListConfigField.HeadingLevel);

                // The value binds to the property named by FieldName, and every field passes
                // through the readable date converter.
                valueLabel.SetBinding(Label.TextProperty,
                    jobListConfigField.FieldName,
                    converter: dateConverter);

                if (jobListConfigField.ShowLabel)
                    itemChildGrid.Children.Add(valueLabel, labelCol + 1, rowCount);
                else
                {
                    itemChildGrid.Children.Add(valueLabel, labelCol, rowCount);
                    // For a field in column 0 of a two-column layout, the value spans NumColumns*2
                    // = 4 columns, covering columns 1 to 4.
                    Grid.SetColumnSpan(valueLabel, jobListCfgView.NumColumns * 2);
                }
            }

            // A layout with no fields still gets one row, so the spans below are at least 1.
            if (rowCount == 0)
            {
                itemChildGrid.RowDefinitions.Add(AutoRow());
                rowCount = 1;
            }

            // This is the closing spacer. With two field rows, rowCount becomes 3 and the grid has
            // rows 0 to 3.
            itemChildGrid.RowDefinitions.Add(new RowDefinition {Height = new GridLength(5)});
            rowCount += 1;

            var indicatorStackLayout = new StackLayout();

            // The setting is read once at build time, and it decides whether the strip shows the
            // status colour or the priority colour.
            indicatorStackLayout.SetBinding(BackgroundColorProperty,
                _settingsService.IsStatusIndicator ? "JobStatusColourHex" : "JobPriorityColourHex",
                converter: (IValueConverter) Application.Current.Resources["JobIndicatorColorConverter"]);

            itemChildGrid.Children.Add(
                indicatorStackLayout,
                0, 0);

            // The strip spans rowCount+1 rows from row 0, which is 4 rows in the two-field-row
            // example, the full height.
            Grid.SetRowSpan(indicatorStackLayout, rowCount + 1);

            // Add Parent button to second last column
            _parentButton = new ExtendedButton {Style = (Style) Application.Current.Resources["BadgeButton"]};

            _parentButton.SetBinding(Button.TextProperty, nameof(JobMasterView.ChildCount),
                converter: (IValueConverter) Application.Current.Resources["ChildCountConverter"]);
            _parentButton.SetBinding(IsVisibleProperty, $"{nameof(JobMasterView.IsParent)}");

            // The "." binding passes the row's own context, the job, to ShowChildrenCommand.
            _parentButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

            itemChildGrid.Children.Add(_parentButton, parentButtonNumCol, 1);

            // The button starts at row 1 and spans rowCount-1 rows, which is rows 1 and 2 in the
            // example, leaving both spacers free.
            Grid.SetRowSpan(_parentButton, rowCount - 1);

            // Three fixed rows, stacked with no spacing, hold the IsNew marker, the job type icon
            // and the favourite button.
            var favouriteStackLayout = new Grid
            {
                RowSpacing = 0
            };

            favouriteStackLayout.RowDefinitions.Add(FixedRow(22));
            favouriteStackLayout.RowDefinitions.Add(FixedRow(25));
            favouriteStackLayout.RowDefinitions.Add(FixedRow(35));

            var assetLabel = new Label();
            assetLabel.Style = (Style) Application.Current.Resources["IconLabelSmall"];
            assetLabel.Padding = new Thickness(0, 0, 0, 10);
            assetLabel.Text = "\udb80\udd2f";
            assetLabel.TextColor = (Color) Application.Current.Resources["ComplementaryColor"];
            assetLabel.SetBinding(IsVisibleProperty, "IsNew");
            favouriteStackLayout.Children.Add(assetLabel, 0, 0);

            var jobTypeLabel = new Label();
            jobTypeLabel.SetDynamicResource(StyleProperty, "IconLabel");

            jobTypeLabel.SetBinding(Label.TextProperty, "JobTypeIconCode",
                converter: (IValueConverter) Application.Current.Resources["JobTypeIconCodeConverter"]);
            favouriteStackLayout.Children.Add(jobTypeLabel, 0, 1);

            _favouriteButton = new ExtendedButton
            {
                Style = (Style) Application.Current.Resources["IconButtonList"],
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                Text = "\udb81\udcd2",
                InputTransparent = false
            };

            _favouriteButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

            // While IsFavourite is true, the trigger swaps in the favourite icon. When it turns
            // false, the button falls back to the Text set in its initializer.
            var tDataTrigger = new DataTrigger(typeof(Button))
            {
                Value = true
            };

            tDataTrigger.Binding = new Binding
            {
                Path = nameof(JobMasterView.IsFavourite)
            };

            var tSetter = new Setter
            {
                Property = Button.TextProperty,
                Value = "\udb81\udcce" // Favourite icon - Mdi star
            };

            tDataTrigger.Setters.Add(tSetter);

            _favouriteButton.Triggers.Add(tDataTrigger);

            favouriteStackLayout.Children.Add(_favouriteButton, 0, 2);

            itemChildGrid.Children.Add(favouriteStackLayout, indicatorCol, 1);

            // This uses the same placement as the parent button, from row 1 across the field rows
            // only.
            Grid.SetRowSpan(favouriteStackLayout, rowCount - 1);

            // This must run after both buttons exist. If it ran earlier, the null checks would
            // leave the buttons without commands.
            PrepareButtonBindings();

            Content = itemChildGrid;
        }
    }
}

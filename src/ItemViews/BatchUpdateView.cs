/*
 * Builds a batch-update list item at runtime. It loads the job list configuration, lays out a grid
 * with a checkbox column and a label and value column pair for each configured column, then adds
 * one row per field group. Each value label binds its text to the field named in the
 * configuration. A selection icon in column 0 spans the rows and is shown through an "IsSelected"
 * binding. Both services come from the container when the item is constructed.
 */
using FreshTinyIoC;

using Xamarin.Forms;

using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.ItemViews
{
    public class BatchUpdateView : BaseView
    {
        private readonly ISettingsService _settingsService;
        private readonly IJobListConfigService _jobListConfigService;

        public BatchUpdateView()
        {
            _settingsService = FreshTinyIoCContainer.Current.Resolve<ISettingsService>();
            _jobListConfigService = FreshTinyIoCContainer.Current.Resolve<IJobListConfigService>();
        }

        /// <summary>
        /// Callers cannot await this method; Content is assigned only after the configuration
        /// arrives, so until then the item has no content.
        /// </summary>
        public async override void OnBuildContent(object sender)
        {
            var config = await _jobListConfigService.GetJobListConfig();
            
            IValueConverter c = (IValueConverter)Application.Current.Resources["ReadableDateConverter"];

            var grid = new Grid();

            grid.Style = (Style)Application.Current.Resources["JobListItemGrid"];

            Label label;

            // Starts at -1 so that each row added increments it to that row's index, and the first
            // spacer row becomes row 0.
            int rowNum = -1;

            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(25) });   // select checkbox
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });    // column major labels
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });    // N minor label

            // Config column c puts its label at grid column 2c+1 and its value at 2c+2. With
            // NumColumns 1 the grid has 4 columns; with 2 it has 6, and config column 1 uses
            // columns 3 and 4.
            if (config.NumColumns == 2)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });    // column major labels
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });    // N minor label   
            }

            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });    // column major labels

            var maxColumns = config.NumColumns;

            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            rowNum++;

            foreach (var jlf in config.JobListConfigFields)
            {
                var configCol = jlf.JobListConfigColumn;

                // Only a field in config column 0 opens a new row; other fields join the current
                // row. A nonzero-column field that comes before any column-0 field lands in the
                // 5-unit spacer row.
                if (configCol == 0)
                {
                    grid.RowDefinitions.Add(AutoRow());
                    rowNum++;
                }

                var gridCol = (configCol * 2) + 1;

                var showLabel = jlf.ShowLabel;

                if (showLabel)
                {
                    label = new Label { Text = jlf.Label, Style = GetHeaderStyle(jlf.HeadingLevel) };
                    grid.Children.Add(label, gridCol, rowNum);
                }

                label = new Label { Style = GetBodyStyle(jlf.HeadingLevel) };

                // The binding path is the configured field name, and the date converter is applied
                // to every field.
                label.SetBinding(Label.TextProperty, jlf.FieldName, BindingMode.Default, c);

                if (showLabel)
                {
                    grid.Children.Add(label, gridCol + 1, rowNum);
                }
                else
                {
                    grid.Children.Add(label, gridCol, rowNum);
                    // Without a label, the value starts in the label column and spans all label
                    // and value columns; for example, NumColumns 2 gives span 4, covering columns
                    // 1 through 4.
                    Grid.SetColumnSpan(label, maxColumns * 2);
                }
            }

            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            rowNum++;

            label = new Label();
            label.Style = (Style)Application.Current.Resources["IconLabelComplementary"];
            label.Text = "\uDB83\uDE1E";

            // Visibility follows the bound "IsSelected" value, so the icon appears only on
            // selected items.
            label.SetBinding(VisualElement.IsVisibleProperty, "IsSelected", BindingMode.Default, c);

            grid.Children.Add(label, 0, 0);

            // rowNum holds the last row's index here, so the span starts at row 0 and covers every
            // row built above.
            Grid.SetRowSpan(label, rowNum + 2);

            this.Content = grid;
        }
    }
}

/*
 * Renders an editable table inside a Frame. Column definitions build a header row and a per-row
 * cell template, flat cell lists are grouped into rows, and rows can be added, deleted and
 * summarised. The caller is expected to set GetDateTimeTypeByPageFieldId and the add/delete button
 * flags before CreateGridColumns, which reads them, and then call LoadData. EditRowCallback,
 * DeleteRowCallback and GetGridPageFieldIdByFieldName are invoked without null checks. They must
 * therefore be set before rows are selected, added or deleted, or before rows are counted or
 * totalled. GridRows is the shared state: the list view binds to it, the edit operations change
 * it, and GetGridData exports it.
 */
using DalvaNex.Client.ExtendedControls;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using FreshTinyIoC;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public partial class GridBase : Frame
    {
        /// <summary>
        /// Resolved with TryResolve, so it may stay null. In that case
        /// ShouldShowEmptyIndicatorInGrid returns true.
        /// </summary>
        readonly IStaticDataService _staticDataService;

        /// <summary>
        /// Consulted only in CreateGridColumns, for Date columns. Assigning it later has no effect
        /// on columns that already exist.
        /// </summary>
        Func<int, DateTimeType> _getDateTimeTypeByPageFieldId;
        public Func<int, DateTimeType> GetDateTimeTypeByPageFieldId
        {
            get => _getDateTimeTypeByPageFieldId;
            set
            {
                if (Equals(GetDateTimeTypeByPageFieldId, value))
                {
                    return;
                }

                _getDateTimeTypeByPageFieldId = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Receives the row, a row number (-1 when a row is selected, the new row's number from
        /// AddRow) and a flag (false from selection, true from AddRow).
        /// </summary>
        Func<GridRowInfo, int, bool, Task> _editRowCallback;
        public Func<GridRowInfo, int, bool, Task> EditRowCallback
        {
            get => _editRowCallback;
            set
            {
                if (Equals(EditRowCallback, value))
                {
                    return;
                }

                _editRowCallback = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Maps a field name to the page field id used to find cells in CountGridRows and
        /// CalculateGridTotal.
        /// </summary>
        Func<string, int> _getGridPageFieldIdByFieldName;
        public Func<string, int> GetGridPageFieldIdByFieldName
        {
            get => _getGridPageFieldIdByFieldName;
            set
            {
                if (Equals(GetGridPageFieldIdByFieldName, value))
                {
                    return;
                }

                _getGridPageFieldIdByFieldName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Invoked once for each row removed by DeleteRow or ClearGrid.
        /// </summary>
        Func<Task> _deleteRowCallback;
        public Func<Task> DeleteRowCallback
        {
            get => _deleteRowCallback;
            set
            {
                if (Equals(DeleteRowCallback, value))
                {
                    return;
                }

                _deleteRowCallback = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds every column, including hidden ones, in creation order. It can also hold a
        /// trailing delete-button entry. The row template follows this order.
        /// </summary>
        public readonly List<GridColumnInfo> GridColumns = new List<GridColumnInfo>();

        ObservableCollection<GridRowInfo> _gridRows = new ObservableCollection<GridRowInfo>();
        public ObservableCollection<GridRowInfo> GridRows
        {
            get => _gridRows;
            set
            {
                if (Equals(GridRows, value))
                {
                    return;
                }

                _gridRows = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Both flags are read only in CreateGridColumns, so UpdateAddButtonVisibility and
        /// UpdateDeleteButtonVisibility must come first.
        /// </summary>
        bool _addButtonIsVisible;
        bool _deleteButtonIsVisible;

        /// <summary>
        /// Bound to the visibility of the add button and of each row's delete button.
        /// </summary>
        bool _gridIsEnabled;
        public bool GridIsEnabled
        {
            get => _gridIsEnabled;
            set
            {
                if (_gridIsEnabled == value)
                {
                    return;
                }

                _gridIsEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read each time the template builds a row view and passed to the cell converter.
        /// </summary>
        int _maxColumnSize;
        public int MaxColumnSize
        {
            get => _maxColumnSize;
            set
            {
                if (_maxColumnSize == value)
                {
                    return;
                }

                _maxColumnSize = value;
                OnPropertyChanged();
            }
        }

        Command _addRowCommand;
        Command _deleteRowCommand;
        GridRowInfo _selectedItem;
        public GridRowInfo SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (Equals(_selectedItem, value))
                {
                    return;
                }

                _selectedItem = value;
                OnPropertyChanged();
                GridRowSelected();
            }
        }

        /// <summary>
        /// The callback runs and the selection is cleared on the main thread, so the same row can
        /// be selected again. Clearing re-enters the setter with null, which does nothing here.
        /// </summary>
        void GridRowSelected()
        {
            if (SelectedItem != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    EditRowCallback.Invoke(SelectedItem, -1, false);
                    SelectedItem = null;
                });
            }
        }

        public GridBase()
        {
            FreshTinyIoCContainer.Current.TryResolve(out _staticDataService);

            InitializeComponent();
        }

        /// <summary>
        /// Visible columns get equal star-width header cells at consecutive indices. totalColumns
        /// starts at -1, so with three columns where the second is hidden, the headers land in
        /// columns 0 and 1. A null list returns without changes.
        /// </summary>
        public void CreateGridColumns(List<GridColumnView> gridColumns, int? gridPageId)
        {
            if (gridColumns == null)
            {
                return;
            }

            var totalColumns = -1;
            foreach (var gridColumn in gridColumns)
            {
                var column = new GridColumnInfo
                {
                    PageFieldId = gridColumn.PageFieldId,
                    GridColumnId = gridColumn.GridColumnId,
                    ColumnNumber = gridColumn.ColumnNumber,
                    FieldTypeId = gridColumn.FieldTypeId,
                    IsVisible = gridColumn.IsVisible,
                    FieldName = gridColumn.FieldLabel
                };

                // Only Date columns get a DateTimeType, and only when the lookup has been
                // supplied.
                if (column.FieldTypeId == FieldTypeEnum.Date && GetDateTimeTypeByPageFieldId != null)
                {
                    column.DateTimeType = GetDateTimeTypeByPageFieldId.Invoke(gridColumn.PageFieldId);
                }

                GridColumns.Add(column);
                
                if (gridColumn.IsVisible)
                {
                    var layout = new GridLength(1, GridUnitType.Star);
                    HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = layout });

                    var label = new Label
                    {
                        Text = gridColumn.FieldLabel,
                        Style = (Style) Application.Current.Resources["GridCellLabel"]
                    };

                    totalColumns++;
                    HeaderGrid.Children.Add(label, totalColumns, 0);
                }
            }

            // The 40-unit header column is added even when only the delete flag is set. This keeps
            // the header aligned with the delete column in the row template.
            if (_addButtonIsVisible || _deleteButtonIsVisible)
            {
                HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(40)});
                if (_addButtonIsVisible)
                {
                    var addButton = new ExtendedButton
                    {
                        Style = (Style)Application.Current.Resources["IconButton"],
                        HorizontalContentAlignment = TextAlignment.Center,
                        WidthRequest = 40,
                        Text = "\uDB81\uDC16"
                    };

                    addButton.SetBinding(IsVisibleProperty,
                        new Binding("GridIsEnabled", source: this));
                
                    addButton.SetBinding(Button.CommandProperty,
                        new Binding("AddRowCommand", source: this));

                    // The add button goes into the extra column just added, which is the last one.
                    HeaderGrid.Children.Add(addButton, HeaderGrid.ColumnDefinitions.Count - 1, 0);
                }

                if (_deleteButtonIsVisible)
                {
                    // This entry has no field data; it tells the row template to add a 40-unit
                    // delete-button column.
                    GridColumns.Add(new GridColumnInfo { IsDeleteButton = true, IsVisible = true });
                }
            }
        }

        public async Task LoadData(List<GridCellInfo> gridData)
        {
            // Awaited before the template is built because the result is captured into every
            // cell's converter parameter.
            var showEmptyIndicatorInGrid = await ShouldShowEmptyIndicatorInGrid();

            // Builds one single-row Grid per item, with one column for each visible or delete
            // entry in GridColumns, so row cells match the header order.
            BodyView.ItemTemplate = new DataTemplate(() =>
            {
                var converter = (IValueConverter)Application.Current.Resources["GridCellConverter"];
                var layout = new Grid
                {
                    Margin = new Thickness(0, 5),
                    RowSpacing = 0,
                    ColumnSpacing = 0
                };
                layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                foreach (var column in GridColumns)
                {
                    if (column.IsVisible || column.IsDeleteButton)
                    {
                        if (column.IsDeleteButton)
                        {
                            layout.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(40)});

                            var deleteButton = new ExtendedButton
                            {
                                Style = (Style)Application.Current.Resources["IconButton"],
                                HorizontalContentAlignment = TextAlignment.Center,
                                Text = "\uDB80\uDF75"
                            };

                            deleteButton.SetBinding(IsVisibleProperty,
                                new Binding("GridIsEnabled", source: this));

                            // Each delete button passes its row's RowNumber to DeleteRowCommand,
                            // which takes an int.
                            deleteButton.SetBinding(Button.CommandParameterProperty,
                                new Binding("RowNumber"));

                            deleteButton.SetBinding(Button.CommandProperty,
                                new Binding("DeleteRowCommand", source: this));

                            layout.Children.Add(deleteButton, layout.ColumnDefinitions.Count - 1, 0);
                        }
                        else
                        {
                            var gl = new GridLength(1, GridUnitType.Star);
                            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = gl });
                            
                            var converterParameter = new GridConverterParameter
                            {
                                PageFieldId = column.PageFieldId,
                                MaxColumnSize = MaxColumnSize,
                                ShowEmptyIndicatorInGrid = showEmptyIndicatorInGrid
                            };

                            var label = new Label
                            {
                                Style = (Style) Application.Current.Resources["GridCellLabel"]
                            };

                            // GridCellConverter turns the row's CellData into text for this
                            // column. The PageFieldId in the parameter selects which cell to show.
                            var labelBinding = new Binding("CellData", BindingMode.OneWay, converter, converterParameter);
                            label.SetBinding(Label.TextProperty, labelBinding);

                            layout.Children.Add(label, layout.ColumnDefinitions.Count - 1, 0);
                        }
                    }
                }

                return layout;
            });

            // Cells are merged into GridRows before the list is bound to it.
            ProcessCellData(gridData);

            var itemsBinding = new Binding("GridRows", source: this);
            BodyView.SetBinding(LiteList.ItemsSourceProperty, itemsBinding);

            var selectedBinding = new Binding("SelectedItem", BindingMode.TwoWay, source: this);
            BodyView.SetBinding(LiteList.SelectedItemProperty, selectedBinding);
        }

        /// <summary>
        /// Groups cells by RowNumber. The current row is reused while consecutive cells share a
        /// number; otherwise the matching row in GridRows is found or a new one is appended. For
        /// example, cells for rows 1,1,2,1 give row 1 three cells and row 2 one. Rows are in order
        /// of first appearance.
        /// </summary>
        void ProcessCellData(List<GridCellInfo> gridData)
        {
            GridRowInfo rowInfo = null;
            foreach (var cell in gridData)
            {
                UpdateCellDetails(cell);
    
                if (rowInfo != null && rowInfo.RowNumber != cell.RowNumber)
                {
                    rowInfo = null;
                }

                if (rowInfo == null)
                {
                    foreach (var row in GridRows)
                    {
                        if (row.RowNumber == cell.RowNumber)
                        {
                            rowInfo = row;
                            break;
                        }
                    }
                }

                if (rowInfo == null)
                {
                    rowInfo = new GridRowInfo { RowNumber = cell.RowNumber };
                    GridRows.Add(rowInfo);
                }
                
                rowInfo.CellData.Add(cell);
            }
        }

        /// <summary>
        /// Copies DateTimeType from the column with the same GridColumnId. A cell with no matching
        /// column keeps its own value.
        /// </summary>
        void UpdateCellDetails(GridCellInfo cell)
        {
            foreach (var column in GridColumns)
            {
                if (column.GridColumnId == cell.GridColumnId)
                {
                    cell.DateTimeType = column.DateTimeType;
                    return;
                }
            }
        }

        public void UpdateAddButtonVisibility(bool isVisible) => _addButtonIsVisible = isVisible;

        public void UpdateDeleteButtonVisibility(bool isVisible) => _deleteButtonIsVisible = isVisible;

        /// <summary>
        /// Builds a blank row without adding it. Its number is one above the current maximum: 0 for
        /// an empty grid, 4 when rows 0 and 3 exist. Cells are created only for data columns,
        /// skipping the delete entry and Calculation and Total columns.
        /// </summary>
        public GridRowInfo GetRow()
        {
            var row = new GridRowInfo();

            var maxRowNumber = -1;
            foreach (var r in GridRows)
            {
                maxRowNumber = Math.Max(maxRowNumber, r.RowNumber);
            }

            maxRowNumber++;
            row.RowNumber = maxRowNumber;

            foreach (var column in GridColumns)
            {
                if (!column.IsDeleteButton && 
                    column.FieldTypeId != FieldTypeEnum.Calculation && 
                    column.FieldTypeId != FieldTypeEnum.Total)
                {
                    var cell = new GridCellInfo
                    {
                        RowNumber = maxRowNumber,
                        GridColumnId = column.GridColumnId,
                        ColumnNumber = column.ColumnNumber,
                        PageFieldId = column.PageFieldId,
                        FieldTypeId = column.FieldTypeId,
                        DateTimeType = column.DateTimeType,
                        FieldValue = string.Empty
                    };

                    row.CellData.Add(cell);
                }
            }

            return row;
        }

        /// <summary>Shows the rows again after an edit changed their cells in place (any change rebuilds the list).</summary>
        public void RefreshRows()
        {
            if (GridRows.Count > 0)
            {
                GridRows[0] = GridRows[0];
            }
        }

        public void AddRowToGrid(GridRowInfo row)
        {
            GridRows.Add(row);
        }

        public Command DeleteRowCommand => _deleteRowCommand ??= new Command<int>(async rowNumber => await DeleteRow(rowNumber));

        public Command AddRowCommand => _addRowCommand ??= new Command(async () => await AddRow());

        /// <summary>
        /// The row is added before the callback so the editor works on a row already shown in the
        /// grid.
        /// </summary>
        async Task AddRow()
        {
            var row = GetRow();
            AddRowToGrid(row);
            await EditRowCallback.Invoke(row, row.RowNumber, true);
        }

        public async Task ClearGrid()
        {
            // The count is captured once and index 0 is removed each time, so every row is
            // removed. The callback runs after each removal.
            for (int j = GridRows.Count, i = 0; i < j; i++)
            {
                GridRows.RemoveAt(0);
                await OnDeleteRow();
            }
        }

        /// <summary>
        /// Only the first row with the number is removed. If none matches, the callback is not
        /// invoked.
        /// </summary>
        public async Task DeleteRow(int rowNumber)
        {
            for (var i = 0; i < GridRows.Count; i++)
            {
                if (GridRows[i].RowNumber == rowNumber)
                {
                    GridRows.RemoveAt(i);
                    await OnDeleteRow();
                    break;
                }
            }
        }

        public async Task OnDeleteRow()
        {
            await DeleteRowCallback.Invoke();
        }

        public GridColumnInfo GetColumnByPageFieldId(int pageFieldId)
        {
            foreach (var column in GridColumns)
            {
                if (column.PageFieldId.Equals(pageFieldId))
                {
                    return column;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Exports the text of every cell, including empty values. A binary entry is added only
        /// when the cell has bytes.
        /// </summary>
        public JobGridDataView GetGridData(int jobId, int pageFieldId)
        {
            var grid = new JobGridDataView {JobId = jobId, PageFieldId = pageFieldId};

            foreach (var gridRow in GridRows)
            {
                foreach (var c in gridRow.CellData)
                {
                    var gridCell = new JobGridDetailView
                    {
                        PageFieldId = pageFieldId,
                        RowNumber = c.RowNumber,
                        GridColumnId = c.GridColumnId,
                        FieldValue = c.FieldValue
                    };

                    grid.GridText.Add(gridCell);

                    if (c.FieldValueBytes != null)
                    {
                        var gridBinary = new JobGridBinaryData
                        {
                            JobId = jobId,
                            PageFieldId = pageFieldId,
                            RowNumber = c.RowNumber,
                            GridColumnId = c.GridColumnId,
                            FieldValueBytes = c.FieldValueBytes
                        };

                        grid.GridBinary.Add(gridBinary);
                    }
                }
            }

            return grid;
        }

        /// <summary>
        /// Counts rows by the value of the cell for fieldName. "[NOTEMPTY]" and "[EMPTY]" count
        /// non-empty and empty cells. Otherwise fieldValue is split on '|' into alternatives, so
        /// "A|B" counts cells equal to A or B. An empty fieldValue also counts each row not already
        /// matched. fieldValue must not be null, because Split is called on it.
        /// </summary>
        public int CountGridRows(string fieldName, string fieldValue)
        {
            var count = 0;
            var notEmpty = StringHelper.SameAs(fieldValue, "[NOTEMPTY]");
            var empty = StringHelper.SameAs(fieldValue, "[EMPTY]");
            
            var gridPageId = GetGridPageFieldIdByFieldName.Invoke(fieldName);
            var valueArray = new List<string>(fieldValue.Split('|'));

            foreach (var row in GridRows)
            {
                // A row without the cell is treated as a blank cell instead of being skipped.
                GridCellInfo cell = GetCellByPageFieldId(row, gridPageId) ?? new GridCellInfo();
                if (notEmpty)
                {
                    if (StringHelper.NotEmpty(cell.FieldValue))
                    {
                        count++;
                    }
                }
                else if (empty)
                {
                    if (StringHelper.IsEmpty(cell.FieldValue))
                    {
                        count++;
                    }
                }
                else if (valueArray.Exists(key => StringHelper.SameAs(key, cell.FieldValue)))
                {
                    count++;
                }
                else if (StringHelper.IsEmpty(fieldValue))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Sums the numeric values of the cell for fieldName across all rows. Rows without that
        /// cell are skipped, and an id of zero or less gives 0.
        /// </summary>
        public double CalculateGridTotal(string fieldName)
        {
            var total = 0.0;
            var gridPageId = GetGridPageFieldIdByFieldName.Invoke(fieldName);
            if (gridPageId > 0)
            {
                foreach (var row in GridRows)
                {
                    var cell = GetCellByPageFieldId(row, gridPageId);
                    if (cell != null)
                    {
                        var val = StringHelper.ToDouble(cell.FieldValue);
                        total += val;
                    }
                }
            }

            return total;
        }

        /// <summary>
        /// Returns the first cell with the page field id, or null when the row has none.
        /// </summary>
        GridCellInfo GetCellByPageFieldId(GridRowInfo row, int pageFieldId)
        {
            GridCellInfo cell = null;
            foreach (var c in row.CellData)
            {
                if (c.PageFieldId == pageFieldId)
                {
                    cell = c;
                    break;
                }
            }
            return cell;
        }

        /// <summary>
        /// The setting is read only on Android and UWP. Other platforms, or a missing service, give
        /// true.
        /// </summary>
        async Task<bool> ShouldShowEmptyIndicatorInGrid()
        {
            if (_staticDataService != null)
            {
                if (Device.RuntimePlatform == Device.Android ||
                    Device.RuntimePlatform == Device.UWP)
                {
                    return await _staticDataService.GetSystemSettingBool("ShowEmptyIndicatorInGrid", true);
                }
            }

            return true;
        }
    }
}

/*
 * Hosts a GridBase as a form field and connects it to the field's page parameters and to the
 * wizard. Initialize reads the height, add/delete button and cancel-edit parameters and hands
 * GridBase callbacks for editing rows, refreshing after deletes and looking up columns through
 * WizardControl. LoadData merges a job's grid values and binary attachments into one cell list
 * before giving it to GridBase. The row-changing methods for clearing, deleting and adding rows
 * change GridBase first and then call ControlValueChanged.
 */
using Esri.ArcGISRuntime.Tasks.Offline;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public class GridControl : BaseControl, IGridField
    {
        /// <summary>
        /// Created in the constructor; every grid operation below delegates to this instance.
        /// </summary>
        GridBase baseControl;
        public GridBase BaseControl
        {
            get => baseControl;
            set
            {
                // Assigning the same instance again raises no property change.
                if (Equals(baseControl, value)) return;
                baseControl = value;
                OnPropertyChanged();
            }
        }

        public GridControl()
        {
            // The grid exists from construction, so Initialize and the delegating methods can rely
            // on BaseControl.
            AddBaseControl();
        }

        void AddBaseControl()
        {
            BaseControl = new GridBase();
            AddBodyControl(BaseControl, false);
        }

        /// <summary>
        /// Raw text of the GridCanCancelEdit parameter; it is turned into a bool with ToBool only
        /// when a row page is opened.
        /// </summary>
        string showCancelButton;
        public string ShowCancelButton
        {
            get => showCancelButton;
            set
            {
                if (string.Equals(showCancelButton, value, StringComparison.Ordinal)) return;
                showCancelButton = value;
                OnPropertyChanged();
            }
        }

        public override async Task Initialize()
        {
            // Read-only state is shown by UpdateControlReadOnlyState toggling GridIsEnabled.
            UseDisabledLabelForReadOnlyState = false;

            string gridHeightParameter = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.GridHeight);
            SetGridHeight(gridHeightParameter);

            // Both buttons default to visible; only a non-empty parameter overrides this, so a
            // missing parameter leaves the button shown.
            bool showAddButton = true;
            string showAddButtonParameter = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.ShowGridAddButton);
            if (showAddButtonParameter.NotEmpty()) showAddButton = showAddButtonParameter.ToBool();
            BaseControl.UpdateAddButtonVisibility(showAddButton);

            bool showDeleteButton = true;
            string showDeleteButtonParameter = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.ShowGridDeleteButton);
            if (showDeleteButtonParameter.NotEmpty()) showDeleteButton = showDeleteButtonParameter.ToBool();
            BaseControl.UpdateDeleteButtonVisibility(showDeleteButton);

            ShowCancelButton = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.GridCanCancelEdit);

            BaseControl.GetDateTimeTypeByPageFieldId = GetDateTimeTypeByPageFieldId;

            BaseControl.CreateGridColumns(PageFieldInfo.GridColumns, PageFieldInfo.GridPageId);

            BaseControl.EditRowCallback = EditRowCallback;
            // Deleting a row goes through RefreshGrid, which reruns the SourceChanged business
            // rules before redrawing rows.
            BaseControl.DeleteRowCallback = RefreshGrid;
            BaseControl.GetGridPageFieldIdByFieldName = GetGridPageFieldIdByFieldName;
            // Awaited last, so MaxColumnSize is set only after the columns have been created.
            BaseControl.MaxColumnSize = await FieldHelper.GetSystemSettingInt("GridMaxColumnSize");
        }

        DateTimeType GetDateTimeTypeByPageFieldId(int pageFieldId)
        {
            // Falls back to DateTime when the field has no grid page or no wizard is attached.
            DateTimeType dateTimeType = DateTimeType.DateTime;

            if (PageFieldInfo.GridPageId != null && WizardControl != null)
                dateTimeType = WizardControl.GetGridDateTimeTypeByPageFieldId(PageFieldInfo.GridPageId.Value, pageFieldId);

            return dateTimeType;
        }

        public override void UpdateControlReadOnlyState()
        {
            BaseControl.GridIsEnabled = !IsReadOnly;
        }

        public int GetGridPageFieldIdByFieldName(string fieldName)
        {
            // Returns 0 when there is no grid page or wizard; callers then pass 0 on to
            // GetColumnByPageFieldId.
            int fieldId = 0;

            if (PageFieldInfo.GridPageId != null && WizardControl != null)
                fieldId = WizardControl.GetGridPageFieldIdByFieldName(PageFieldInfo.GridPageId.Value, fieldName);

            return fieldId;
        }

        /// <summary>
        /// Does nothing for read-only fields, a null row, a missing wizard or a field without a
        /// grid page; otherwise it opens the wizard's grid page with the live GridRows collection,
        /// the column list and the cancel setting. newRowNumber defaults to -1.
        /// </summary>
        async Task EditRowCallback(GridRowInfo row, int newRowNumber = -1, bool isNewRow = false)
        {
            if (IsReadOnly) return;
            if (row == null) return;
            if (WizardControl == null) return;

            if (PageFieldInfo.GridPageId != null)
            {
                ObservableCollection<GridRowInfo> gridRows = BaseControl.GridRows;
                await WizardControl.ShowGridPage(PageFieldInfo.GridPageId.Value, PageFieldInfo.PageFieldId, row, PageFieldInfo.GridColumns, FieldLabel, gridRows, newRowNumber, ShowCancelButton.ToBool(), isNewRow);
            }
        }

        public override async Task LoadData(JobMasterView job)
        {
            // Without grid details it returns early, so JobMasterId is not set and binary-only
            // cells are not loaded either.
            if (job.GridDetails == null) return;

            JobMasterId = job.JobMasterId;

            // First pass builds one cell per detail entry for this field.
            List<GridCellInfo> cellData = new List<GridCellInfo>();

            foreach (JobGridDetailView gridDetailItem in job.GridDetails)
            {
                if (gridDetailItem.PageFieldId == PageFieldId)
                {
                    // Entries whose column is not in this field's GridColumns are dropped.
                    GridColumnView columnDetail = GetColumnInfo(gridDetailItem.GridColumnId);

                    if (columnDetail != null)
                    {
                        GridCellInfo gridData = new GridCellInfo
                        {
                            RowNumber = gridDetailItem.RowNumber,
                            GridColumnId = gridDetailItem.GridColumnId,
                            ColumnNumber = columnDetail.ColumnNumber,
                            PageFieldId = columnDetail.PageFieldId,
                            FieldTypeId = columnDetail.FieldTypeId,
                            FieldValue = gridDetailItem.FieldValue == null ? string.Empty : gridDetailItem.FieldValue,
                            FieldValueBytes = null
                        };

                        // The first binary entry matching this field, row and column is attached
                        // to the cell.
                        foreach (JobGridBinaryData binaryItem in job.GridBinaryData)
                        {
                            if (binaryItem.PageFieldId == PageFieldId && binaryItem.RowNumber == gridDetailItem.RowNumber && binaryItem.GridColumnId == gridDetailItem.GridColumnId)
                            {
                                gridData.FieldValueBytes = binaryItem.FieldValueBytes;
                                break;
                            }
                        }

                        cellData.Add(gridData);
                    }
                }
            }

            // Second pass adds cells that exist only as binary data, for example an attachment at
            // row 2, column 5 with no detail entry becomes a cell with an empty FieldValue.
            foreach (JobGridBinaryData binaryItem in job.GridBinaryData)
            {
                if (binaryItem.PageFieldId == PageFieldId)
                {
                    bool binaryUsed = false;

                    foreach (GridCellInfo gridData in cellData)
                    {
                        if (gridData.RowNumber == binaryItem.RowNumber && gridData.GridColumnId == binaryItem.GridColumnId)
                        {
                            binaryUsed = true;
                            break;
                        }
                    }

                    if (!binaryUsed)
                    {
                        GridColumnView columnDetail = GetColumnInfo(binaryItem.GridColumnId);

                        if (columnDetail != null)
                        {
                            GridCellInfo gridData = new GridCellInfo
                            {
                                RowNumber = binaryItem.RowNumber,
                                GridColumnId = binaryItem.GridColumnId,
                                ColumnNumber = columnDetail.ColumnNumber,
                                PageFieldId = columnDetail.PageFieldId,
                                FieldTypeId = columnDetail.FieldTypeId,
                                FieldValue = string.Empty,
                                FieldValueBytes = binaryItem.FieldValueBytes
                            };

                            cellData.Add(gridData);
                        }
                    }
                }
            }

            await BaseControl.LoadData(cellData);

            // Runs after the grid holds the merged cells, so listeners see the loaded data.
            await ControlValueChanged();
        }

        /// <summary>
        /// Linear search by column ID; returns null when nothing matches or the field has no
        /// columns.
        /// </summary>
        public GridColumnView GetColumnInfo(int columnId)
        {
            GridColumnView columnView = null;

            if (PageFieldInfo.GridColumns != null)
            {
                foreach (GridColumnView column in PageFieldInfo.GridColumns)
                {
                    if (column.GridColumnId == columnId)
                    {
                        columnView = column;
                        break;
                    }
                }
            }

            return columnView;
        }

        /// <summary>
        /// Screen height is converted from pixels to device-independent units. For example, 1920 px
        /// at density 3 gives 640, and MEDIUM then requests (int)(640 × 0.35) = 224. An empty or
        /// unrecognized parameter keeps the grid's existing height.
        /// </summary>
        void SetGridHeight(string gridHeightParameter)
        {
            DisplayInfo mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
            double screenHeight = mainDisplayInfo.Height / mainDisplayInfo.Density;
            int requestedHeight = 0;

            if (StringHelper.SameAs(gridHeightParameter, "LARGE"))
                requestedHeight = (int)(screenHeight * 0.70);
            else if (StringHelper.SameAs(gridHeightParameter, "MEDIUM"))
                requestedHeight = (int)(screenHeight * 0.35);
            else if (StringHelper.SameAs(gridHeightParameter, "SMALL"))
                requestedHeight = (int)(screenHeight * 0.20);

            if (requestedHeight > 0) BaseControl.HeightRequest = requestedHeight;
        }

        public JobGridDataView GetGridData(int jobId)
        {
            return BaseControl.GetGridData(jobId, PageFieldId);
        }

        /// <summary>
        /// Business rules run before the rows are redrawn, so any changes they make appear in the
        /// refresh. The mandatory indicator is updated last.
        /// </summary>
        public async Task RefreshGrid()
        {
            await FireBusinessRules(BusinessRuleCategoryType.Event, TriggerEventType.SourceChanged);

            BaseControl.RefreshRows();
            UpdateMandatoryIndicator();
        }

        public int CountGridRows(string fieldName, string fieldValue)
        {
            return BaseControl.CountGridRows(fieldName, fieldValue);
        }

        public double CalculateGridTotal(string fieldName)
        {
            return BaseControl.CalculateGridTotal(fieldName);
        }

        public async Task ClearGrid()
        {
            await BaseControl.ClearGrid();
            await ControlValueChanged();
        }

        /// <summary>
        /// Counts every row, with no filtering by field value.
        /// </summary>
        public int CountAllGridRows()
        {
            return BaseControl.GridRows.Count;
        }

        public GridColumnInfo GetColumnByPageFieldId(int pageFieldId)
        {
            return BaseControl.GetColumnByPageFieldId(pageFieldId);
        }

        public ObservableCollection<GridRowInfo> GetAllRows()
        {
            return BaseControl.GridRows;
        }

        public async Task DeleteRow(int rowNumber)
        {
            await BaseControl.DeleteRow(rowNumber);

            await ControlValueChanged();
        }

        /// <summary>
        /// Takes a blank row from GridBase, lets the caller fill it in place, and only then adds it
        /// to the grid.
        /// </summary>
        public async Task AddRowWithData(Action<GridRowInfo> updateRowDataAction)
        {
            GridRowInfo row = BaseControl.GetRow();

            updateRowDataAction(row);

            BaseControl.AddRowToGrid(row);

            await ControlValueChanged();
        }

        /// <summary>
        /// A null list adds nothing. Cell names that do not resolve to a column are skipped, and a
        /// later entry for the same column overwrites an earlier one.
        /// </summary>
        public async Task AddRowWithDataFromList(List<GridCellValue> cellValues)
        {
            if (cellValues == null) return;

            // Create a new row with cell data
            GridRowInfo row = BaseControl.GetRow();

            foreach (GridCellValue columnData in cellValues)
            {
                // A cell name is mapped to a page field ID through the wizard, and that ID is then
                // mapped to a grid column.
                int pageFieldId = GetGridPageFieldIdByFieldName(columnData.CellName);

                GridColumnInfo gridColumnInfo = GetColumnByPageFieldId(pageFieldId);

                if (gridColumnInfo != null)
                {
                    foreach (GridCellInfo gridCell in row.CellData)
                    {
                        if (gridCell.GridColumnId == gridColumnInfo.GridColumnId)
                        {
                            gridCell.FieldValue = columnData.CellValue;
                            gridCell.FieldValueBytes = columnData.CellBytes;
                            break;
                        }
                    }
                }
            }

            // Add the row to the grid
            BaseControl.AddRowToGrid(row);

            await ControlValueChanged();
        }
    }

    /// <summary>
    /// One grid row: its number plus its cells. CellData starts as an empty list rather than null.
    /// </summary>
    public class GridRowInfo
    {
        public int RowNumber { get; set; }
        public List<GridCellInfo> CellData { get; set; } = new List<GridCellInfo>();
    }
}

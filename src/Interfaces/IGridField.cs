/*
 * Declares operations on a grid field: counting rows and totalling a column, mapping field names
 * and page field ids to columns, and reading, clearing, deleting and adding rows. Row changes are
 * asynchronous, while counts and lookups are synchronous.
 */
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Models;
using Esri.ArcGISRuntime.Mapping;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IGridField
    {
        int CountGridRows(string fieldName, string fieldValue);
        double CalculateGridTotal(string fieldName);
        int GetGridPageFieldIdByFieldName(string fieldName);
        Task ClearGrid();
        int CountAllGridRows();
        GridColumnView GetColumnInfo(int columnId);
        GridColumnInfo GetColumnByPageFieldId(int pageFieldId);
        ObservableCollection<GridRowInfo> GetAllRows();
        Task DeleteRow(int rowNumber);
        /// <summary>
        /// The caller supplies an Action that receives a GridRowInfo to fill; the next method takes
        /// the cell values as a list instead.
        /// </summary>
        Task AddRowWithData(Action<GridRowInfo> updateRowDataAction);

        Task AddRowWithDataFromList(List<GridCellValue> cellValues);
    }
}

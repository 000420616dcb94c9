/*
 * Column metadata for a grid: ids linking the column to a page field and a column slot, its field
 * type, DateTimeType and name. Two flags say whether it is visible and whether it is a delete
 * button.
 */
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
    public class GridColumnInfo
    {
        public int PageFieldId { get; set; }
        public int GridColumnId { get; set; }
        public int ColumnNumber { get; set; }
        public int FieldTypeId { get; set; }
        public DateTimeType DateTimeType { get; set; }
        public string FieldName { get; set; }
        public bool IsVisible { get; set; }
        public bool IsDeleteButton { get; set; }
    }
}

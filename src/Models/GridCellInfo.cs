/*
 * Locates one grid cell by row number, grid column, column number and page field. It also carries
 * the cell's field type and DateTimeType, with the value held both as text and as bytes.
 */
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
    public class GridCellInfo
    {
        public int RowNumber { get; set; }
        public int GridColumnId { get; set; }
        public int ColumnNumber { get; set; }
        public int PageFieldId { get; set; }
        public int FieldTypeId { get; set; }
        public DateTimeType DateTimeType { get; set; }
        public string FieldValue { get; set; }
        public byte[] FieldValueBytes { get; set; }
    }
}

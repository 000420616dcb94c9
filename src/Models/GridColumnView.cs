/*
 * A grid column's ids, column number, field type, label and visibility flag, without a
 * DateTimeType or a delete-button flag.
 */
namespace DalvaNex.Client.Models
{
    public class GridColumnView
    {
        public int GridColumnId { get; set; }
        public int ColumnNumber { get; set; }
        public int PageFieldId { get; set; }
        public int FieldTypeId { get; set; }
        public string FieldLabel { get; set; }
        public bool IsVisible { get; set; }
    }
}

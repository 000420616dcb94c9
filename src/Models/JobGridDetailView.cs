/*
 * One grid cell's text value, located by page field, column id and row number.
 */
namespace DalvaNex.Client.Models
{
    public class JobGridDetailView
    {
        public int JobGridDetailId { get; set; }
        public int GridColumnId { get; set; }
        public int RowNumber { get; set; }
        public int PageFieldId { get; set; }
        public string FieldValue { get; set; }
    }
}

/*
 * Locates a grid binary item by page field; its binary id, row and column may each be null.
 */
namespace DalvaNex.Client.Models
{
    public class JobGridBinaryDetailView
    {
        public int? GridBinaryDataId { get; set; }
        public int PageFieldId { get; set; }
        public int? RowNumber { get; set; }
        public int? GridColumnId { get; set; }
    }
}

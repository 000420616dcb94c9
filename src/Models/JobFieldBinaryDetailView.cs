/*
 * Links a page field to a binary data id that may be null.
 */
namespace DalvaNex.Client.Models
{
    public class JobFieldBinaryDetailView
    {
        public int? FieldBinaryDataId { get; set; }
        public int PageFieldId { get; set; }
    }
}

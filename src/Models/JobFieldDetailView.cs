/*
 * One text field value of a job, with its ids, field name, a system-field flag and an integer
 * AlternativeKey.
 */
namespace DalvaNex.Client.Models
{
    public class JobFieldDetailView
    {
        public int JobFieldDetailId { get; set; }
        public int PageFieldId { get; set; }
        public int FieldId { get; set; }
        public bool IsSystemField { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public int AlternativeKey { get; set; }
    }
}

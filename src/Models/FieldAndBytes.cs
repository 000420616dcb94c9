/*
 * Groups a job field's text detail, its binary data and optional grid data. Field and Bytes start
 * as empty objects, while GridData starts null.
 */
namespace DalvaNex.Client.Models
{
    public class FieldAndBytes
    {
        public JobGridDataView GridData { get; set; }
        public JobFieldDetailView Field { get; set; } = new JobFieldDetailView();
        public JobFieldBinaryData Bytes { get; set; } = new JobFieldBinaryData();
    }
}

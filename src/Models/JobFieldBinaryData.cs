/*
 * A SQLite row holding one field's bytes for a job. It is indexed separately on JobId and on
 * PageFieldId, with no uniqueness rule.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class JobFieldBinaryData : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [Indexed] public int JobId { get; set; }
        [Indexed] public int PageFieldId { get; set; }
        public byte[] FieldValueBytes { get; set; }
    }
}

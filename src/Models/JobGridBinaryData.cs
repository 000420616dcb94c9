/*
 * A SQLite row holding the bytes of one grid cell of a job, located by PageFieldId, GridColumnId
 * and RowNumber. Only JobId and PageFieldId are indexed.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class JobGridBinaryData : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [Indexed] public int JobId { get; set; }
        [Indexed] public int PageFieldId { get; set; }
        public int GridColumnId { get; set; }
        public int RowNumber { get; set; }
        public byte[] FieldValueBytes { get; set; }
    }
}

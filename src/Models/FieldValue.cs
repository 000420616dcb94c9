/*
 * Holds one field's value as text, as bytes or as grid data; all three start null.
 */
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
    public class FieldValue
    {
        public string Text { get; set; }
        public byte[] Bytes { get; set; } 
        public JobGridDataView GridData { get; set; }
    }
}

/*
 * Plain shape of a field's identifier, label, type id and lookup table name.
 */
namespace DalvaNex.Client.Models
{
    public class AssetClassFieldView
    {
        public int FieldId { get; set; }

        public string FieldLabel { get; set; }

        public int FieldTypeId { get; set; }

        public string LuTableName { get; set; }
    }
}

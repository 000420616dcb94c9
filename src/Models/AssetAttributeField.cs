/*
 * Defines SQLite-mapped records for attribute field definitions and for their per-class lookup
 * defaults, plus a plain view of a stored default. Each record is built from its matching view
 * type. Tab and field types arrive as enums in AssetAttributeFieldView and are stored as ints. A
 * field's LookupDefaults list is flattened into separate AssetAttributeFieldLookupDefault rows
 * keyed by FieldId.
 */
using SQLite;

namespace DalvaNex.Client.Models
{
    public class AssetAttributeField : Interfaces.IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Indexed but not unique, so several rows may share a FieldId.
        /// </summary>
        [Indexed]
        public int FieldId { get; set; }

        public int AssetClassGroupId { get; set; }

        public int TabTypeId { get; set; }

        public int SortOrder { get; set; }

        public string FieldLabel { get; set; }

        public int FieldTypeId { get; set; }

        public string LuTableName { get; set; }

        public bool IsMandatory { get; set; }

        public bool IsFinancial { get; set; }

        public int? ChildFieldId { get; set; }

        public int? ComponentIdFieldNumber { get; set; }

        public bool FilterByAssetClassId { get; set; }

        public string Equation { get; set; }

        public int InfoField { get; set; }

        public string AdditionalProcessing { get; set; }

        public AssetAttributeField()
        {

        }

        public AssetAttributeField(AssetAttributeFieldView view)
        {
            FieldId = view.FieldId;
            AssetClassGroupId = view.AssetClassGroupId;
            // Enum values are stored as their underlying int, and AssetAttributeFieldView casts
            // them back when reading.
            TabTypeId = (int)view.TabTypeId;
            SortOrder = view.SortOrder;
            FieldLabel = view.FieldLabel;
            FieldTypeId = (int)view.FieldTypeId;
            LuTableName = view.LuTableName;
            IsMandatory = view.IsMandatory;
            IsFinancial = view.IsFinancial;
            ChildFieldId = view.ChildFieldId;
            ComponentIdFieldNumber = view.ComponentIdFieldNumber;
            FilterByAssetClassId = view.FilterByAssetClassId;
            Equation = view.Equation;
            InfoField = view.InfoField;
            AdditionalProcessing = view.AdditionalProcessing;
        }
    }

    public class AssetAttributeFieldLookupDefault :  Interfaces.IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int FieldId { get; set; }

        public int? AssetClassId { get; set; }

        public string ValueId { get; set; }

        public AssetAttributeFieldLookupDefault()
        {

        }

        /// <summary>
        /// The nested LookupDefault carries no field id, so the owning field's id is passed in
        /// separately. A view field with three defaults yields three rows that share one FieldId.
        /// </summary>
        public AssetAttributeFieldLookupDefault(int fieldId, AssetAttributeFieldView.LookupDefault view)
        {
            FieldId = fieldId;
            AssetClassId = view.AssetClassId;
            ValueId = view.ValueId;
        }
    }

    public class AssetAttributeFieldLookupDefaultView
    {
        public int FieldId { get; set; }

        public int? AssetClassId { get; set; }

        public string ValueId { get; set; }
    }
}

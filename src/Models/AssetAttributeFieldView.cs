/*
 * Defines the view of an attribute field definition, with typed enums for tab and field type and a
 * nested list of lookup defaults. Converting from AssetAttributeField casts the stored ints back
 * to AssetTabType and AssetFieldType. Defaults are converted one row at a time through
 * LookupDefault's constructor.
 */
using System.Collections.Generic;
using DalvaNex.Client.Enums;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class AssetAttributeFieldView
    {
        public int FieldId { get; set; }

        public int AssetClassGroupId { get; set; }

        public AssetTabType TabTypeId { get; set; }

        public int SortOrder { get; set; }

        public string FieldLabel { get; set; }

        public AssetFieldType FieldTypeId { get; set; }

        public string LuTableName { get; set; }

        /// <summary>
        /// Marked Ignore so SQLite mapping skips the list; the record constructor below leaves it
        /// null.
        /// </summary>
        [Ignore] public List<LookupDefault> LookupDefaults { get; set; }

        public bool IsMandatory { get; set; }

        public bool IsFinancial { get; set; }

        public int? ChildFieldId { get; set; }

        public int? ComponentIdFieldNumber { get; set; }

        public bool FilterByAssetClassId { get; set; }

        public string Equation { get; set; }

        public int InfoField { get; set; }

        public string AdditionalProcessing { get; set; }

        public AssetAttributeFieldView()
        {
        }

        public AssetAttributeFieldView(AssetAttributeField record)
        {
            FieldId = record.FieldId;
            AssetClassGroupId = record.AssetClassGroupId;
            // The cast does not check the value, so an int with no named member still becomes an
            // AssetTabType holding that number; the same holds for AssetFieldType.
            TabTypeId = (AssetTabType) record.TabTypeId;
            SortOrder = record.SortOrder;
            FieldLabel = record.FieldLabel;
            FieldTypeId = (AssetFieldType) record.FieldTypeId;
            LuTableName = record.LuTableName;
            IsMandatory = record.IsMandatory;
            IsFinancial = record.IsFinancial;
            ChildFieldId = record.ChildFieldId;
            ComponentIdFieldNumber = record.ComponentIdFieldNumber;
            FilterByAssetClassId = record.FilterByAssetClassId;
            Equation = record.Equation;
            InfoField = record.InfoField;
            AdditionalProcessing = record.AdditionalProcessing;
        }

        /// <summary>
        /// One default value, optionally tied to an asset class; the field it belongs to is the
        /// enclosing view and is not stored here.
        /// </summary>
        public class LookupDefault
        {
            public int? AssetClassId { get; set; }

            public string ValueId { get; set; }

            public LookupDefault()
            {
            }

            public LookupDefault(AssetAttributeFieldLookupDefault record)
            {
                AssetClassId = record.AssetClassId;
                ValueId = record.ValueId;
            }
        }
    }
}

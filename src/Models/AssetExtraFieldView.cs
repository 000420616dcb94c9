/*
 * Typed view of an extra-field definition that exposes the tab type and field type as enums.
 */
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
	public class AssetExtraFieldView
	{
		public int FieldId { get; set; }
		public int AssetClassId { get; set; }
		public int ComponentId { get; set; }
		public AssetTabType TabTypeId { get; set; }
		public string FieldLabel { get; set; }
		public AssetFieldType FieldTypeId { get; set; }
		public string Options { get; set; }

		public AssetExtraFieldView() { }

		public AssetExtraFieldView(AssetExtraField record)
		{
			FieldId = record.FieldId;
			AssetClassId = record.AssetClassId;
			ComponentId = record.ComponentId;
			// The integers stored by AssetExtraField are cast back to enums. A number with no
			// matching member still casts without error and keeps its raw value.
			TabTypeId = (AssetTabType)record.TabTypeId;
			FieldLabel = record.FieldLabel;
			FieldTypeId = (AssetFieldType)record.FieldTypeId;
			Options = record.Options;
		}
	}
}

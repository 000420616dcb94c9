/*
 * SQLite row defining one extra field for an asset class and component, indexed by FieldId. The
 * tab type and field type arrive as enums from the view and are stored as integers.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
	public class AssetExtraField : IRecord
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		[Indexed]
		public int FieldId { get; set; }

		public int AssetClassId { get; set; }
		public int ComponentId { get; set; }
		public int TabTypeId { get; set; }
		public string FieldLabel { get; set; }
		public int FieldTypeId { get; set; }
		public string Options { get; set; }

		public AssetExtraField() { }

		public AssetExtraField(AssetExtraFieldView view)
		{
			FieldId = view.FieldId;
			AssetClassId = view.AssetClassId;
			ComponentId = view.ComponentId;
			// The cast stores the enum's numeric value, and AssetExtraFieldView casts it back.
			TabTypeId = (int)view.TabTypeId;
			FieldLabel = view.FieldLabel;
			FieldTypeId = (int)view.FieldTypeId;
			Options = view.Options;
		}
	}
}

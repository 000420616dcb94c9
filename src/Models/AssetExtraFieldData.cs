/*
 * SQLite row holding the extra-field values of one asset component as a JSON string, plus a dirty
 * flag.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
	public class AssetExtraFieldData : IRecord
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		/// <summary>
		/// These three columns form one unique composite index, so a second row for the same class,
		/// asset and component is rejected.
		/// </summary>
		[Indexed(Name = "UniqueEntry", Order = 1, Unique = true)]
		public int AssetClassId { get; set; }

		[Indexed(Name = "UniqueEntry", Order = 2, Unique = true)]
		public string AssetId { get; set; }

		[Indexed(Name = "UniqueEntry", Order = 3, Unique = true)]
		public int ComponentId { get; set; }
		public string ExtraFieldsJson { get; set; }
		public bool IsDirty { get; set; }

		public AssetExtraFieldData() { }

		/// <summary>
		/// IsDirty is not copied from the view, so a row built here starts false.
		/// </summary>
		public AssetExtraFieldData(AssetExtraFieldDataView view)
		{
			AssetClassId = view.AssetClassId;
			AssetId = view.AssetId;
			ComponentId = view.ComponentId;
			ExtraFieldsJson = view.ExtraFieldsJson;
		}
	}
}

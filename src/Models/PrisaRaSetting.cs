/*
 * SQLite key/value setting row. Key is neither indexed nor unique, so several rows can share the
 * same key.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
	public class PrisaRaSetting : IRecord
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }
		public string Key { get; set; }
		public string Value { get; set; }

		public PrisaRaSetting() { }

		public PrisaRaSetting(PrisaRaSettingView view)
		{
			Key = view.Key;
			Value = view.Value;
		}
	}
}

/*
 * Key/value transfer form of a setting, copied to and from PrisaRaSetting without the Id.
 */
namespace DalvaNex.Client.Models
{
	public class PrisaRaSettingView
	{
		public string Key { get; set; }
		public string Value { get; set; }

		public PrisaRaSettingView() { }

		public PrisaRaSettingView(PrisaRaSetting record)
		{
			Key = record.Key;
			Value = record.Value;
		}
	}
}

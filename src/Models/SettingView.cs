/*
 * Transfer form of a setting that carries its id, description and text value; the second
 * constructor copies these from a stored Setting and leaves out its row Id.
 */
namespace DalvaNex.Client.Models
{
    public class SettingView
    {
        public int SettingId { get; set; }
        public string Description { get; set; }
        public string SettingValue { get; set; }

        public SettingView() { }

        public SettingView(Setting setting)
        {
            SettingId = setting.SettingId;
            Description = setting.Description;
            SettingValue = setting.SettingValue;
        }
    }
}

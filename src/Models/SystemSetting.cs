/*
 * Key and value string pair; one constructor copies a Setting's Description into Key and its
 * SettingValue into Value.
 */
namespace DalvaNex.Client.Models
{
    public class SystemSetting
    {
        public string Key { get; set; }
        public string Value { get; set; }

        public SystemSetting()
        {
        }

        public SystemSetting(Setting setting)
        {
            Key = setting.Description;
            Value = setting.SettingValue;
        }
    }
}

/*
 * Stores one setting as a row in the local SQLite table, copied from a SettingView. SettingId is
 * the setting's own id and is separate from Id, the row key that SQLite assigns.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class Setting : IRecord
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        /// <summary>
        /// This column is neither unique nor indexed, so the table does not itself stop duplicate
        /// SettingIds.
        /// </summary>
        public int SettingId { get; set; }
        public string Description { get; set; }
        public string SettingValue { get; set; }

        public Setting() { }

        public Setting(SettingView view)
        {
            SettingId = view.SettingId;
            Description = view.Description;
            SettingValue = view.SettingValue;
        }
    }
}

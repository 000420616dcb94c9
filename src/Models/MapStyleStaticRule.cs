/*
 * Stores a static style rule as a SQLite row: a description tied to a StyleId, with an
 * auto-incremented local Id that is separate from StyleStaticRuleId.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class MapStyleStaticRule : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int StyleStaticRuleId { get; set; }

        public string Description { get; set; }

        public int StyleId { get; set; }

        public MapStyleStaticRule()
        {

        }

        /// <summary>
        /// Id is not copied from the view.
        /// </summary>
        public MapStyleStaticRule(MapStyleStaticRuleView view)
        {
            StyleStaticRuleId = view.StyleStaticRuleId;
            Description = view.Description;
            StyleId = view.StyleId;
        }
    }
}

/*
 * MapStyleStaticRuleView mirrors a stored MapStyleStaticRule without its local Id.
 * MapStyleStaticRuleResponseView bundles a list of these views with a To timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class MapStyleStaticRuleView
    {
        public int StyleStaticRuleId { get; set; }

        public string Description { get; set; }

        public int StyleId { get; set; }

        public MapStyleStaticRuleView()
        {

        }

        /// <summary>
        /// Reverses the MapStyleStaticRule(view) constructor; both copy the same three fields.
        /// </summary>
        public MapStyleStaticRuleView(MapStyleStaticRule styleStaticRule)
        {
            StyleStaticRuleId = styleStaticRule.StyleStaticRuleId;
            Description = styleStaticRule.Description;
            StyleId = styleStaticRule.StyleId;
        }
    }

    public class MapStyleStaticRuleResponseView
    {
        public List<MapStyleStaticRuleView> MapStyleStaticRuleData { get; set; }

        public DateTime To { get; set; }
    }
}

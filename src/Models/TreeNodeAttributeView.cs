/*
 * Attribute shape without a local key; building it from a TreeNodeAttribute copies the name, the
 * value and both node identifiers, and drops Id.
 */
namespace DalvaNex.Client.Models
{
    public class TreeNodeAttributeView
    {
        public int TreeNodeId { get; set; }
        public string ExternalId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public TreeNodeAttributeView()
        {

        }

        public TreeNodeAttributeView(TreeNodeAttribute attribute)
        {
            Name = attribute.Name;
            Value = attribute.Value;
            TreeNodeId = attribute.TreeNodeId;
            ExternalId = attribute.ExternalId;
        }
    }
}

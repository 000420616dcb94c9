/*
 * SQLite row for a name and value attribute tied to a tree node by TreeNodeId and ExternalId; the
 * local Id is auto-incremented and never copied from a view.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class TreeNodeAttribute : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int TreeNodeId { get; set; }
        public string ExternalId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public TreeNodeAttribute()
        {
        }

        public TreeNodeAttribute(TreeNodeAttributeView view)
        {
            TreeNodeId = view.TreeNodeId;
            ExternalId = view.ExternalId;
            Name = view.Name;
            Value = view.Value;
        }

        /// <summary>
        /// Takes the node identifiers from the arguments instead of the view, so an attribute view
        /// can be stored under a different node than the one it names.
        /// </summary>
        public TreeNodeAttribute(int treeNodeId, string externalId, TreeNodeAttributeView view)
        {
            TreeNodeId = treeNodeId;
            ExternalId = externalId;
            Name = view.Name;
            Value = view.Value;
        }
    }
}

/*
 * SQLite row for a tree node whose Id is the local auto-increment key, separate from TreeNodeId.
 * The view constructor copies every field except Id, which stays 0 until insert.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class TreeNode : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int TreeNodeId { get; set; }
        public string ExternalId { get; set; }
        public string ExternalParentId { get; set; }
        public string Description { get; set; }
        public string ColorCode { get; set; }

        public TreeNode()
        {

        }

        public TreeNode(TreeNodeView view)
        {
            TreeNodeId = view.TreeNodeId;
            ExternalId = view.ExternalId;
            ExternalParentId = view.ExternalParentId;
            Description = view.Description;
            ColorCode = view.ColorCode;
        }
    }
}

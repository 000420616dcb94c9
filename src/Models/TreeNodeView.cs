/*
 * Tree node shape without a local key, built from a TreeNode by copying its five data fields.
 * Removed and TreeNodeAttributes are marked Ignore, so SQLite mapping skips them. The node
 * constructor leaves both at their defaults, with the attribute list null.
 */
using System.Collections.Generic;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class TreeNodeView
    {
        public int TreeNodeId { get; set; }
        public string ExternalId { get; set; }
        public string ExternalParentId { get; set; }
        public string Description { get; set; }
        public string ColorCode { get; set; }

        [Ignore]
        public bool Removed { get; set; }

        [Ignore]
        public List<TreeNodeAttributeView> TreeNodeAttributes { get; set; }

        public TreeNodeView()
        {

        }

        public TreeNodeView(TreeNode node)
        {
            TreeNodeId = node.TreeNodeId;
            ExternalId = node.ExternalId;
            ExternalParentId = node.ExternalParentId;
            Description = node.Description;
            ColorCode = node.ColorCode;
        }
    }
}

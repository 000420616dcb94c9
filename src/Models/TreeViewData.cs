/*
 * Holds a parent and child pair, each as an identifier and description string.
 */
namespace DalvaNex.Client.Models
{
    public class TreeViewData
    {
        public string ParentId { get; set; }
        public string ParentDescription { get; set; }
        public string ChildId { get; set; }
        public string ChildDescription { get; set; }
    }
}

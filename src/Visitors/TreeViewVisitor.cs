/*
 * Abstract visitor over TreeViewItem nodes, declaring a per-item visit and a subitem check.
 */
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Visitors
{
    public abstract class TreeViewVisitor
    {
        public abstract void VisitItem(TreeViewItem item);

        public abstract bool ShouldVisitSubitems(TreeViewItem item);
    }
}

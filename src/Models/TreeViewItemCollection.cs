/*
 * A List of TreeViewItem under its own name, adding no members.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class TreeViewItemCollection : List<TreeViewItem>
    {
    }
}

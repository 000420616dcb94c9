/*
 * Bundles a title, a ShowAssetId flag, starting data, a tree root, and a callback receiving a
 * TreeViewData.
 */
using System;

namespace DalvaNex.Client.Models
{
    public class TreeViewInitData
    {
        public string PageTitle { get; set; }
        public bool ShowAssetId { get; set; }
        public TreeViewData Data { get; set; }
        public TreeViewRoot Root { get; set; }
        public Action<TreeViewData> OnResult { get; set; }
    }
}

/*
 * Supplies per-item display values for a tree list: indent, expand/collapse/loading icon, caption,
 * and background, text and tag colours. The constructor reads the theme values from application
 * resources. The indent and icon codes go into static fields, so all instances share the values
 * from the most recent construction. Captions assume each item's Data is a TreeNodeView.
 */
using System;
using DalvaNex.Client.Models;
using DalvaNex.Client.Interfaces;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public class TreeViewItemPresenter : ITreeViewItemPresenter
    {
        /// <summary>
        /// Static, and overwritten by every constructor call.
        /// </summary>
        public static double TreeViewLevelIndent;
        public static string TreeViewExpandIconCode;
        public static string TreeViewCollapseIconCode;
        public static string TreeViewLoadingIconCode;

        public TreeViewItemPresenter(bool showAssetId)
        {
            TreeViewLevelIndent = (double)Application.Current.Resources["TreeViewLevelIndent"];
            TreeViewExpandIconCode = (string)Application.Current.Resources["TreeViewExpandIconCode"];
            TreeViewCollapseIconCode = (string)Application.Current.Resources["TreeViewCollapseIconCode"];
            TreeViewLoadingIconCode = (string)Application.Current.Resources["TreeViewLoadingIconCode"];
            _selectedItemBackgroundColor = (Color)Application.Current.Resources["SelectedItemBackgroundColor"];
            _readOnlyColor = (Color)Application.Current.Resources["ReadOnlyColor"];
            _selectedItemTextColor = (Color)Application.Current.Resources["SelectedItemTextColor"];
            _itemTextColor = (Color)Application.Current.Resources["ThemedTextColor"];
            _showAssetId = showAssetId;
        }
        /// <summary>
        /// Example: Level 2 with an indent of 20 gives a column 40 units wide; level 0 gives zero.
        /// </summary>
        public GridLength GetOffset(TreeViewItem item)
        {
            return new GridLength(item.Level * TreeViewLevelIndent);
        }
        /// <summary>
        /// An icon is shown for items with children and for any item not yet Loaded, since those
        /// may still turn out to have children.
        /// </summary>
        public bool IsIconVisible(TreeViewItem item)
        {
            return item.HasItems || item.State != TreeViewItem.ItemState.Loaded;
        }
        public string GetIconCode(TreeViewItem item)
        {
            // Initial items show expand or collapse by IsOpen before their children are known.
            // Loading shows the loading icon. Loaded items without children, and any other state,
            // return null.
            switch (item.State)
            {
                case TreeViewItem.ItemState.Initial:
                    if (item.IsOpen)
                    {
                        return TreeViewCollapseIconCode;
                    }
                    return TreeViewExpandIconCode;
                case TreeViewItem.ItemState.Loading:
                    return TreeViewLoadingIconCode;
                case TreeViewItem.ItemState.Loaded:
                    if (item.HasItems)
                    {
                        if (item.IsOpen)
                        {
                            return TreeViewCollapseIconCode;
                        }
                        return TreeViewExpandIconCode;
                    }
                    break;
            }
            return null;
        }

        readonly bool _showAssetId;
        public string GetCaption(TreeViewItem item)
        {
            // A direct cast, so Data of another type throws here rather than falling back.
            var node = (TreeNodeView)item.Data;
            if (_showAssetId)
            {
                return $"{node.ExternalId} - {node.Description}";
            }
            return node.Description;
        }

        readonly Color _selectedItemBackgroundColor;
        readonly Color _readOnlyColor;
        /// <summary>
        /// A selected item gets the selection colour when editable and the read-only colour
        /// otherwise. Unselected items are transparent.
        /// </summary>
        public Color GetBackgroundColor(TreeViewItem item, bool isReadOnly)
        {
            if (item.IsSelected)
            {
                if (!isReadOnly)
                {
                    return _selectedItemBackgroundColor;
                }
                return _readOnlyColor;
            }
            return Color.Transparent;
        }

        readonly Color _itemTextColor;
        readonly Color _selectedItemTextColor;
        public Color GetTextColor(TreeViewItem item)
        {
            if (item.IsSelected)
            {
                return _selectedItemTextColor;
            }
            return _itemTextColor;
        }

        /// <summary>
        /// Example: "FF0000" becomes "#FF0000" before parsing. A parse failure is swallowed and
        /// gives Transparent, as do an empty code and Data that is not a TreeNodeView.
        /// </summary>
        public Color GetTagColor(TreeViewItem item)
        {
            if (item.Data is TreeNodeView node)
            {
                if (!String.IsNullOrEmpty(node.ColorCode))
                {
                    try
                    {
                        var hex = node.ColorCode;
                        if (!hex.StartsWith("#"))
                        {
                            hex = "#" + hex;
                        }
                        return Color.FromHex(hex);

                    }
                    catch
                    {
                    }
                }
            }
            return Color.Transparent;
        }
    }
}

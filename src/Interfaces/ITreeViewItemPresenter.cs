/*
 * Gives each tree row its GridLength offset, icon visibility and icon code, caption, and
 * background, text and tag colours from a TreeViewItem; only the background also depends on
 * read-only state.
 */
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Works out how a tree item looks.
    /// </summary>
    public interface ITreeViewItemPresenter
    {
        GridLength GetOffset(TreeViewItem item);
        bool IsIconVisible(TreeViewItem item);
        string GetIconCode(TreeViewItem item);
        string GetCaption(TreeViewItem item);
        Color GetBackgroundColor(TreeViewItem item, bool isReadOnly);
        Color GetTextColor(TreeViewItem item);
        Color GetTagColor(TreeViewItem item);
    }
}

using System;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// The inner view of a tree field: the whole tree on its own page, or a button that opens it.
    /// </summary>
    public interface ITreeViewBase
    {
        string Watermark { get; set; }
        Action OnTap { get; set; }
        Action OnDataChanged { get; set; }
        bool IsEmpty { get; }
        bool IsReadOnly { get; set; }
        void Refresh();
        TreeViewData GetData();
        void SetData(TreeViewData data, bool notify);
        void Clear(bool notify);
    }
}

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// What a tree view row asks of its item when tapped.
    /// </summary>
    public interface ITreeViewItemHandler
    {
        /// <summary>
        /// Toggles the selection.
        /// </summary>
        void SelectUnselect();

        /// <summary>
        /// Toggles open and closed.
        /// </summary>
        void ExpandCollapse();
    }
}

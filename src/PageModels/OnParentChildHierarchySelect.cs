using System.Threading.Tasks;

namespace DalvaNex.Client.PageModels
{
    /// <summary>
    /// Called by the hierarchy page with the chosen leaf, or null when none is chosen.
    /// </summary>
    public delegate Task OnParentChildHierarchySelect(ParentChildHierarchyData data);
}

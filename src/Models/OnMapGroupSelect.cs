using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvaNex.Client.Models
{
    /// <summary>
    /// Called by the map-group picker with the ticked group ids and asset class ids.
    /// </summary>
    public delegate Task OnMapGroupSelect(IEnumerable<int> selectedMapGroups, IEnumerable<int> selectedAssetClasses);
}

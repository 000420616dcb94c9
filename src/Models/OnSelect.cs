using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvaNex.Client.Models
{
    /// <summary>
    /// Called by a picker page with the items chosen.
    /// </summary>
    public delegate Task OnSelect(List<ListPickerItem> items);

    /// <summary>
    /// Called by the date/time page with the new value as stored text.
    /// </summary>
    public delegate Task OnChange(string text);
}

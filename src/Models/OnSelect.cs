using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvaNex.Client.Models
{
    /// <summary>
    /// Hands a picker's chosen items back to the page that opened it (PickerInitData.OnSelect).
    /// </summary>
    public delegate Task OnSelect(List<ListPickerItem> items);
}

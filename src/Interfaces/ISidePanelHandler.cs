/*
 * Declares asynchronous show and hide calls for a side panel.
 */
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface ISidePanelHandler
    {
        Task ShowPanel();
        Task HidePanel();
    }
}

using System.Threading.Tasks;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Converts a position to its what3words address.
    /// </summary>
    public interface IW3WService
    {
        Task<What3Words> RefreshWhat3WordsDataAsync(double longitude, double latitude);
    }
}

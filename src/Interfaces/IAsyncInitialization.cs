using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Allow for identifying that an object has an async initialization
    /// </summary>
    public interface IAsyncInitialization
    {
        /// <summary>
        /// Gets or sets the task that is expected to be awaited
        /// for a type to be ready for consumption
        /// </summary>
        Task Initialization { get; set; }
    }
}

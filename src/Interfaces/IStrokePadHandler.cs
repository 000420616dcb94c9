using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Lets the signature page model save and restore the pad's strokes and export them as an image.
    /// </summary>
    public interface IStrokePadHandler
    {
        /// <summary>Restores strokes saved by GetJsonData; null leaves the pad as it is.</summary>
        void SetJsonData(string json);

        /// <summary>The strokes and drawing size as JSON.</summary>
        string GetJsonData();

        /// <summary>The strokes as a JPEG, or null when there are none.</summary>
        Task<byte[]> GetImageData();
    }
}

/*
 * Declares a single asynchronous resize from image bytes to image bytes, with optional width and
 * height and with scale and quality defaulting to 1.
 */
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IImageTransformationService
    {
        Task<byte[]> ResizeImage(byte[] data, uint? width = null, uint? height = null, float scale = 1, float quality = 1);
    }
}

/*
 * Forwards image resizing to a platform-specific implementation of the same interface, which the
 * Xamarin.Forms DependencyService resolves once, when this service is constructed.
 */
using DalvaNex.Client.Interfaces;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DalvaNex.Client.Services
{
    public class ImageTransformationService : IImageTransformationService
    {
        IImageTransformationService _nativeService;
        public ImageTransformationService()
        {
            _nativeService = DependencyService.Get<IImageTransformationService>();
        }

        /// <summary>
        /// All arguments pass through unchanged, so the platform implementation decides how width,
        /// height, scale and quality are applied.
        /// </summary>
        public async Task<byte[]> ResizeImage(byte[] data, uint? width = null, uint? height = null, float scale = 1, float quality = 1)
        {
            return await _nativeService.ResizeImage(data, width, height, scale, quality);
        }
    }
}

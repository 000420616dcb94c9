// Stand-in for the platform projects' DependencyService services that the app's pages ask for (each
// phone platform registers its own): image resizing, done with SkiaSharp, and the document preview,
// which hands the document to the DocumentView that the text screen shows.
using System;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using SkiaSharp;

namespace DalvaNex.Host
{
    /// <summary>Resizes images with SkiaSharp.</summary>
    public sealed class ImageTransformation : IImageTransformationService
    {
        /// <summary>
        /// Fits the image into width × height keeping its shape (one given: that side; none: its own
        /// size), times scale, and encodes it as JPEG at quality × 100.
        /// </summary>
        public Task<byte[]> ResizeImage(byte[] data, uint? width, uint? height, float scale, float quality)
        {
            using var bitmap = SKBitmap.Decode(data) ?? throw new ArgumentException("Not an image.", nameof(data));
            double factor = Math.Min(width.HasValue ? (double)width.Value / bitmap.Width : double.MaxValue,
                height.HasValue ? (double)height.Value / bitmap.Height : double.MaxValue);
            factor = (factor == double.MaxValue ? 1 : factor) * scale;
            var info = new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * factor)), Math.Max(1, (int)Math.Round(bitmap.Height * factor)));
            using var resized = bitmap.Resize(info, SKFilterQuality.High);
            using var image = SKImage.FromBitmap(resized);
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, (int)Math.Clamp(quality * 100, 0, 100));
            return Task.FromResult(encoded.ToArray());
        }
    }

    /// <summary>Document preview: the document itself goes to the DocumentView.</summary>
    public sealed class DocumentPreview : IDocumentService
    {
        public Task Init() => Task.CompletedTask;

        public Task<DocumentData> PreparePreview(byte[] data, DocumentType type) => Task.FromResult(new DocumentData { Type = type, Data = data });

        public Task CleanupPreview(DocumentType type) => Task.CompletedTask;
    }
}

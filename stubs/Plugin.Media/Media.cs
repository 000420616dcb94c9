// Stand-in for Plugin.Media (Xam.Plugin.Media, camera and gallery; not served): the photo is an image
// file that the host's user supplies.
// Host feed: set CrossMedia.NextPhotoPath to an image file; the next TakePhotoAsync or PickPhotoAsync
// returns it (once) and clears the path. With no path (or a missing file) they return null, as when
// the user cancels. Photos are not scaled by PhotoSize. IsCameraAvailable is settable (default true).
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    /// <summary>Which camera to open.</summary>
    public enum CameraDevice
    {
        Rear,
        Front
    }

    /// <summary>Size the photo is scaled to.</summary>
    public enum PhotoSize
    {
        Small,
        Medium,
        Large,
        Full,
        Custom,
        MaxWidthHeight
    }

    /// <summary>Options of taking a photo.</summary>
    public class StoreCameraMediaOptions
    {
        public CameraDevice DefaultCamera { get; set; }

        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;

        /// <summary>JPEG quality 0–100.</summary>
        public int CompressionQuality { get; set; } = 100;

        public bool? AllowCropping { get; set; }

        public bool SaveToAlbum { get; set; }
    }

    /// <summary>Options of picking a photo.</summary>
    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;

        /// <summary>JPEG quality 0–100.</summary>
        public int CompressionQuality { get; set; } = 100;

        public bool SaveMetaData { get; set; } = true;
    }

    /// <summary>A photo file.</summary>
    public class MediaFile : IDisposable
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        /// <summary>Full path of the file.</summary>
        public string Path { get; }

        /// <summary>The file's bytes as a new stream.</summary>
        public Stream GetStream() => new MemoryStream(File.ReadAllBytes(Path), false);

        /// <summary>Same as GetStream (no orientation data is applied here).</summary>
        public Stream GetStreamWithImageRotatedForExternalStorage() => GetStream();

        public void Dispose()
        {
        }
    }
}

namespace Plugin.Media
{
    /// <summary>Entry point of the plugin.</summary>
    public static class CrossMedia
    {
        /// <summary>The device's camera and gallery.</summary>
        public static MediaImplementation Current { get; set; } = new MediaImplementation();

        /// <summary>Host: image file the user supplies for the next photo, null when none.</summary>
        public static string NextPhotoPath { get; set; }
    }

    /// <summary>Camera and gallery answered with the host's file.</summary>
    public class MediaImplementation
    {
        /// <summary>Whether the device has a camera.</summary>
        public bool IsCameraAvailable { get; set; } = true;

        /// <summary>Whether photos can be taken.</summary>
        public bool IsTakePhotoSupported => IsCameraAvailable;

        /// <summary>Readies the plugin.</summary>
        public Task<bool> Initialize() => Task.FromResult(true);

        /// <summary>The supplied photo, null when none (cancelled).</summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            if (!IsCameraAvailable)
            {
                throw new NotSupportedException("No camera available.");
            }
            return Task.FromResult(TakeNext());
        }

        /// <summary>The supplied photo, null when none (cancelled).</summary>
        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => Task.FromResult(TakeNext());

        private static MediaFile TakeNext()
        {
            string path = CrossMedia.NextPhotoPath;
            CrossMedia.NextPhotoPath = null;
            return path != null && File.Exists(path) ? new MediaFile(System.IO.Path.GetFullPath(path)) : null;
        }
    }
}

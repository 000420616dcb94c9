// Stand-in for ZXing.Net.Mobile.Forms (not served here): the camera scanner view. There is no camera;
// the host feeds image files, which are decoded with the served ZXing.Net.
using Xamarin.Forms;
using ZXing.Common;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    /// <summary>
    /// Handler of a decoded code.
    /// </summary>
    public delegate void ScanResultDelegate(Result result);

    /// <summary>
    /// A scanner view that raises OnScanResult for each code found while IsScanning.
    /// </summary>
    public class ZXingScannerView : View
    {
        public static readonly BindableProperty IsScanningProperty =
            BindableProperty.Create(nameof(IsScanning), typeof(bool), typeof(ZXingScannerView), false);

        public static readonly BindableProperty OptionsProperty =
            BindableProperty.Create(nameof(Options), typeof(MobileBarcodeScanningOptions), typeof(ZXingScannerView), null);

        /// <summary>
        /// Raised with each decoded code while scanning.
        /// </summary>
        public event ScanResultDelegate OnScanResult;

        public bool IsScanning
        {
            get => (bool)GetValue(IsScanningProperty);
            set => SetValue(IsScanningProperty, value);
        }

        public MobileBarcodeScanningOptions Options
        {
            get => (MobileBarcodeScanningOptions)GetValue(OptionsProperty);
            set => SetValue(OptionsProperty, value);
        }

        /// <summary>
        /// Decodes the image file as a camera frame (formats from Options) and, while scanning,
        /// raises OnScanResult. Returns the code found, or null.
        /// </summary>
        public Result Feed(string imagePath)
        {
            Result result;
            using (var decoded = SkiaSharp.SKBitmap.Decode(imagePath))
            {
                if (decoded == null)
                {
                    return null;
                }
                using (var bitmap = decoded.Copy(SkiaSharp.SKColorType.Rgba8888))
                {
                    var source = new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.RGBA32);
                    var reader = new BarcodeReaderGeneric
                    {
                        Options = new DecodingOptions { PossibleFormats = Options?.PossibleFormats, TryHarder = true },
                    };
                    result = reader.Decode(source);
                }
            }
            if (result != null && IsScanning)
            {
                OnScanResult?.Invoke(result);
            }
            return result;
        }
    }
}

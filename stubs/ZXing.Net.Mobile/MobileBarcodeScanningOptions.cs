// Stand-in for ZXing.Net.Mobile (not served here): the scanning options that the scanner view reads.
using System.Collections.Generic;

namespace ZXing.Mobile
{
    /// <summary>
    /// What the scanner looks for and with which camera.
    /// </summary>
    public class MobileBarcodeScanningOptions
    {
        /// <summary>
        /// Formats to decode; null or empty means all.
        /// </summary>
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();

        /// <summary>
        /// Front camera if there is one (here the host supplies the images, so it only records the wish).
        /// </summary>
        public bool? UseFrontCameraIfAvailable { get; set; }
    }
}

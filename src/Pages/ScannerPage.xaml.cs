/*
 * Captures a single code, either from an NFC tag or from a camera barcode scan, chosen by
 * ScanType, and writes the captured text to ScanCode. The constructor binds ScanType and ScanInfo
 * in from, and ScanCode out to, same-named properties of the binding context.
 * OnBindingContextChanged sets up the info label or the camera formats, and OnAppearing subscribes
 * and starts the matching listener. The first result handler unsubscribes itself and stops
 * scanning on the main thread, so one code is delivered per appearance, and OnDisappearing stops
 * and unsubscribes.
 */
using System;
using System.Collections.Generic;
using DalvaNex.Client.Enums;
using Plugin.NFC;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScannerPage : ContentPage
    {
        /// <summary>
        /// Read by OnAppearing, OnDisappearing and OnBindingContextChanged to pick the NFC path
        /// (RFID) or the camera path (any other value).
        /// </summary>
        public static readonly BindableProperty ScanTypeProperty =
            BindableProperty.Create(nameof(ScanType), typeof(ScannerType), typeof(ScannerPage), null, BindingMode.OneWay);

        /// <summary>
        /// OneWayToSource pushes each code written here into the context, and the context's own
        /// value never flows back into the page.
        /// </summary>
        public static readonly BindableProperty ScanCodeProperty =
            BindableProperty.Create(nameof(ScanCode), typeof(string), typeof(ScannerPage), null, BindingMode.OneWayToSource);

        public static readonly BindableProperty ScanInfoProperty =
            BindableProperty.Create(nameof(ScanInfo), typeof(string), typeof(ScannerPage), null, BindingMode.OneWay);

        public ScannerPage()
        {
            InitializeComponent();
            // Each path names a property on the binding context with the same name as the page
            // property.
            this.SetBinding(ScanTypeProperty, nameof(ScanType), BindingMode.OneWay);
            this.SetBinding(ScanCodeProperty, nameof(ScanCode), BindingMode.OneWayToSource);
            this.SetBinding(ScanInfoProperty, nameof(ScanInfo), BindingMode.OneWay);
            this.SetBinding(ScanInfoProperty, nameof(ScanInfo), BindingMode.OneWay);
        }

        private void OnTagReceived(ITagInfo tagInfo)
        {
            // The tag callback is marshalled to the main thread before the listener is stopped and
            // the bound ScanCode is set.
            Device.InvokeOnMainThreadAsync(() =>
            {
                // Unsubscribing first means later tags in this appearance are not reported.
                CrossNFC.Current.OnMessageReceived -= OnTagReceived;
                CrossNFC.Current.StopListening();
                ScanCode = ProcessTag(tagInfo);
            });
        }

        private string ProcessTag(ITagInfo tag)
        {
            string content = string.Empty;
            // Only the first record's Message is used; null or empty Records gives an empty
            // string, not null.
            if (tag.Records != null && tag.Records.Length > 0)
            {
                content = tag.Records[0].Message;
            }

            return content;
        }

        private void OnScanResult(Result result)
        {
            Device.InvokeOnMainThreadAsync(() =>
            {
                // As with NFC, only the first barcode is delivered per appearance.
                ScannerView.OnScanResult -= OnScanResult;
                ScannerView.IsScanning = false;
                ScannerView.IsVisible = false;

                ScanCode = result.Text;
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The early return keeps the camera from starting in RFID mode.
            if (ScanType == ScannerType.RFID)
            {
                CrossNFC.Current.OnMessageReceived += OnTagReceived;
                CrossNFC.Current.StartListening();
                return;
            }

            ScannerView.OnScanResult += OnScanResult;
            // Visibility is restored here because OnScanResult hides the view after a read.
            ScannerView.IsVisible = true;
            ScannerView.IsScanning = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Mirrors OnAppearing, so only the listener that was started is stopped.
            if (ScanType == ScannerType.RFID)
            {
                CrossNFC.Current.StopListening();
                CrossNFC.Current.OnMessageReceived -= OnTagReceived;
                return;
            }

            ScannerView.IsScanning = false;
            ScannerView.OnScanResult -= OnScanResult;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // With no context, ScanType and ScanInfo have no bound values yet, so setup waits.
            if (BindingContext == null)
            {
                return;
            }

            if (ScanType == ScannerType.RFID)
            {
                // The info text is shown only for NFC scans.
                InfoLabel.Text = ScanInfo;
                InfoLabel.IsVisible = true;
                return;
            }

            InfoLabel.Text = null;
            var mobileBarcode = new MobileBarcodeScanningOptions();
            mobileBarcode.UseFrontCameraIfAvailable = false;
            // QR scans accept only QR codes, and every other camera type accepts all 1D formats.
            if (ScanType == ScannerType.QR)
            {
                mobileBarcode.PossibleFormats = new List<BarcodeFormat>()
                {
                    BarcodeFormat.QR_CODE,
                };
            }
            else
            {
                mobileBarcode.PossibleFormats = new List<BarcodeFormat>()
                {
                    BarcodeFormat.All_1D,
                };
            }

            ScannerView.Options = mobileBarcode;
        }

        public ScannerType ScanType
        {
            get => (ScannerType) GetValue(ScanTypeProperty);
            set
            {
                // Returning on an equal value skips SetValue and an extra change notification.
                if (ScanType == value)
                {
                    return;
                }
                SetValue(ScanTypeProperty, value);
                OnPropertyChanged();
            }
        }

        public string ScanCode
        {
            get => (string) GetValue(ScanCodeProperty);
            set
            {
                // Ordinal comparison, so codes differing only in case or culture still count as
                // changes.
                if (string.Equals(ScanCode, value, StringComparison.Ordinal))
                {
                    return;
                }
                SetValue(ScanCodeProperty, value);
                OnPropertyChanged();
            }
        }

        public string ScanInfo
        {
            get => (string) GetValue(ScanInfoProperty);
            set
            {
                if (string.Equals(ScanInfo, value, StringComparison.Ordinal))
                {
                    return;
                }
                SetValue(ScanInfoProperty, value);
                OnPropertyChanged();
            }
        }
    }
}

/*
 * A form field that wraps a ScannerBase and connects it to scanning, NFC reading and an in-app
 * browser. Initialize sets the watermark, points the base control's three callbacks back at this
 * class, and installs fresh ScannerData whose type comes from the field's ScanType parameter. A
 * tap opens the scanner page, or the browser page for a stored link; on iOS, RFID scans listen for
 * NFC tags directly instead. Both scan paths end in OnResult, which writes the code into the
 * stored ScannerData and notifies, so OnDataChanged copies it into Text and reports the change.
 */
using System;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using DalvaNex.Client.Services;
using FreshTinyIoC;
using Plugin.NFC;
using Xamarin.Forms;
using DalvaNex.Client.Resources;

namespace DalvaNex.Client.CustomControls
{
    public class ScannerControl : BaseControl
    {
        private ScannerBase _baseControl;
        private readonly IDialogService _dialogService;

        public ScannerBase BaseControl
        {
            get => _baseControl;

            set
            {
                if (Equals(_baseControl, value))
                {
                    return;
                }

                _baseControl = value;
                OnPropertyChanged(nameof(BaseControl));
            }
        }

        public ScannerControl()
        {
            // Created in the constructor, so BaseControl already exists when Initialize and the
            // overrides use it.
            AddBaseControl();

            var container = FreshTinyIoCContainer.Current;
            _dialogService = container.Resolve<IDialogService>();
        }

        private void AddBaseControl()
        {
            // Styles are looked up in the application resources by key; a missing key or a
            // non-Style value leaves that style null.
            BaseControl = new ScannerBase
            {
                NormalStyle = Application.Current.Resources["ScannerBox"] as Style,
                DisabledStyle = Application.Current.Resources["ScannerBoxDisabled"] as Style
            };

            AddBodyControl(BaseControl, false);
        }

        public override async Task Initialize()
        {
            IsBinaryData = false;
            UseDisabledLabelForReadOnlyState = false;
            
            BaseControl.Watermark = GetEmptyText();
            // These three assignments send the base control's data changes and taps back to
            // methods of this class.
            BaseControl.OnDataChanged = OnDataChanged;
            BaseControl.OnFrameTap = OnFrameTap;
            BaseControl.OnScanTap = ShowScannerPage;

            // Replaces any existing data with an empty code of the configured type, without
            // notifying.
            SetControlType();

            BaseControl.Refresh();

            await base.Initialize();
        }

        private void UpdateText()
        {
            // An empty code becomes a null Text, not an empty string.
            if (BaseControl.IsEmpty)
            {
                Text = null;
                return;
            }

            var data = BaseControl.GetData();
            Text = data.ScanCode;
        }

        private async void OnDataChanged()
        {
            UpdateText();
            // Passes false here, whereas UpdateFieldValue passes its own isLoading flag.
            await ControlValueChanged(false);
        }

        public override void UpdateReadOnlyIndicator()
        {
            base.UpdateReadOnlyIndicator();
            // Pushes the field's read-only state down, which restyles the base control and enables
            // or disables its labels.
            BaseControl.IsReadOnly = IsReadOnly;
        }

        public override void Clear()
        {
            base.Clear();
            // Notify is true, so OnDataChanged runs and Text follows the cleared code.
            BaseControl.Clear(true);
        }

        public override string DisplayText
        {
            get
            {
                // Falls back to the translated "no code" text whenever Text is empty.
                if (!StringHelper.IsEmpty(Text))
                {
                    return base.DisplayText;
                }

                return GetEmptyText();
            }
        }

        private string GetEmptyText()
        {
            return FieldHelper.GetTranslation("NoCodeScanned");
        }

        public override async Task UpdateFieldValue(string text, byte[] bytes, bool isLoading)
        {
            // Recreates the data first, so the loaded code goes into a ScannerData of the current
            // configured type, and GetData is not null on the next line.
            SetControlType();
            // The loaded code goes into the data, else a stored value shows as empty.
            BaseControl.GetData().ScanCode = text;
            BaseControl.Refresh();
            await base.UpdateFieldValue(text, bytes, isLoading);
            await ControlValueChanged(isLoading);
        }

        private void SetControlType()
        {
            string defaultValue = "BARCODE";
            var scanTypeParameter = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.ScanType, defaultValue);
            var scanType = ScannerType.Barcode;
            // Matching is case-sensitive, and any other value, including the BARCODE default,
            // gives Barcode; for example "qr" yields Barcode.
            switch (scanTypeParameter)
            {
                case "QR":
                    scanType = ScannerType.QR;
                    break;
                case "RFID":
                    scanType = ScannerType.RFID;
                    break;
            }
            var data = new ScannerData
            {
                ScanType = scanType,
                ScanCode = string.Empty
            };

            BaseControl.SetData(data, false);
        }

        private async void OnFrameTap()
        {
            // Reached only while the base control is editable. An empty field opens the scanner,
            // and a stored link opens in the browser page titled with the field label.
            if (BaseControl.IsEmpty)
            {
                ShowScannerPage();
            }
            else
            {
                var data = BaseControl.GetData();

                if (data.ScanCode.ToLower().StartsWith("http"))
                {
                    var pageData = new BrowserInitData
                    {
                        PageTitle = FieldLabel,
                        Source = data.ScanCode
                    };

                    await PageModelCoreMethods.PushPageModel<BrowserPageModel>(pageData, true, true);
                }
                else
                {
                    // A code that is not a link is replaced by scanning again.
                    ShowScannerPage();
                }
            }
        }

        private bool IsRFIDSupported()
        {
            // UWP is excluded outright; on other platforms NFC must be supported, available and
            // enabled at the time of the check.
            if (Device.RuntimePlatform.Equals(Device.UWP))
            {
                return false;
            }

            if (CrossNFC.IsSupported && CrossNFC.Current.IsAvailable && CrossNFC.Current.IsEnabled)
            {
                return true;
            }

            return false;
        }

        private async void ShowScannerPage()
        {
            // With no page navigation available, the tap does nothing.
            if (PageModelCoreMethods == null)
            {
                return;
            }

            var data = BaseControl.GetData();

            if (data == null)
            {
                return;
            }

            if (data.ScanType == ScannerType.RFID && !IsRFIDSupported())
            {
                await _dialogService.DisplayAlert("FeatureUnsupportedAlertTitle", "FeatureUnsupportedAlertMessage", "OK");
                return;
            }

            if (data.ScanType == ScannerType.RFID && Device.RuntimePlatform == Device.iOS)
            {
                // On iOS, RFID reads subscribe to NFC events here, and OnTagReceived unsubscribes
                // and stops listening after the first tag.
                CrossNFC.Current.OnMessageReceived += OnTagReceived;
                CrossNFC.Current.StartListening();
            }
            else 
            {
                // Every other case pushes the scanner page, which hands the code back through
                // OnResult.
                var pageData = new ScannerInitData
                {
                    PageTitle = FieldLabel,
                    ScanType = data.ScanType,
                    ScanInfo = FieldHelper.GetTranslation("TagScanning"),
                    OnResult = OnResult
                };

                await PageModelCoreMethods.PushPageModel<ScannerPageModel>(pageData, true, true);
            }
        }

        private void OnTagReceived(ITagInfo tagInfo)
        {
            // The work is queued on the main thread because OnResult updates the control's visible
            // elements.
            Device.InvokeOnMainThreadAsync(() =>
            {
                CrossNFC.Current.OnMessageReceived -= OnTagReceived;
                CrossNFC.Current.StopListening();
          
                var scanCode = ProcessTag(tagInfo);
                OnResult(scanCode);
            });
        }

        private string ProcessTag(ITagInfo tag)
        {
            var scanCode = string.Empty;
            
            // A tag with null or zero records yields an empty string, which the base control then
            // treats as empty.
            if (tag.Records == null || tag.Records.Length == 0)
            {
                return scanCode;
            }
            
            // the first record in the tag is used
            scanCode = tag.Records[0].Message;
            return scanCode;
        }

        private void OnResult(string scanCode)
        {
            // Writes into the existing data object so that its ScanType is kept; SetData with
            // notify true then redraws and fires OnDataChanged.
            var data = BaseControl.GetData();
            if (data != null)
            {
                data.ScanCode = scanCode;
            }

            BaseControl.SetData(data, true);
        }

        protected override bool CheckIfValid()
        {
            // Valid only when a non-empty code is present.
            if (BaseControl.IsEmpty)
            {
                return false;
            }

            return true;
        }

        public override async Task<bool> Validate(bool validateHiddenFields)
        {
            // The mandatory check applies only to fields that are validatable, visible and
            // editable; after that, the base validation decides.
            if (IsValidatable && IsVisible && !IsReadOnly)
            {
                if (IsMandatory && !CheckIfValid())
                {
                    return false;
                }
            }

            return await base.Validate(validateHiddenFields);
        }
    }
}

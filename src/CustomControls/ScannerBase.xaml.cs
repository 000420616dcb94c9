/*
 * A tappable scan field: a Grid whose frame shows either the scanned code or a watermark, a scan
 * label that asks for a new scan, and a delete label that asks for confirmation before clearing.
 * The control holds one ScannerData object. SetData, Clear and the delete flow all change it and
 * then call Refresh, which rewrites the caption and scan glyph. Refresh then calls
 * UpdateVisualState, which picks the normal or disabled style and shows the delete label only
 * while a code is present. Taps and data changes are reported outward through three Action
 * properties that the owner assigns.
 */
using System;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using DalvaNex.Client.Resources;
using DalvaNex.Client.Services;
using FreshTinyIoC;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public partial class ScannerBase : Grid
    {
        /// <summary>
        /// Resolved once in the constructor from the global FreshTinyIoC container, and used only
        /// for the delete confirmation dialogs.
        /// </summary>
        private readonly IDialogService _dialogService;

        /// <summary>
        /// The current scan, which is null until SetData is called; every reader below checks for
        /// that. The reference is kept, so an owner that sets ScanCode on this object changes what
        /// the next Refresh shows.
        /// </summary>
        private ScannerData _data;

        /// <summary>
        /// Starts true, so a new control is styled as disabled and ignores frame taps until the
        /// owner sets IsReadOnly to false.
        /// </summary>
        private bool _isReadOnly = true;

        private string _watermark;

        /// <summary>
        /// Callbacks supplied by the owner; when one is null, the matching tap or change does
        /// nothing.
        /// </summary>
        private Action _onFrameTap;

        private Action _onScanTap;

        private Action _onDataChanged;

        /// <summary>
        /// Applied to this Grid while it is editable, and DisabledStyle while it is read-only;
        /// neither takes effect until UpdateVisualState runs.
        /// </summary>
        private Style _normalStyle;

        /// <summary>
        /// Bindable so it can be set from XAML; its change callback styles the inner FrameBox
        /// rather than this Grid.
        /// </summary>
        public static readonly BindableProperty FrameStyleProperty = BindableProperty.Create(
            "FrameStyle",
            typeof(Style),
            typeof(ScannerBase),
            defaultValue: null,
            propertyChanged: OnFrameStyleChanged);

        /// <summary>
        /// Unlike FrameStyle, this value is forwarded to both the scan label and the delete label.
        /// </summary>
        public static readonly BindableProperty AccentStyleProperty = BindableProperty.Create(
            "AccentStyle",
            typeof(Style),
            typeof(ScannerBase),
            defaultValue: null,
            propertyChanged: OnAccentStyleChanged);

        private Style _disabledStyle;

        public ScannerBase()
        {
            // Must run first, because FrameBox, ScanLabel and DeleteLabel are created by the XAML
            // and are null before this call.
            InitializeComponent();

            var container = FreshTinyIoCContainer.Current;
            _dialogService = container.Resolve<IDialogService>();

            FrameBox.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(FrameBoxTapped)
            });

            // ScanLabelTapped has no read-only check of its own; UpdateVisualState disables this
            // label instead.
            ScanLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(ScanLabelTapped)
            });

            DeleteLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(DeleteLabelTapped)
            });
        }

        public string Watermark
        {
            get => _watermark;

            set
            {
                // Ordinal comparison, so only an exact text change raises PropertyChanged; the
                // caption keeps its text until Refresh runs.
                if (string.Equals(_watermark, value, StringComparison.Ordinal))
                {
                    return;
                }

                _watermark = value;
                OnPropertyChanged(nameof(Watermark));
            }
        }

        public Action OnFrameTap
        {
            get => _onFrameTap;

            set
            {
                if (Equals(_onFrameTap, value))
                {
                    return;
                }

                _onFrameTap = value;
                OnPropertyChanged(nameof(OnFrameTap));
            }
        }

        private void FrameBoxTapped()
        {
            // Frame taps are ignored while read-only; otherwise the owner decides what a tap
            // means.
            if (_isReadOnly)
            {
                return;
            }
            
            OnFrameTap?.Invoke();
        }

        public Action OnScanTap
        {
            get => _onScanTap;

            set
            {
                if (Equals(_onScanTap, value))
                {
                    return;
                }

                _onScanTap = value;
                OnPropertyChanged(nameof(OnScanTap));
            }
        }

        private void ScanLabelTapped()
        {
            OnScanTap?.Invoke();
        }

        private async void DeleteLabelTapped()
        {
            // There is nothing to delete when there is no data or the code is null.
            if (_data?.ScanCode == null)
            {
                return;
            }

            // Stays false if the user declines or if ScanType matches none of the three cases, and
            // the code is then kept.
            var deleteData = false;
            if (_data.ScanCode.ToLower().StartsWith("http"))
            {
                deleteData = await _dialogService.DisplayAlert(
                    "DeleteURLAlertTitle",
                    "DeleteURLAlertMessage",
                    "Yes",
                    "No");
            }
            else
            {
                switch (_data.ScanType)
                {
                    case ScannerType.Barcode:
                        deleteData = await _dialogService.DisplayAlert(
                            "DeleteBarcodeAlertTitle",
                            "DeleteBarcodeAlertMessage",
                            "Yes",
                            "No");
                        break;
                    case ScannerType.QR:
                        deleteData = await _dialogService.DisplayAlert(
                            "DeleteQRAlertTitle",
                            "DeleteQRAlertMessage",
                            "Yes",
                            "No");
                        break;
                    case ScannerType.RFID:
                        deleteData = await _dialogService.DisplayAlert(
                            "DeleteRFIDAlertTitle",
                            "DeleteRFIDAlertMessage",
                            "Yes",
                            "No");
                        break;
                }
            }
            
            if (deleteData)
            {
                // Clear(true) empties the code, redraws and notifies the owner, so the deletion
                // reaches the owning field.
                Clear(true);
            }
        }

        public Action OnDataChanged
        {
            get => _onDataChanged;

            set
            {
                if (Equals(_onDataChanged, value))
                {
                    return;
                }

                _onDataChanged = value;
                OnPropertyChanged(nameof(OnDataChanged));
            }
        }

        private void NotifyDataChanged()
        {
            OnDataChanged?.Invoke();
        }

        public void Refresh()
        {
            // The caption shows the code, or the watermark when the data is missing or the code is
            // null or empty.
            if (_data == null || string.IsNullOrEmpty(_data.ScanCode))
            {
                CaptionLabel.Text = Watermark;
            }
            else
            {
                CaptionLabel.Text = _data.ScanCode;
            }

            // The glyph changes only when data exists; with null data, or a type outside the three
            // cases, the label keeps its previous text.
            if (_data != null)
            {
                switch (_data.ScanType)
                {
                    case ScannerType.Barcode:
                        ScanLabel.Text = "\udb80\udc71";
                        break;
                    case ScannerType.QR:
                        ScanLabel.Text = "\udb81\udc32";
                        break;
                    case ScannerType.RFID:
                        ScanLabel.Text = "\udb80\udc03";
                        break;
                }
            }

            // Runs last, so the delete label's visibility matches the code just shown.
            UpdateVisualState();
        }

        public void Clear(bool notify)
        {
            // Keeps the ScannerData object and its ScanType and drops only the code, so the scan
            // glyph stays the same.
            if (_data != null)
            {
                _data.ScanCode = null;
            }
            
            Refresh();

            // When notify is false, the owner's OnDataChanged is not invoked.
            if (notify)
            {
                NotifyDataChanged();
            }
        }

        private void UpdateData(ScannerData data, bool notify)
        {
            // Stores the reference rather than copying fields, then redraws from it.
            _data = data;
            Refresh();

            if (notify)
            {
                NotifyDataChanged();
            }
        }

        /// <summary>
        /// Null data, a null code and an empty code all count as empty. This drives the delete
        /// label here and the owner's validity check.
        /// </summary>
        public bool IsEmpty => _data == null || string.IsNullOrEmpty(_data.ScanCode);

        public void UpdateVisualState()
        {
            if (_isReadOnly)
            {
                // The style comes from DisabledStyle or NormalStyle each time, so when that
                // property is null the Grid's Style becomes null.
                Style = DisabledStyle;
                ScanLabel.IsEnabled = false;
                DeleteLabel.IsEnabled = false;
            }
            else
            {
                Style = NormalStyle;
                ScanLabel.IsEnabled = true;
                DeleteLabel.IsEnabled = true;
            }

            // The delete label is hidden whenever there is no code, even on an editable control.
            if (IsEmpty)
            {
                DeleteLabel.IsVisible = false;
            }
            else
            {
                DeleteLabel.IsVisible = true;
            }
        }

        public Style NormalStyle
        {
            get => _normalStyle;

            // Setting this does not restyle the control by itself; the new value is used at the
            // next UpdateVisualState.
            set
            {
                if (Equals(_normalStyle, value))
                {
                    return;
                }

                _normalStyle = value;
                OnPropertyChanged(nameof(NormalStyle));
            }
        }

        public Style DisabledStyle
        {
            get => _disabledStyle;

            set
            {
                if (Equals(_disabledStyle, value))
                {
                    return;
                }

                _disabledStyle = value;
                OnPropertyChanged(nameof(DisabledStyle));
            }
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;

            set
            {
                if (_isReadOnly == value)
                {
                    return;
                }

                _isReadOnly = value;
                OnPropertyChanged(nameof(IsReadOnly));
                // Unlike the style setters, this setter reapplies the visual state at once,
                // because the flag decides both the style and whether the labels are enabled.
                UpdateVisualState();
            }
        }

        // Called each time the FrameStyle property on this class is changed
        // We will want to update the Style on the Frame if this happens.
        private static void OnFrameStyleChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            // Get access to the real instance
            if (bindable is ScannerBase control)
            {
                // Set the style on the child frame
                control.FrameBox.Style = (Style) newvalue;
            }
        }

        public Style FrameStyle
        {
            get => (Style) GetValue(FrameStyleProperty);

            set
            {
                if (Equals(FrameStyle, value))
                {
                    return;
                }

                // A real change here also triggers OnFrameStyleChanged, which passes the style on
                // to FrameBox.
                SetValue(FrameStyleProperty, value);
                OnPropertyChanged(nameof(FrameStyle));
            }
        }

        // Called each time the AccentStyle property on this class is changed
        // We will want to update the Style on the Labels if this happens.
        private static void OnAccentStyleChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            // Get access to the real instance
            if (bindable is ScannerBase control)
            {
                // Set the style on the child labels
                control.ScanLabel.Style = (Style) newvalue;
                // Both labels receive the same Style instance.
                control.DeleteLabel.Style = (Style) newvalue;
            }
        }

        public Style AccentStyle
        {
            get => (Style) GetValue(AccentStyleProperty);

            set
            {
                if (Equals(AccentStyle, value))
                {
                    return;
                }

                SetValue(AccentStyleProperty, value);
                OnPropertyChanged(nameof(AccentStyle));
            }
        }

        /// <summary>
        /// Returns the stored object, not a copy, so edits made through it appear on screen only
        /// after Refresh.
        /// </summary>
        public ScannerData GetData()
        {
            return _data;
        }

        /// <summary>
        /// With notify false, the owner can replace the data during setup without its own change
        /// callback firing.
        /// </summary>
        public void SetData(ScannerData data, bool notify)
        {
            UpdateData(data, notify);
        }
    }
}

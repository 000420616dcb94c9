/*
 * Shows a tappable frame whose caption summarizes a list of asset ID strings, and switches between
 * two styles depending on a read-only flag. Callers push data through SetData, which stores the
 * list, queues a caption and style refresh on the main thread, and can also fire OnDataChanged.
 * Taps on the inner frame reach OnTap when the control is not read-only and the bool constructor
 * was given false. Given true, that constructor instead hides the frame and stretches the inner
 * grid.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using System;
using System.Collections.Generic;
using System.Threading .Tasks;
using Xamarin.Forms;
using Esri.ArcGISRuntime.Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class MapBaseFrame : Grid
    {
        private List<string> _assetIds;
        private bool isSingleControlOnPage;
        private string watermark;
        private Action onTap;
        private Action onDataChanged;

        public Grid MainGrid
        {
            get
            {
                return InternalMainGrid;
            }
        }

        public bool IsSingleControlOnPage
        {
            get { return isSingleControlOnPage; }
            set
            {
                if (isSingleControlOnPage == value) return;
                isSingleControlOnPage = value;
                OnPropertyChanged(nameof(IsSingleControlOnPage));
            }
        }

        public MapBaseFrame()
        {
            InitializeComponent();
        }

        public MapBaseFrame(bool isSingleControlOnPage)
        {
            InitializeComponent();
            IsSingleControlOnPage = isSingleControlOnPage;
            // The layout choice is made once here; changing IsSingleControlOnPage later only
            // raises PropertyChanged and does not toggle FrameBox or the tap handler.
            if (IsSingleControlOnPage)
            {
                FrameBox.IsVisible = false;
                InternalMainGrid.VerticalOptions = LayoutOptions.FillAndExpand;
                InternalMainGrid.HorizontalOptions = LayoutOptions.FillAndExpand;
            }
            else
            {
                FrameBox.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(FrameBoxTapped) });
            }
        }

        public string Watermark
        {
            get { return watermark; }
            set
            {
                if (string.Equals(watermark, value, StringComparison.Ordinal)) return;
                watermark = value;
                OnPropertyChanged(nameof(Watermark));
            }
        }

        public Action OnTap
        {
            get { return onTap; }
            set
            {
                if (Equals(onTap, value)) return;
                onTap = value;
                OnPropertyChanged(nameof(OnTap));
            }
        }

        /// <summary>
        /// Starts true, so a new frame ignores taps and gets DisabledStyle on its first visual
        /// state update.
        /// </summary>
        private bool _isReadOnly = true;
        
        void FrameBoxTapped()
        {
            if (!_isReadOnly)
            {
                OnTap?.Invoke();
            }
        }

        public Action OnDataChanged
        {
            get { return onDataChanged; }
            set
            {
                if (Equals(this.onDataChanged, value)) return;
                onDataChanged = value;
                OnPropertyChanged(nameof(OnDataChanged));
            }
        }

        void NotifyDataChanged()
        {   
            OnDataChanged?.Invoke();
        }

        public void Refresh()
        {
            // The caption and style change is queued on the main thread, so Refresh can be called
            // from any thread, but the new text appears only after the queued work runs.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (_assetIds != null)
                {
                    // For example, ["A","B"] gives "A | B", four IDs give "4 Assets Selected", and
                    // an empty list falls through to Watermark, the same as null.
                    if (_assetIds.Count >= 1 && _assetIds.Count <= 3)
                    {
                        CaptionLabel.Text = string.Join(" | ", _assetIds);
                    }
                    else if (_assetIds.Count > 3)
                    {
                        CaptionLabel.Text = $"{_assetIds.Count} Assets Selected";
                    }
                    else
                    {
                        CaptionLabel.Text = Watermark;
                    }
                }
                else
                {
                    CaptionLabel.Text = Watermark;
                }
                UpdateVisualState();
            });
        }

        void UpdateData(List<string> assetIds, bool notify)
        {
            _assetIds = assetIds;
            // The refresh is queued before OnDataChanged fires, so handlers should not rely on the
            // caption already showing the new list.
            Refresh();
            if (notify)
            {
                NotifyDataChanged();
            }
        }

        /// <summary>
        /// True only for null; an empty list counts as not empty here, even though its caption
        /// shows Watermark.
        /// </summary>
        public bool IsEmpty => _assetIds == null;
        #region Visual State
        public void UpdateVisualState()
        {
            if (_isReadOnly)
            {
                Style = DisabledStyle;
            }
            else
            {
                Style = NormalStyle;
            }
        }


        /// <summary>
        /// Assigning NormalStyle or DisabledStyle does not reapply Style; call UpdateVisualState or
        /// Refresh afterwards to see it.
        /// </summary>
        public Style NormalStyle
        {
            get { return normalStyle; }
            set
            {
                if (Equals(normalStyle, value)) return;
                normalStyle = value;
                OnPropertyChanged(nameof(NormalStyle));
            }
        }

        public Style DisabledStyle
        {
            get { return disabledStyle; }
            set
            {
                if (Equals(disabledStyle, value)) return;
                disabledStyle = value;
                OnPropertyChanged(nameof(DisabledStyle));
            }
        }

        Style normalStyle;
        Style disabledStyle;

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set
            {
                // Style is recomputed only when the flag actually changes; assigning the current
                // value again does nothing.
                if (_isReadOnly != value)
                {
                    _isReadOnly = value;
                    OnPropertyChanged(nameof(IsReadOnly));
                    UpdateVisualState();
                }
            }
        }
        #endregion

        #region FrameStype
        /// <summary>
        /// Values set through a binding bypass the FrameStyle setter, so OnFrameStyleChanged is
        /// what copies the new style onto FrameBox.
        /// </summary>
        public static readonly BindableProperty FrameStyleProperty = 
            BindableProperty.Create(
                nameof(FrameStyle), 
                typeof(Style), 
                typeof(MapBaseFrame),
                default(Style),
                BindingMode.TwoWay,
                propertyChanged: OnFrameStyleChanged
            );

        static void OnFrameStyleChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var o = bindable as MapBaseFrame;
            // The cast guard skips objects of any other type, so the callback never throws on
            // them.
            if (o != null)
            {
                o.FrameBox.Style = (Style)newvalue;
            }
        }

        public Style FrameStyle
        {
            get { return (Style)GetValue(FrameStyleProperty); }
            set
            {
                if (Equals(FrameStyle, value)) return;
                SetValue(FrameStyleProperty, value);
                OnPropertyChanged(nameof(FrameStyle));
            }
        }
        #endregion

        /// <summary>
        /// Pass notify as false to load data without invoking OnDataChanged, for example when
        /// restoring a saved selection.
        /// </summary>
        public void SetData(List<string> assetIds, bool notify)
        {
            UpdateData(assetIds, notify);
        }
    }
}

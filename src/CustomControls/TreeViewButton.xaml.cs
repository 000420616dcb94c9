/*
 * Shows a tree selection (a parent node and an optional child node) as a caption inside a tappable
 * frame, and reports taps and data changes through Action callbacks. SetData and Clear store the
 * value, rebuild the caption through Refresh and then, if asked, invoke OnDataChanged. Refresh
 * builds the caption from ShowIds and whether a child id exists, uses Watermark when no data is
 * held, and then reapplies the style. The setters for ShowIds, Watermark and the styles only raise
 * change notification, so the shown caption changes on the next Refresh. The button starts
 * read-only, so it ignores taps and uses DisabledStyle until IsReadOnly is set false.
 */
using System;
using DalvaNex.Client.Models;
using DalvaNex.Client.Interfaces;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls 
{
    public partial class TreeViewButton : ContentView, ITreeViewBase
    {
        /// <summary>
        /// Current selection. Null means empty; Refresh then shows Watermark and IsEmpty returns
        /// true.
        /// </summary>
        private TreeViewData _data;
        /// <summary>
        /// Bindable so the frame style can be set from XAML. OnFrameStyleChanged applies new values
        /// to the inner FrameBox, not to this view's own Style.
        /// </summary>
        public static readonly BindableProperty FrameStyleProperty =
            BindableProperty.Create("FrameStyle", typeof(Style), typeof(TreeViewButton), null, BindingMode.OneWay, propertyChanged: OnFrameStyleChanged);
        public Grid MainGrid
        {
            get
            {
                return InternalMainGrid;
            }
        }

        /// <summary>
        /// Starts true, so a new button ignores taps. Its Style is applied only once
        /// UpdateVisualState runs, either from Refresh or from an IsReadOnly change.
        /// </summary>
        private bool _isReadOnly = true;

        public TreeViewButton()
        {
            InitializeComponent();
            // Taps on the frame go through FrameBoxTapped, which checks the read-only flag before
            // running OnTap.
            FrameBox.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(FrameBoxTapped) });
        }

        private bool _showIds;
        public bool ShowIds
        {
            get => _showIds;
            set
            {
                if (_showIds == value)
                {
                    return;
                }
                _showIds = value;
                OnPropertyChanged();
            }
        }

        private string _watermark;
        public string Watermark
        {
            get => _watermark;
            set
            {
                if (String.Equals(_watermark, value, StringComparison.Ordinal))
                {
                    return;
                }
                _watermark = value;
                OnPropertyChanged();
            }
        }

        private Action _onTap;
        public Action OnTap
        {
            get => _onTap;
            set
            {
                if (Object.Equals(_onTap, value))
                {
                    return;
                }
                _onTap = value;
                OnPropertyChanged();
            }
        }

        private void FrameBoxTapped()
        {
            if (!_isReadOnly)
            {
                OnTap?.Invoke();
            }
        }

        private Action _onDataChanged;
        public Action OnDataChanged
        {
            get => _onDataChanged;
            set
            {
                if (Object.Equals(_onDataChanged, value))
                {
                    return;
                }
                _onDataChanged = value;
                OnPropertyChanged();
            }
        }

        private void NotifyDataChanged()
        {
            OnDataChanged?.Invoke();
        }

        /// <summary>
        /// Example: with ShowIds set, parent "P1"/"Pump" and child "C2"/"Valve" give "P1 - Pump |
        /// C2 - Valve"; without ShowIds they give "Pump | Valve". Only a null ChildId drops the
        /// child part, so an empty-string child id still produces the " | " form.
        /// </summary>
        public void Refresh()
        {
            if (_data != null)
            {
                if (ShowIds)
                {
                    if (_data.ChildId == null)
                    {
                        CaptionLabel.Text = $"{_data.ParentId} - {_data.ParentDescription}";
                    }
                    else
                    {
                        CaptionLabel.Text = $"{_data.ParentId} - {_data.ParentDescription} | {_data.ChildId} - {_data.ChildDescription}";
                    }
                }
                else
                {
                    if (_data.ChildId == null)
                    {
                        CaptionLabel.Text = _data.ParentDescription;
                    }
                    else
                    {
                        CaptionLabel.Text = $"{_data.ParentDescription} | {_data.ChildDescription}";
                    }
                }
            }
            else
            {
                CaptionLabel.Text = Watermark;
            }
            // Runs on every refresh, so the style matches IsReadOnly even when NormalStyle or
            // DisabledStyle were assigned after the flag last changed.
            UpdateVisualState();
        }

        /// <summary>
        /// The data is reset and redrawn before notifying, so a handler that calls GetData sees the
        /// empty state. Pass false to reset without firing OnDataChanged.
        /// </summary>
        public void Clear(bool notify)
        {
            _data = null;
            Refresh();
            if (notify)
            {
                NotifyDataChanged();
            }
        }

        /// <summary>
        /// Same order as Clear: store, redraw, then optionally notify, so listeners read the new
        /// data.
        /// </summary>
        private void UpdateData(TreeViewData data, bool notify)
        {
            _data = data;
            Refresh();
            if (notify)
            {
                NotifyDataChanged();
            }
        }

        public bool IsEmpty
        {
            get
            {
                return _data == null;
            }
        }

        private Style _normalStyle;
        public Style NormalStyle
        {
            get => _normalStyle;
            set
            {
                if (Object.Equals(_normalStyle, value))
                {
                    return;
                }
                _normalStyle = value;
                OnPropertyChanged();
            }
        }

        private Style _disabledStyle;
        public Style DisabledStyle
        {
            get => _disabledStyle;
            set
            {
                if (Object.Equals(_disabledStyle, value))
                {
                    return;
                }
                _disabledStyle = value;
                OnPropertyChanged();
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }
            set
            {
                if (_isReadOnly != value)
                {
                    _isReadOnly = value;
                    OnPropertyChanged();
                    // Reapplies the style at once, so the enabled/disabled look follows the flag
                    // without a Refresh.
                    UpdateVisualState();
                }
            }
        }

        public void UpdateVisualState()
        {
            // If the chosen style property was never set, Style becomes null.
            if (_isReadOnly)
            {
                Style = DisabledStyle;
            }
            else
            {
                Style = NormalStyle;
            }
        }

        static void OnFrameStyleChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is TreeViewButton button)
            {
                button.FrameBox.Style = (Style)newvalue;
            }
        }

        public Style FrameStyle
        {
            get
            {
                return (Style)GetValue(FrameStyleProperty);
            }
            set
            {
                // Returns early so an unchanged value raises no extra change notification.
                if (Object.Equals(FrameStyle, value))
                {
                    return;
                }
                SetValue(FrameStyleProperty, value);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the held instance itself. Edits a caller makes to it show only after SetData or
        /// Refresh.
        /// </summary>
        public TreeViewData GetData()
        {
            return _data;
        }

        public void SetData(TreeViewData data, bool notify)
        {
            UpdateData(data, notify);
        }
    }
}

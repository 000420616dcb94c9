/*
 * Hosts a signature as raw image bytes plus an associated text value and shows the bytes in
 * ImageBox. SetData and Clear both store the pair, rebuild the image source and restyle the
 * control, then optionally fire OnDataChanged. Taps on the frame or the drawing label hand control
 * to the OnStartDrawing callback, while the delete label clears only after a yes/no dialog. The
 * control starts read-only, which selects DisabledStyle and disables both labels until IsReadOnly
 * is set to false.
 */
using System;
using System.IO;
using DalvaNex.Client.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using FreshTinyIoC;
using SkiaSharp;
using Xamarin.Essentials;

namespace DalvaNex.Client.CustomControls
{
	public partial class SignatureBase : Grid, IDisposable
	{
        private readonly IDialogService _dialogService;
        private string _text;
        private byte[] _bytes;
		private Action _onStartDrawing;


		private Action _onDataChanged;


		private bool _isReadOnly = true;

		public SignatureBase()
		{
			// Must run before the gesture wiring below, since it creates FrameBox, DrawingLabel,
			// DeleteLabel and ImageBox.
			InitializeComponent();
            var container = FreshTinyIoCContainer.Current;
            _dialogService = container.Resolve<IDialogService>();

            FrameBox.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => FrameBoxTapped()) });
            DrawingLabel.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => DrawingLabelTapped()) });
            DeleteLabel.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => DeleteLabelTapped()) });
        }

        public void Dispose()
        {
        }

		/// <summary>
		/// Clears with notify only when DisplayAlert returns true; a "No" answer leaves the data
		/// untouched.
		/// </summary>
		private async void DeleteLabelTapped()
		{
			if (await _dialogService.DisplayAlert("DeleteSignatureAlertTitle", "DeleteSignatureAlertMessage", "Yes", "No"))
			{
				this.Clear(true);
			}
		}
        public Action OnStartDrawing
        {
			get => _onStartDrawing;
			set
			{
				if (Equals(_onStartDrawing, value))
				{
					return;
				}
				_onStartDrawing = value;
				OnPropertyChanged();
			}
        }

        private void DrawingLabelTapped()
        {
			OnStartDrawing?.Invoke();
        }

		/// <summary>
		/// Tapping the frame starts drawing only when editable, so a read-only signature can still
		/// be displayed without reacting to taps.
		/// </summary>
		private void FrameBoxTapped()
		{
			if (!_isReadOnly)
			{
				OnStartDrawing?.Invoke();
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
				OnPropertyChanged();
			}
		}


		private void NotifyDataChanged()
		{
			OnDataChanged?.Invoke();
		}

        /// <summary>
        /// Passing false lets a caller reset the control without triggering OnDataChanged
        /// listeners.
        /// </summary>
        public void Clear(bool notify)
        {
            _text = null;
            _bytes = null;
            UpdateImageSource();
            if (notify)
            {
                NotifyDataChanged();
            }
        }


        private void UpdateData(string text, byte[] bytes, bool notify)
        {
            _text = text;
            _bytes = bytes;
            UpdateImageSource();
            if (notify)
            {
                NotifyDataChanged();
            }
        }

		/// <summary>
		/// Depends only on the bytes, so SetData with text but null bytes still counts as empty.
		/// </summary>
		public bool IsEmpty => _bytes == null;


		/// <summary>
		/// The stream factory reads _bytes when the image is loaded rather than capturing the array
		/// now, and returns null to show nothing when there is no data; a fresh MemoryStream is
		/// made on each call.
		/// </summary>
		private void UpdateImageSource()
		{
			ImageBox.Source = ImageSource.FromStream(() =>
			{
				if (_bytes == null)
				{
					return null;
				}
				return new MemoryStream(_bytes);
			});
			UpdateVisualState();
		}


        /// <summary>
        /// Changing NormalStyle or DisabledStyle does not restyle the control by itself; the new
        /// style applies on the next call here, from an IsReadOnly change or a data update.
        /// </summary>
        public void UpdateVisualState()
        {
            if (_isReadOnly)
			{
				Style = DisabledStyle;
				DrawingLabel.IsEnabled = false;
				DeleteLabel.IsEnabled = false;
			}
			else
			{
				Style = NormalStyle;
				DrawingLabel.IsEnabled = true;
				DeleteLabel.IsEnabled = true;
			}
			// The delete label is shown only when bytes exist, independent of read-only state.
			DeleteLabel.IsVisible = _bytes != null;
		}

        /// <summary>
        /// The change callback copies the style straight onto FrameBox, so bindings and direct sets
        /// both reach the inner frame.
        /// </summary>
        public static readonly BindableProperty FrameStyleProperty = BindableProperty.Create("FrameStyle", typeof(Style), typeof(SignatureBase), null, propertyChanged: OnFrameStyleChanged);

         private static void OnFrameStyleChanged(BindableObject bindable, object oldvalue, object newvalue)
		 {
             if (bindable is SignatureBase signatureBase)
             {
                 signatureBase.FrameBox.Style = (Style)newvalue;
             }
         }

         public Style FrameStyle
         {
             get { return (Style)GetValue(FrameStyleProperty); }
             set
             {
                 if (Equals(FrameStyle, value))
                 {
                     return;
                 }

                 SetValue(FrameStyleProperty, value);
                 OnPropertyChanged();
             }
         }

         private Style _normalStyle;
		 public Style NormalStyle
		 {
			 get => _normalStyle;
			 set
			 {
				 if (Equals(_normalStyle, value))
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
				 if (Equals(_disabledStyle, value))
				 {
					 return;
				 }
				 _disabledStyle = value;
				 OnPropertyChanged();
			 }
		 }


		 /// <summary>
		 /// Restyles immediately on an actual change; setting the same value does nothing.
		 /// </summary>
		 public bool IsReadOnly
		 {
			 get => _isReadOnly;
			 set
			 {
				 if (_isReadOnly != value)
				 {
					 _isReadOnly = value;
					 OnPropertyChanged();
					 UpdateVisualState();
				 }
			 }

		 }


        public static readonly BindableProperty AccentStyleProperty = BindableProperty.Create("AccentStyle",
            typeof(Style), typeof(SignatureBase), null, propertyChanged: OnAccentStyleChanged);

        /// <summary>
        /// One style is shared by both action labels.
        /// </summary>
        private static void OnAccentStyleChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is SignatureBase signatureBase)
            {
                var style = (Style)newvalue;
                signatureBase.DrawingLabel.Style = style;
                signatureBase.DeleteLabel.Style = style;
            }
        }

        public Style AccentStyle
        {
            get { return (Style)GetValue(AccentStyleProperty); }
            set
            {
                if (Equals(AccentStyle, value))
                {
                    return;
                }

                SetValue(AccentStyleProperty, value);
                OnPropertyChanged();
            }
        }


        public string GetText()
        {
            return _text;
        }

        public byte[] GetBytes()
        {
            return _bytes;
        }

        /// <summary>
        /// Both values are replaced together; passing notify false stores data without invoking
        /// OnDataChanged.
        /// </summary>
        public void SetData(string text, byte[] bytes, bool notify)
        {
            UpdateData(text, bytes, notify);
        }
    }

}

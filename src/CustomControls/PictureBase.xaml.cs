/*
 * Holds one picture as a full-size byte array plus a thumbnail, and shows the thumbnail in a
 * Xamarin.Forms grid with labels for camera, gallery, drawing and delete. A camera or gallery tap
 * goes through CrossMedia, turns the picked stream into bytes and passes them to UpdateData, which
 * is also reached from SetData. UpdateData resizes on iOS, stores the bytes, derives the thumbnail
 * from ThumbImageParams, refreshes the image and label states, and can raise OnDataChanged. Done
 * later shrinks the full-size data with DataImageParams. The read-only flag, AllowDrawing and
 * whether data exists decide which labels are enabled and visible.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DalvaNex.Client.Helpers;
using FreshTinyIoC;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    using Interfaces;

    public partial class PictureBase : Grid, IDisposable
    {
        /// <summary>
        /// Resize settings handed to the image service: target width and height, a scale factor and
        /// an encoding quality.
        /// </summary>
        public class ImageParams
        {
            public ImageParams(uint? width = null, uint? height = null, float scale = 1.0f, float quality = 1.0f)
            {
                Width = width;
                Height = height;
                Scale = scale;
                Quality = quality;
            }

            public float Quality { get; set; }

            public uint? Width { get; set; }
            public uint? Height { get; set; }

            public float Scale { get; set; }

            /// <summary>
            /// Exact comparison against the constructor defaults, so callers can skip resizing; new
            /// ImageParams() is identity, while new ImageParams(width: 200) or scale 0.5f is not
            /// and triggers a resize.
            /// </summary>
            public bool IsIdentity => Width == null && Height == null && Scale == 1.0f && Quality == 1.0f;
        }

        private readonly IDialogService _dialogService;
        private readonly IImageTransformationService _imageService;

        /// <summary>
        /// Starts true, so every action label is disabled until a consumer sets IsReadOnly to
        /// false.
        /// </summary>
        private bool _isReadOnly = true;

        /// <summary>
        /// Null means no picture; IsEmpty and the visibility of the drawing and delete labels
        /// depend on it.
        /// </summary>
        private byte[] _data;
        /// <summary>
        /// Bytes shown in ImageBox; may be the very same array as _data when no thumbnail resize
        /// applies.
        /// </summary>
        private byte[] _thumb;

        private Action _sOnStartDrawing;
        private Action _onFullScreenImage;
        private Action _onDataChanged;
        /// <summary>
        /// Passed as PhotoSize to both the camera and the gallery options.
        /// </summary>
        private PhotoSize _photoSize = PhotoSize.Medium;
        private ImageParams _dataImageParams;
        private ImageParams _thumbImageParams;
        private Style _normalStyle;
        private Style _disabledStyle;
        private bool _allowDrawing;
        private bool _canSavePhotosToGallery;

        /// <summary>
        /// Its change callback copies the style onto FrameBox.
        /// </summary>
        public static readonly BindableProperty FrameStyleProperty = BindableProperty.Create(
            "FrameStyle",
            typeof(Style),
            typeof(PictureBase),
            null,
            BindingMode.TwoWay,
            null,
            OnFrameStyleChanged);

        /// <summary>
        /// Its change callback copies one style onto all four action labels.
        /// </summary>
        public static readonly BindableProperty AccentStyleProperty = BindableProperty.Create(
            "AccentStyle",
            typeof(Style),
            typeof(PictureBase),
            null,
            BindingMode.TwoWay,
            null,
            OnAccentStyleChanged);

        public PictureBase()
        {
            // Must run before the recognizers below are added, because PhotoLabel, FrameBox and
            // the other elements come from the XAML.
            InitializeComponent();

            // Both services are pulled from the current FreshTinyIoC container rather than
            // injected, so they must be registered before this control is created.
            var locator = FreshTinyIoCContainer.Current;
            _dialogService = locator.Resolve<IDialogService>();
            _imageService = locator.Resolve<IImageTransformationService>();

            PhotoLabel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(PhotoLabelTapped)
            });

            GalleryLabel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(GalleryLabelTapped)
            });

            DeleteLabel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(DeleteLabelTapped)
            });

            DrawingLabel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(DrawingLabelTapped)
            });

            FrameBox.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(ImageTapped)
            });

        }

        public void Dispose()
        {
        }

        private async void PhotoLabelTapped()
        {
            // Initialize has to finish before the availability flags below are read.
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await _dialogService.DisplayAlert("NoCameraAlertTitle", "NoCameraAlertMessage", "OK");
                return;
            }

            var options = new StoreCameraMediaOptions
            {
                DefaultCamera = CameraDevice.Rear,
                PhotoSize = PhotoSize,
                CompressionQuality = 92,
                AllowCropping = false,
                SaveToAlbum = CanSavePhotosToGallery
            };

            MediaFile mediaFile = await CrossMedia.Current.TakePhotoAsync(options);
            // A null result means no photo was returned, so existing data is kept unchanged.
            if (mediaFile == null) return;

            UpdateData(mediaFile.GetStreamWithImageRotatedForExternalStorage(), true);
        }

        /// <summary>
        /// Unlike the camera path, no availability check is made before picking.
        /// </summary>
        private async void GalleryLabelTapped()
        {
            var options = new PickMediaOptions
            {
                PhotoSize = PhotoSize,
                CompressionQuality = 92,
                SaveMetaData = false
            };
            MediaFile mediaFile = await CrossMedia.Current.PickPhotoAsync(options);
            if (mediaFile == null) return;

            UpdateData(mediaFile.GetStream(), true);
        }

        /// <summary>
        /// Converts the picked stream with the AsBytes helper and continues in the byte-array
        /// overload.
        /// </summary>
        private void UpdateData(Stream stream, bool notify)
        {
            var array = stream.AsBytes();
            UpdateData(array, notify);
        }

        /// <summary>
        /// Being async void, callers return before any resize finishes; both fields are cleared
        /// first, so IsEmpty reads true while the resize is awaited. Passing null ends up the same
        /// as Clear.
        /// </summary>
        private async void UpdateData(byte[] data, bool notify)
        {
            _data = null;
            _thumb = null;
            if (data != null)
            {
                // iOS ignores the requested image size, so the image is resized here
                if (Device.RuntimePlatform == Device.iOS)
                {
                    data = await _imageService.ResizeImage(data);
                }

                _data = data;
                // With no thumbnail settings, or identity ones, no second resize is done and the
                // thumbnail shares the data array.
                if (ThumbImageParams == null || ThumbImageParams.IsIdentity)
                {
                    _thumb = data;
                }
                else
                {
                    // A failed thumbnail resize is swallowed and leaves _thumb null, so the full
                    // data is kept but ImageBox shows nothing.
                    try
                    {
                        _thumb = await _imageService.ResizeImage(data, ThumbImageParams.Width, ThumbImageParams.Height, ThumbImageParams.Scale,
                            ThumbImageParams.Quality);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Runs after the awaits so the image and label states reflect the new bytes.
            UpdateImageSource();
            if (notify)
            {
                NotifyDataChanged();
            }
        }

        private async void DeleteLabelTapped()
        {
            // Only a confirmed answer clears the picture, and the clear always notifies.
            var accept = await _dialogService.DisplayAlert("DeletePictureAlertTitle", "DeletePictureAlertMessage", "Yes", "No");
            if (accept)
            {
                Clear(true);
            }
        }

        #region Actions

        /// <summary>
        /// Callback run when DrawingLabel is tapped; the setter raises a change only for a
        /// different delegate.
        /// </summary>
        public Action OnStartDrawing
        {
            get => _sOnStartDrawing;
            set
            {
                if (Equals(_sOnStartDrawing, value)) return;
                _sOnStartDrawing = value;
                OnPropertyChanged(nameof(OnStartDrawing));
            }
        }

        public Action OnFullScreenImage
        {
            get => _onFullScreenImage;
            set
            {
                if (Equals(_onFullScreenImage, value)) return;
                _onFullScreenImage = value;
                OnPropertyChanged(nameof(OnFullScreenImage));
            }
        }

        /// <summary>
        /// FrameBox taps invoke the callback whether or not a picture is present.
        /// </summary>
        private void ImageTapped()
        {
            OnFullScreenImage?.Invoke();
        }

        private void DrawingLabelTapped()
        {
            OnStartDrawing?.Invoke();
        }

        public Action OnDataChanged
        {
            get => _onDataChanged;
            set
            {
                if (Equals(_onDataChanged, value)) return;
                _onDataChanged = value;
                OnPropertyChanged(nameof(OnDataChanged));
            }
        }

        private void NotifyDataChanged()
        {
            OnDataChanged?.Invoke();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Synchronous, unlike SetData: both arrays are null and the labels updated before it
        /// returns.
        /// </summary>
        public void Clear(bool notify)
        {
            _data = null;
            _thumb = null;
            UpdateImageSource();
            if (notify)
            {
                NotifyDataChanged();
            }
        }

        /// <summary>
        /// Final resize of the full data with DataImageParams; it is awaited, so the notification
        /// comes after the new bytes are stored. The thumbnail is not regenerated.
        /// </summary>
        public async Task Done(bool notify)
        {
            if (_data != null && DataImageParams != null && !DataImageParams.IsIdentity)
            {
                _data = await _imageService.ResizeImage(_data, DataImageParams.Width, DataImageParams.Height, DataImageParams.Scale,
                    DataImageParams.Quality);
            }

            if (notify)
            {
                NotifyDataChanged();
            }
        }

        public bool IsEmpty => _data == null;

        #endregion

        #region Visual State

        /// <summary>
        /// Read only by Done, so changing it affects nothing until Done runs.
        /// </summary>
        public ImageParams DataImageParams
        {
            get => _dataImageParams;
            set
            {
                if (Equals(_dataImageParams, value)) return;
                _dataImageParams = value;
                OnPropertyChanged(nameof(DataImageParams));
            }
        }

        /// <summary>
        /// Read only when UpdateData runs; changing it does not rebuild the current thumbnail.
        /// </summary>
        public ImageParams ThumbImageParams
        {
            get => _thumbImageParams;
            set
            {
                if (Equals(_thumbImageParams, value)) return;
                _thumbImageParams = value;
                OnPropertyChanged(nameof(ThumbImageParams));
            }
        }

        private void UpdateImageSource()
        {
            // The factory runs when the image loads and reads _thumb at that moment, wrapping it
            // in a new MemoryStream each time, or returning null when there is no thumbnail.
            ImageBox.Source = ImageSource.FromStream(() =>
            {
                if (_thumb == null) return null;
                var stream = new MemoryStream(_thumb);
                return stream;
            });
            UpdateVisualState();
        }

        /// <summary>
        /// Public because NormalStyle and DisabledStyle setters do not reapply themselves. Example:
        /// with AllowDrawing true and no data, DrawingLabel stays hidden; once data arrives it
        /// becomes visible.
        /// </summary>
        public void UpdateVisualState()
        {
            if (_isReadOnly)
            {
                Style = DisabledStyle;
                PhotoLabel.IsEnabled = false;
                GalleryLabel.IsEnabled = false;
                DrawingLabel.IsEnabled = false;
                DeleteLabel.IsEnabled = false;
            }
            else
            {
                Style = NormalStyle;
                PhotoLabel.IsEnabled = true;
                GalleryLabel.IsEnabled = true;
                DrawingLabel.IsEnabled = true;
                DeleteLabel.IsEnabled = true;
            }
            DrawingLabel.IsVisible = _allowDrawing && _data != null;
            DeleteLabel.IsVisible = _data != null;
        }

        #endregion

        /// <summary>
        /// The new value is cast directly to Style and applied to FrameBox.
        /// </summary>
        private static void OnFrameStyleChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is PictureBase img)
            {
                img.FrameBox.Style = (Style)newvalue;
            }
        }

        public Style FrameStyle
        {
            get => (Style)GetValue(FrameStyleProperty);
            set
            {
                // SetValue fires OnFrameStyleChanged, which applies the style; the equality check
                // skips redundant sets.
                if (Equals(FrameStyle, value)) return;
                SetValue(FrameStyleProperty, value);
                OnPropertyChanged();
            }
        }

        private static void OnAccentStyleChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is PictureBase img)
            {
                // One style is shared by all four action labels.
                var style = (Style)newvalue;
                img.PhotoLabel.Style = style;
                img.GalleryLabel.Style = style;
                img.DrawingLabel.Style = style;
                img.DeleteLabel.Style = style;
            }
        }

        public Style AccentStyle
        {
            get => (Style)GetValue(AccentStyleProperty);
            set
            {
                if (Equals(AccentStyle, value)) return;
                SetValue(AccentStyleProperty, value);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Write-only; an empty value, or one matching none of the four names, leaves the current
        /// PhotoSize unchanged.
        /// </summary>
        public string PhotoSizeSetting
        {
            set
            {
                if (value.NotEmpty())
                {
                    if (value.SameAs("FULL"))
                        PhotoSize = PhotoSize.Full;
                    else if (value.SameAs("LARGE"))
                        PhotoSize = PhotoSize.Large;
                    else if (value.SameAs("MEDIUM"))
                        PhotoSize = PhotoSize.Medium;
                    else if (value.SameAs("SMALL"))
                        PhotoSize = PhotoSize.Small;
                }
            }
        }

        /// <summary>
        /// Private, so it can only be changed through PhotoSizeSetting.
        /// </summary>
        private PhotoSize PhotoSize
        {
            get => _photoSize;
            set
            {
                if (_photoSize == value) return;
                _photoSize = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Reapplies the visual state right away, since DrawingLabel visibility depends on it.
        /// </summary>
        public bool AllowDrawing
        {
            get => _allowDrawing;
            set
            {
                if (_allowDrawing == value) return;
                _allowDrawing = value;
                OnPropertyChanged();
                UpdateVisualState();
            }
        }

        /// <summary>
        /// Only affects later camera captures, through SaveToAlbum.
        /// </summary>
        public bool CanSavePhotosToGallery
        {
            get => _canSavePhotosToGallery;
            set
            {
                if (_canSavePhotosToGallery == value) return;
                _canSavePhotosToGallery = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Reapplies the visual state right away, enabling or disabling all four labels.
        /// </summary>
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                if (_isReadOnly == value) return;
                _isReadOnly = value;
                OnPropertyChanged();
                UpdateVisualState();
            }
        }

        /// <summary>
        /// Applied to the grid only when UpdateVisualState runs while not read-only.
        /// </summary>
        public Style NormalStyle
        {
            get => _normalStyle;
            set
            {
                if (Equals(_normalStyle, value)) return;
                _normalStyle = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Applied to the grid only when UpdateVisualState runs while read-only.
        /// </summary>
        public Style DisabledStyle
        {
            get => _disabledStyle;
            set
            {
                if (Equals(_disabledStyle, value)) return;
                _disabledStyle = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the internal array itself, so writing to it changes the stored picture and, when
        /// shared, the thumbnail too.
        /// </summary>
        public byte[] GetData()
        {
            return _data;
        }

        /// <summary>
        /// Returns before any iOS or thumbnail resize completes, because UpdateData is async void.
        /// </summary>
        public void SetData(byte[] data, bool notify)
        {
            UpdateData(data, notify);
        }

        /// <summary>
        /// Null when empty or when the thumbnail resize failed.
        /// </summary>
        public byte[] GetThumb()
        {
            return _thumb;
        }
    }
}

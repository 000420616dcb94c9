/*
 * A form field control that keeps a picture as binary field data by wrapping a PictureBase, which
 * the constructor creates, styles and adds as the control's body. Initialize wires the picture's
 * change, drawing and full-screen callbacks back into this control and applies settings. User
 * edits flow from the picture through OnDataChanged into Bytes and ControlValueChanged, while
 * loaded values flow the other way through UpdateFieldValue. Drawing and preview pages are pushed
 * through PageModelCoreMethods, and a drawing result returns through OnResult to the picture.
 */
using System;
using System.Threading.Tasks;
using FreshTinyIoC;
using Xamarin.Forms;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.CustomControls
{
    public class PictureControl : BaseControl
    {
        #region Fields

        private ISettingsService _settingsService;
        private PictureBase _baseControl;
        /// <summary>
        /// Set when the picture reports an edit and cleared when a value is loaded, so Validate
        /// only finalises the picture after a user change.
        /// </summary>
        private bool _isDirty = false;
        /// <summary>
        /// Null until DisableRedLine is first read, after which the parsed value is cached.
        /// </summary>
        private bool? _disableRedLine = null;

        #endregion

        #region Properties

        public PictureBase BaseControl
        {
            get => _baseControl;

            set
            {
                // The same instance raises no property change.
                if (object.Equals(_baseControl, value))
                    return;

                _baseControl = value;
                OnPropertyChanged(nameof(BaseControl));
            }
        }

        #endregion

        public PictureControl()
        {
            var container = FreshTinyIoCContainer.Current;

            _settingsService = container.Resolve<ISettingsService>();

            AddBaseControl();
        }

        #region Private Methods

        private void AddBaseControl()
        {
            PictureBase picture = new PictureBase();
            picture.DataImageParams = new PictureBase.ImageParams(null, null, 1f, 1f);
            picture.ThumbImageParams = new PictureBase.ImageParams(350, null, 1f, 0.75f);
            picture.NormalStyle = (Style)Application.Current.Resources["PictureBox"];
            picture.DisabledStyle = (Style)Application.Current.Resources["PictureBoxDisabled"];
            BaseControl = picture;
            AddBodyControl(BaseControl, false);
        }

        #endregion

        #region Overriden Methods

        public override async Task Initialize()
        {
            IsBinaryData = true;

            UseDisabledLabelForReadOnlyState = false;

            BaseControl.OnDataChanged = OnDataChanged;
            BaseControl.OnStartDrawing = ShowDrawOverPicturePage;
            BaseControl.OnFullScreenImage = ShowDocumentPreviewPage;
            // DisableRedLine reads PageFieldInfo, so that must be set before Initialize runs, and
            // the value read here stays cached.
            BaseControl.AllowDrawing = !DisableRedLine;

            string photoSize = await FieldHelper.GetSystemSetting("PhotoSize");
            BaseControl.PhotoSizeSetting = photoSize;
            BaseControl.CanSavePhotosToGallery = _settingsService.CanSavePhotosToGallery;

            await base.Initialize();
        }

        private void UpdateData()
        {
            // An empty picture stores null in Bytes rather than an empty array.
            Bytes = BaseControl.IsEmpty ? null : BaseControl.GetData();
        }

        /// <summary>
        /// Being async void, any exception from ControlValueChanged is not seen by the picture that
        /// raised the change.
        /// </summary>
        private async void OnDataChanged()
        {
            UpdateData();

            _isDirty = true;
            // False marks this as a user edit rather than a load.
            await ControlValueChanged(false);
        }

        public override void UpdateReadOnlyIndicator()
        {
            base.UpdateReadOnlyIndicator();
            BaseControl.IsReadOnly = IsReadOnly;
        }

        public override void Clear()
        {
            base.Clear();
            BaseControl.Clear(true);
        }

        public override async Task<bool> Validate(bool validateHiddenFields)
        {
            // Done runs only after an edit since the last loaded value.
            if (_isDirty)
                await BaseControl.Done(true);

            return await base.Validate(validateHiddenFields);
        }

        public override async Task UpdateFieldValue(string text, byte[] bytes, bool isLoading)
        {
            await base.UpdateFieldValue(text, bytes, isLoading);

            // The picture receives the loaded bytes after the base has stored them, and the dirty
            // flag is cleared so validation does not run Done on data that was just loaded.
            BaseControl.SetData(bytes, false);
            _isDirty = false;
            await ControlValueChanged(isLoading);
        }

        public bool DisableRedLine
        {
            get
            {
                if (_disableRedLine == null)
                {
                    // "F" is the value used when the page field does not set this parameter.
                    string disableString = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.DisableRedLine, "F");
                    _disableRedLine = disableString.ToBool();
                }

                return _disableRedLine.Value;
            }
        }

        #endregion

        #region Events

        private async void ShowDrawOverPicturePage()
        {
            // Without navigation methods the drawing request is ignored.
            if (PageModelCoreMethods != null)
            {
                DrawOverPictureInitData initData = new DrawOverPictureInitData()
                {
                    PageTitle = "DrawOverPicture",
                    ImageData = BaseControl.GetData(),
                    StrokeWidth = (double)Application.Current.Resources["DrawOverPicturePenWidth"],
                    OnResult = OnResult
                };
                await PageModelCoreMethods.PushPageModel<DrawOverPicturePageModel>(initData, true, true);
            }
        }

        private async void ShowDocumentPreviewPage()
        {
            if (PageModelCoreMethods != null)
            {
                byte[] data = BaseControl.GetData();
                // Null or zero-length data opens no preview.
                if (data != null && data.Length > 0)
                {
                    AttachmentData attachmentData = new AttachmentData();
                    attachmentData.FileData = BaseControl.GetData();
                    DocumentPreviewInitData initData = new DocumentPreviewInitData()
                    {
                        PageTitle = FieldLabel,
                        DocumentData = attachmentData.FileData,
                    };
                    await PageModelCoreMethods.PushPageModel<ImagePanZoomPageModel>(initData, true, true);
                }
            }
        }

        private void OnResult(byte[] data)
        {
            // A null result leaves the current picture untouched.
            if (data != null)
            {
                BaseControl.SetData(data, true);
            }
        }

        #endregion

        #region Public Methods
        public override string GetControlValue()
        {
            // Only emptiness is reported, so any picture, whatever its bytes, yields "1".
            return BaseControl.IsEmpty ? string.Empty : "1";
        }

        #endregion
    }
}

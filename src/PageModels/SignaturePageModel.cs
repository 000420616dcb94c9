/*
 * Backs the popup page that captures a signature on a stroke pad. Init takes a SignatureInitData
 * that supplies the translated title, the stroke width and colour, and any earlier stroke data.
 * When the view attaches an IStrokePadHandler, the earlier data is loaded into it. On save, the
 * handler's JSON strokes and image data go to the init data's OnResult callback before the base
 * save runs.
 */
using System;
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public partial class SignaturePageModel : BasePopupPageModel
    {
        private SignatureInitData _initData;

        /// <summary>
        /// Public field that backs StrokePadHandler; assigning it directly skips the change
        /// notification and the stroke data load done by the property setter.
        /// </summary>
        public IStrokePadHandler _strokePadHandler;

        private double _strokeWidth;
        private Color _strokeColor;


        public SignaturePageModel(ILogService logService,
            IMessagingService messagingService, ITranslator translator)
            : base("SignaturePageModel", logService, messagingService, translator)
        {
        }

        public override void Init(object initData)
        {
            base.Init(initData);

            // Any other init object leaves the title, the stroke settings and _initData unset.
            if (initData is SignatureInitData signatureInitData)
            {
                PageTitle = Translator.Translate(signatureInitData.PageTitle);
                StrokeWidth = signatureInitData.StrokeWidth;
                StrokeColor = signatureInitData.StrokeColor;

                _initData = signatureInitData;
            }
        }

        public IStrokePadHandler StrokePadHandler
        {
            get => _strokePadHandler;
            set
            {
                // Re-assigning the same handler does nothing, so the stroke data is not loaded
                // twice.
                if (!ReferenceEquals(_strokePadHandler, value))
                {
                    _strokePadHandler = value;
                    RaisePropertyChanged(nameof(StrokePadHandler));
                    if (_strokePadHandler != null)
                    {
                        // Requires Init to have received a SignatureInitData first, since
                        // _initData is dereferenced here.
                        _strokePadHandler.SetJsonData(_initData.StrokeData);
                    }
                }
            }
        }

        public double StrokeWidth
        {
            get => _strokeWidth;
            set
            {
                if (_strokeWidth == value)
                {
                    return;
                }

                _strokeWidth = value;
                RaisePropertyChanged(nameof(StrokeWidth));
            }
        }

        public Color StrokeColor
        {
            get => _strokeColor;
            set
            {
                if (_strokeColor == value)
                {
                    return;
                }

                _strokeColor = value;
                RaisePropertyChanged(nameof(StrokeColor));
            }
        }

        protected override async Task SaveAction(object returnObject = null)
        {
            // With no handler, json is null, and GetImageData is not awaited because there is
            // no task to await.
            var json = _strokePadHandler?.GetJsonData();
            var imageData = _strokePadHandler != null ? await _strokePadHandler.GetImageData() : default;

            // Note: It may be appropriate to be in control of raising the SignatureResult from the caller here instead of
            // relying on the client callback as it has the potential to be null (e.g. start page)
            _initData.OnResult(json, imageData);
            // Runs only after OnResult has returned, so the base save sees the result already
            // delivered.
            await base.SaveAction(returnObject);
        }
    }
}

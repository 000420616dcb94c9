/*
 * Shows a document's bytes as an image in a popup. Init accepts DocumentPreviewInitData and builds
 * a stream-based image source from its DocumentData; any other init data leaves Source null.
 * Cancelling goes through the base save path.
 */
using System.IO;
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class ImagePanZoomPageModel : BasePopupPageModel
    {
        /// <summary>
        /// Set once in Init and read later by the image stream factory.
        /// </summary>
        private DocumentPreviewInitData _initData;

        private bool isLoading;

        public bool IsLoading
        {
            get => isLoading;
            set
            {
                if (isLoading == value)
                    return;

                isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
            }
        }

        private ImageSource source;
        public ImageSource Source
        {
            get => source;
            set
            {
                if (Equals(source, value))
                    return;

                source = value;
                RaisePropertyChanged(nameof(Source));
            }
        }


        public ImagePanZoomPageModel(ILogService logService, IMessagingService messagingService, ITranslator translator) : base(nameof(ImagePanZoomPageModel), logService, messagingService, translator)
        {
        }


        public override void Init(object initData)
        {
            base.Init(initData);
            if (initData is DocumentPreviewInitData data)
            {
                _initData = data;
                PrepareImage();
            }
        }

        private void PrepareImage()
        {
            IsLoading = true;
            // The factory runs when the image is loaded, not here, so IsLoading is true only
            // around this assignment. Each call wraps the same byte array in a new MemoryStream,
            // and null data yields no stream.
            Source = ImageSource.FromStream(() =>
            {
                if (_initData.DocumentData == null)
                    return null;

                var stream = new MemoryStream(_initData.DocumentData);
                return stream;
            });


            IsLoading = false;
        }

        protected override async Task CancelAction(object returnObject = null)
        {
            await base.SaveAction(returnObject);
        }
    }
}

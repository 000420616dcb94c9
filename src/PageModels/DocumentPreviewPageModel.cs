/*
 * Shows a preview of a document passed in at Init and releases it when the popup closes. Init sets
 * the title, adding the document name when there is one, and starts PrepareDocument without
 * awaiting it. PrepareDocument works out the document type, asks the document service to build the
 * preview, and raises IsLoading while it runs. CancelAction asks the service to clean up the
 * preview for that type before the base class closes the popup.
 */
using System;
using System.Threading.Tasks;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.PageModels
{
    public class DocumentPreviewPageModel : BasePopupPageModel
    {
        private DocumentPreviewInitData _initData;
        private readonly IDocumentService _documentService;

        public DocumentPreviewPageModel(ILogService logService, IMessagingService messagingService,
            ITranslator translator, IDocumentService documentService) : 
            base("DocumentPreviewPageModel", logService, messagingService, translator)
        {
            _documentService = documentService;
        }

        public override void Init(object initData)
        {
            base.Init(initData);

            if (initData is DocumentPreviewInitData data)
            {
                PageTitle = data.PageTitle;

                if (data.DocumentName.NotEmpty())
                {
                    PageTitle = $"{PageTitle} | {data.DocumentName}";
                }

                _initData = data;
                // Not awaited, so Init returns while the preview is still being built, and
                // IsLoading reports progress to the page.
                PrepareDocument();
            }
        }

        private DocumentData _document;
        public DocumentData Document
        {
            get => _document;
            set
            {
                if (Equals(_document, value)) return;
                _document = value;
                RaisePropertyChanged(nameof(Document));
            }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
            }
        }

        private async void PrepareDocument()
        {
            // The type comes from the file name when one is given. Otherwise it is read from the
            // header of the document's own data.
            var type = _initData.DocumentName.NotEmpty() ? 
                DocumentHelper.GetType(_initData.DocumentName) : 
                DocumentHelper.GetTypeFromHeader(_initData.DocumentData);

            IsLoading = true;
            try
            {
                // The service is initialised before every preview, and PreparePreview runs only
                // after that has finished.
                await _documentService.Init();
                Document = await _documentService.PreparePreview(_initData.DocumentData, type);
            }
            catch (Exception)
            {
                // Any failure, from Init or from PreparePreview, leaves no document instead of
                // raising an error. The finally block still clears IsLoading.
                Document = null;
            }
            finally
            {
                IsLoading = false;
            }
        }

        protected override async Task CancelAction(object returnObject = null)
        {
            // Cleanup runs only if a preview was produced. It uses the type of the prepared
            // preview, which can differ from the type detected in PrepareDocument.
            if (Document != null)
            {
                await _documentService.CleanupPreview(Document.Type);
            }

            await base.CancelAction(returnObject);
        }
    }
}

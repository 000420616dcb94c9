/*
 * Forwards document preview work to the platform IDocumentService that DependencyService resolves,
 * with each method awaiting the same call on that instance.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.Services
{
    public class DocumentService : IDocumentService
    {
        IDocumentService _nativeService;

        public DocumentService()
        {
            // This is resolved once, so the platform implementation must be registered before this
            // service is constructed.
            _nativeService = DependencyService.Get<IDocumentService>();
        }

        public async Task Init()
        {
            await _nativeService.Init();
        }

        public async Task<DocumentData> PreparePreview(byte[] data, DocumentType type)
        {
            return await _nativeService.PreparePreview(data, type);
        }

        public async Task CleanupPreview(DocumentType type)
        {
            await _nativeService.CleanupPreview(type);
        }
    }
}

/*
 * Initialises document handling, prepares a preview from raw bytes for a DocumentType, and cleans
 * up the preview per type.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    public interface IDocumentService
    { 
        Task Init();
        Task<DocumentData> PreparePreview(byte[] data, DocumentType type);
        Task CleanupPreview(DocumentType type);
    }
}

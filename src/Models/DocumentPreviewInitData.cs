/*
 * Bundles a page title, a document name and the document's bytes for a preview page.
 */
namespace DalvaNex.Client.Models
{
    public class DocumentPreviewInitData
    {
        public string PageTitle { get; set; }
        public string DocumentName { get; set; }
        public byte[] DocumentData { get; set; }
    }
}

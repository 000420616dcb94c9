/*
 * Maps between file names, DocumentType values and extensions, and guesses a type from the leading
 * bytes of file data. GetType relies on GetExtension, so the extension parsing rules decide which
 * names are recognised.
 */
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Helpers
{
    public class DocumentHelper
    {
        public static string GetExtension(string docName)
        {
            if (string.IsNullOrEmpty(docName))
            {
                return null;
            }

            int docNameLen = docName.Length;
            // The last dot wins, so "Report.Final.JPEG" yields "jpeg"; a name ending in a dot
            // yields an empty extension, which GetType maps to Unknown.
            int i = docName.LastIndexOf('.');

            // LastIndexOf returns -1 when there is no dot, which gives null.
            if ((i >= 0) && (i < docNameLen))
            {
                return docName.Substring(i + 1).ToLower();
            }
            else
            {
                return null;
            }
        }

        public static string GetExtension(DocumentType type)
        {
            switch (type)
            {
                case DocumentType.TXT:
                    return "txt";
                case DocumentType.PNG:
                    return "png";
                case DocumentType.JPG:
                    return "jpg";
                case DocumentType.PDF:
                    return "pdf";
                // Values not listed here, such as Unknown, return null.
                default:
                    return null;
            }
        }

        public static DocumentType GetType(string docName)
        {
            var extension = GetExtension(docName);
            if (extension == null)
            {
                return DocumentType.Unknown;
            }

            switch (extension)
            {
                case "txt":
                    return DocumentType.TXT;
                case "png":
                    return DocumentType.PNG;
                case "jpg":
                // Both spellings map to JPG, and matching is exact on the lowercased extension.
                case "jpeg":
                    return DocumentType.JPG;
                case "pdf":
                    return DocumentType.PDF;
                default:
                    return DocumentType.Unknown;
            }
        }

        /// <summary>
        /// Attempts to evaluate the correct Document type based on the first bytes of the data
        /// </summary>
        public static DocumentType GetTypeFromHeader(byte[] data)
        {
            var type = DocumentType.Unknown;
            // Data must be longer than 8 bytes even though at most the first 8 are inspected;
            // shorter or null data stays Unknown.
            if (data != null && data.Length > 8)
            {
                // Bytes are compared through their decimal string forms. The checks run in order
                // and the first match wins, with three different two-byte prefixes all giving JPG.
                if (StringHelper.SameAs(data[0].ToString(), "255") && StringHelper.SameAs(data[1].ToString(), "216")) // JPG
                {
                    type = DocumentType.JPG;
                }
                else if (StringHelper.SameAs(data[0].ToString(), "77") && StringHelper.SameAs(data[1].ToString(), "77"))
                {
                    type = DocumentType.JPG;
                }
                else if (StringHelper.SameAs(data[0].ToString(), "73") && StringHelper.SameAs(data[1].ToString(), "73"))
                {
                    type = DocumentType.JPG;
                }
                else if (StringHelper.SameAs(data[0].ToString(), "137") && StringHelper.SameAs(data[1].ToString(), "80")
                    && StringHelper.SameAs(data[2].ToString(), "78") && StringHelper.SameAs(data[3].ToString(), "71")
                    && StringHelper.SameAs(data[4].ToString(), "13") && StringHelper.SameAs(data[5].ToString(), "10")
                    && StringHelper.SameAs(data[6].ToString(), "26") && StringHelper.SameAs(data[7].ToString(), "10"))
                {
                    // Only the full eight-byte sequence checked above yields PNG.
                    type = DocumentType.PNG;
                }
            }
            return type;
        }
    }
}

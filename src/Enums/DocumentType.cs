/*
 * Lists document file formats; zero is Unknown, the default value.
 */
namespace DalvaNex.Client.Enums
{
    public enum DocumentType
    {
        Unknown = 0,
        PNG = 1,
        JPG = 2,
        PDF = 3,
        TXT = 4
    }
}
